/*
 * Keeps the application's license state on the local machine. EnsureBindingFile writes a one-time
 * binding record holding a hardware hash and a first-run time. Check compares that record with the
 * current hardware and with a stored license. When no license is found, Check falls back to a
 * 24-hour demo window measured from the earlier of the binding time and a first-run time kept in
 * the registry. ActivateFake verifies an entered key through a native signature check, then stores
 * it. Both files are JSON encrypted with DPAPI at machine scope, using a fixed SHA-256 value as
 * entropy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SL_SysMonitor;

public enum LicenseStatus
{
    Valid,
    Missing,
    Expired,
    HardwareMismatch,
    Corrupted,
    /// <summary>24-часовой пробный период без ключа.</summary>
    Demo
}

public sealed class LicenseManager
{
    /// <summary>
    /// The root is under the common application-data folder, so every user on the machine shares
    /// the same binding and license files.
    /// </summary>
    private readonly string _rootDir;
    private readonly string _bindPath;
    private readonly string _licensePath;
    /// <summary>
    /// Set only after a readable license matches the binding's hardware hash, or after a successful
    /// activation. Otherwise it stays null.
    /// </summary>
    public DateTime? ExpiresUtc { get; private set; }
    /// <summary>Длительность пробного периода без ключа.</summary>
    private static readonly TimeSpan DemoPeriod = TimeSpan.FromHours(24);
    /// <summary>Куда дублируем первый запуск, чтобы удаление папки ProgramData не спасало.</summary>
    private const string RegKeyPath = @"Software\EVROLIN-SysMonitor";

    public LicenseManager()
    {
        _rootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVROLIN-SysMonitor");
        _bindPath = Path.Combine(_rootDir, ".bind.dat");
        _licensePath = Path.Combine(_rootDir, ".license.dat");
    }

    /// <summary>
    /// The binding file is written once and never replaced. Its CreatedUtc marks the first run, and
    /// its HardwareHash is the fingerprint at that moment.
    /// </summary>
    public void EnsureBindingFile()
    {
        Directory.CreateDirectory(_rootDir);
        if (File.Exists(_bindPath))
            return;
        var bind = new BindState
        {
            HardwareHash = ComputeHardwareHash(),
            CreatedUtc = DateTime.UtcNow,
            CpuId = ReadCpuId(),
            BaseBoard = ReadBaseBoardId()
        };
        SaveProtected(_bindPath, bind);
        // The attributes are set after the write, so the new file is hidden only once it exists.
        File.SetAttributes(_bindPath, FileAttributes.Hidden | FileAttributes.System);
    }

    /// <summary>Демо-режим: первые 24 часа после первого запуска без ключа.</summary>
    public static bool IsDemoMode { get; private set; }

    public static DateTime? DemoEndsUtc { get; private set; }

    /// <summary>
    /// Updates the static demo flags as a side effect. DemoEndsUtc is set inside CheckDemo and
    /// cleared here for every non-demo result.
    /// </summary>
    public LicenseStatus Check()
    {
        var status = CheckCore();
        IsDemoMode = status == LicenseStatus.Demo;
        if (status != LicenseStatus.Demo)
            DemoEndsUtc = null;
        return status;
    }

    private LicenseStatus CheckCore()
    {
        EnsureBindingFile();
        // Checks run in a fixed order: an unreadable binding gives Corrupted, then a hardware
        // change since binding gives HardwareMismatch. Only after both is the license file
        // consulted.
        if (!TryLoadProtected(_bindPath, out BindState? bind) || bind is null)
            return LicenseStatus.Corrupted;

        if (!string.Equals(bind.HardwareHash, ComputeHardwareHash(), StringComparison.Ordinal))
            return LicenseStatus.HardwareMismatch;

        // A missing or unreadable license file does not report Corrupted; it routes to the demo
        // check.
        if (!TryLoadProtected(_licensePath, out LicenseState? state) || state is null)
            return CheckDemo(bind);

        if (!string.Equals(state.HardwareHash, bind.HardwareHash, StringComparison.Ordinal))
            return LicenseStatus.HardwareMismatch;

        ExpiresUtc = state.ExpiresUtc;
        if (state.ExpiresUtc <= DateTime.UtcNow)
            return LicenseStatus.Expired;

        return LicenseStatus.Valid;
    }

    /// <summary>
    /// The 12 random bytes give a 24-character hex nonce, so each call produces a different request
    /// string. The result is Base64 of the UTF-8 JSON.
    /// </summary>
    public string BuildActivationRequest()
    {
        EnsureBindingFile();
        var req = new ActivationRequest
        {
            Version = 2,
            HardwareHash = ComputeHardwareHash(),
            CpuId = ReadCpuId(),
            BaseBoard = ReadBaseBoardId(),
            CreatedUtc = DateTime.UtcNow,
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12))
        };
        string json = JsonSerializer.Serialize(req);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    public bool ActivateFake(string userLicenseKey, out string message)
    {
        // A null key becomes an empty string, which TryParseKey rejects because it does not split
        // into two parts.
        userLicenseKey = (userLicenseKey ?? string.Empty).Trim();
        EnsureBindingFile();

        if (!TryLoadProtected(_bindPath, out BindState? bind) || bind is null)
        {
            message = "Не удалось прочитать данные привязки.";
            return false;
        }

        if (!TryParseKey(userLicenseKey, out LicensePayload? payload) || payload is null)
        {
            message = "Неверный лицензионный ключ.";
            return false;
        }

        if (!string.Equals(payload.HardwareHash, bind.HardwareHash, StringComparison.Ordinal))
        {
            message = "Ключ выписан для другого оборудования.";
            return false;
        }

        if (payload.ExpiresUtc <= DateTime.UtcNow)
        {
            message = "Срок действия ключа истёк.";
            return false;
        }

        var state = new LicenseState
        {
            HardwareHash = bind.HardwareHash,
            EnteredKey = userLicenseKey,
            IssuedUtc = payload.IssuedUtc,
            ExpiresUtc = payload.ExpiresUtc,
            Signature = userLicenseKey.Split('.')[1]
        };
        SaveProtected(_licensePath, state);
        // The registry marker makes CheckDemo return Missing from now on, so deleting the license
        // file does not reopen the demo.
        MarkActivated();
        IsDemoMode = false;
        DemoEndsUtc = null;
        File.SetAttributes(_licensePath, FileAttributes.Hidden | FileAttributes.System);
        ExpiresUtc = payload.ExpiresUtc;
        message = $"Лицензия активирована до {payload.ExpiresUtc.ToLocalTime():dd.MM.yyyy HH:mm}.";
        return true;
    }

    /// <summary>
    /// The start time is the earlier of the binding time and the registry value. The registry value
    /// is written only when absent. For example, a first run at 10:00 UTC gives a demo until 10:00
    /// UTC the next day. Running at 9:54 UTC that day falls outside the 5-minute tolerance before
    /// the start and returns Missing.
    /// </summary>
    private LicenseStatus CheckDemo(BindState bind)
    {
        if (WasActivatedBefore())
            return LicenseStatus.Missing;

        DateTime firstUtc = bind.CreatedUtc.ToUniversalTime();
        DateTime? regFirst = ReadFirstRun();
        if (regFirst.HasValue && regFirst.Value < firstUtc)
            firstUtc = regFirst.Value;
        else if (!regFirst.HasValue)
            RememberFirstRun(firstUtc);

        DateTime endUtc = firstUtc + DemoPeriod;
        DateTime nowUtc = DateTime.UtcNow;
        if (nowUtc < endUtc && nowUtc >= firstUtc.AddMinutes(-5))
        {
            DemoEndsUtc = endUtc;
            return LicenseStatus.Demo;
        }

        return LicenseStatus.Missing;
    }

    private static DateTime? ReadFirstRun()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
            // The value holds UTC ticks as text. Tick counts outside DateTime's range raise
            // ArgumentOutOfRangeException, which is caught below and yields null.
            if (key?.GetValue("Cfg") is string s && long.TryParse(s, out long ticks))
                return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        { }
        return null;
    }

    private static void RememberFirstRun(DateTime firstUtc)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegKeyPath);
            if (key.GetValue("Cfg") == null)
                key.SetValue("Cfg", firstUtc.ToUniversalTime().Ticks.ToString(), RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        { }
    }

    /// <summary>После активации ключа больше не считаем новой установкой.</summary>
    private static bool WasActivatedBefore()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
            return key?.GetValue("Act") != null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void MarkActivated()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegKeyPath);
            key.SetValue("Act", "1", RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// Text of even length made only of hex digits is read as hex; anything else is read as Base64.
    /// Malformed input throws FormatException, which TryParseKey catches.
    /// </summary>
    private static byte[] DecodeSignature(string text)
    {
        text = text.Trim();
        if (text.Length % 2 == 0 && text.All(Uri.IsHexDigit))
            return Convert.FromHexString(text);
        return Convert.FromBase64String(text);
    }

    /// <summary>
    /// The expected key form is "payload.signature", where the payload is Base64 JSON. The JSON is
    /// parsed only after the native verification returns exactly 1.
    /// </summary>
    private static bool TryParseKey(string key, out LicensePayload? payload)
    {
        payload = null;
        string[] parts = key.Split('.');
        if (parts.Length != 2)
            return false;

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signature = DecodeSignature(parts[1]);
        }
        catch (FormatException)
        {
            return false;
        }

        int verified;
        unsafe
        {
            // For an empty array, fixed yields a null pointer; the length passed alongside is then
            // 0.
            fixed (byte* pPayload = payloadBytes)
            fixed (byte* pSig = signature)
            {
                verified = NativeMethods.sl_verify_license(pPayload, payloadBytes.Length, pSig, signature.Length);
            }
        }

        if (verified != 1)
            return false;

        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return false;
        }
        return payload is not null;
    }

    /// <summary>
    /// Returns the same hash on every call. SaveProtected and TryLoadProtected both pass it as
    /// DPAPI entropy, so they must keep using the same value.
    /// </summary>
    private static byte[] Pepper() => SHA256.HashData(Encoding.UTF8.GetBytes("LOCAL_PEPPER_PLACEHOLDER"));

    /// <summary>
    /// Convert.ToHexString produces uppercase hex, and the comparisons elsewhere are ordinal, so
    /// any change in casing or separator format changes the match result.
    /// </summary>
    private static string ComputeHardwareHash()
    {
        string material = $"{ReadCpuId()}|{ReadBaseBoardId()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    private static string ReadCpuId()
    {
        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        string? cpuName = cpu?.GetValue("ProcessorNameString")?.ToString();
        string? cpuId = cpu?.GetValue("Identifier")?.ToString();
        // The trim removes separators left by missing values. If both values are missing, "|"
        // becomes an empty string.
        return $"{cpuName}|{cpuId}".Trim('|', ' ');
    }

    private static string ReadBaseBoardId()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        string? vendor = bios?.GetValue("BaseBoardManufacturer")?.ToString();
        string? product = bios?.GetValue("BaseBoardProduct")?.ToString();
        string? ver = bios?.GetValue("BaseBoardVersion")?.ToString();
        string? biosVer = bios?.GetValue("BIOSVersion")?.ToString();
        // Blank or missing values are dropped, so the joined string carries no empty fields.
        return string.Join("|", new[] { vendor, product, ver, biosVer }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    private static void SaveProtected<T>(string path, T model)
    {
        string json = JsonSerializer.Serialize(model);
        byte[] plain = Encoding.UTF8.GetBytes(json);
        // Machine-scope DPAPI lets any user on this computer read the file. A file copied from
        // another computer fails to unprotect, and TryLoadProtected then returns false.
        byte[] encrypted = ProtectedData.Protect(plain, Pepper(), DataProtectionScope.LocalMachine);
        File.WriteAllBytes(path, encrypted);
    }

    /// <summary>
    /// Returns false for a missing file, I/O or access errors, decryption failure, bad JSON, or
    /// JSON that deserializes to null. Any other exception propagates to the caller.
    /// </summary>
    private static bool TryLoadProtected<T>(string path, out T? model)
    {
        model = default;
        try
        {
            if (!File.Exists(path))
                return false;
            byte[] encrypted = File.ReadAllBytes(path);
            byte[] plain = ProtectedData.Unprotect(encrypted, Pepper(), DataProtectionScope.LocalMachine);
            model = JsonSerializer.Deserialize<T>(plain);
            return model != null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    private sealed class BindState
    {
        public required string HardwareHash { get; init; }
        public required DateTime CreatedUtc { get; init; }
        public required string CpuId { get; init; }
        public required string BaseBoard { get; init; }
    }

    private sealed class LicenseState
    {
        public required string HardwareHash { get; init; }
        public required string EnteredKey { get; init; }
        public required DateTime IssuedUtc { get; init; }
        public required DateTime ExpiresUtc { get; init; }
        public required string Signature { get; init; }
    }

    private sealed class LicensePayload
    {
        public required string HardwareHash { get; init; }
        public required DateTime IssuedUtc { get; init; }
        public required DateTime ExpiresUtc { get; init; }
    }

    private sealed class ActivationRequest
    {
        public required int Version { get; init; }
        public required string HardwareHash { get; init; }
        public required string CpuId { get; init; }
        public required string BaseBoard { get; init; }
        public required DateTime CreatedUtc { get; init; }
        public required string Nonce { get; init; }
    }
}
