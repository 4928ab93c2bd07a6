/*
 * Collects autostart entries from three registry Run keys and the per-user and all-users Startup
 * folders into StartupItem records sorted by name. Remove deletes an entry using its Kind to
 * choose either a registry value or a file. Permission-related read errors are swallowed, so one
 * unreadable source does not hide entries from the others. GetRecommendations scans the entries
 * for names of known heavy apps by substring and writes a reason onto each match.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace SL_SysMonitor;

/// <summary>
/// Reason is the only mutable member, and GetRecommendations sets it on the items passed to it.
/// </summary>
public sealed class StartupItem
{
    public required string Name { get; init; }
    public required string Command { get; init; }
    public required StartupKind Kind { get; init; }
    /// <summary>Registry value name or absolute file path used to remove the entry.</summary>
    public required string Path { get; init; }
    /// <summary>
    /// Any kind not listed, including FolderCommon, falls to the all-users label.
    /// </summary>
    public string Location => Kind switch
    {
        StartupKind.RegistryCurrentUser => @"HKCU\Run",
        StartupKind.RegistryLocalMachine => @"HKLM\Run",
        StartupKind.RegistryLocalMachine32 => @"HKLM\Wow6432Node\Run",
        StartupKind.FolderUser => "Startup (user)",
        _ => "Startup (all users)",
    };
    /// <summary>
    /// Only used to prefix the error message in Remove. Deletion is tried regardless of this value.
    /// </summary>
    public bool NeedsAdmin => Kind is StartupKind.RegistryLocalMachine
                                   or StartupKind.RegistryLocalMachine32
                                   or StartupKind.FolderCommon;
    public string Reason { get; set; } = "";
}

public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    public static List<StartupItem> GetItems()
    {
        var list = new List<StartupItem>();
        ReadRegistry(list, Registry.CurrentUser, RunKey, StartupKind.RegistryCurrentUser);
        ReadRegistry(list, Registry.LocalMachine, RunKey, StartupKind.RegistryLocalMachine);
        ReadRegistry(list, Registry.LocalMachine, Run32Key, StartupKind.RegistryLocalMachine32);
        ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupKind.FolderUser);
        ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupKind.FolderCommon);
        // Entries with the same name from different sources are all kept and end up next to each
        // other.
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void ReadRegistry(List<StartupItem> list, RegistryKey root, string path, StartupKind kind)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // A missing Run key simply adds no entries.
            if (key == null) return;
            foreach (var name in key.GetValueNames())
            {
                list.Add(new StartupItem
                {
                    Name = name.Length == 0 ? "(default)" : name,
                    Command = key.GetValue(name)?.ToString() ?? "",
                    Kind = kind,
                    Path = name,
                });
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException) { }
    }

    private static void ReadFolder(List<StartupItem> list, string folder, StartupKind kind)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                // desktop.ini is never an actual startup entry
                if (string.Equals(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new StartupItem
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = file,
                    Kind = kind,
                    Path = file,
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes the startup entry. Returns an error message, or null on success.</summary>
    public static string? Remove(StartupItem item)
    {
        try
        {
            // Every kind that is not a registry kind is treated as a file, which covers both
            // Startup folders.
            switch (item.Kind)
            {
                case StartupKind.RegistryCurrentUser:
                    return DeleteValue(Registry.CurrentUser, RunKey, item.Path);
                case StartupKind.RegistryLocalMachine:
                    return DeleteValue(Registry.LocalMachine, RunKey, item.Path);
                case StartupKind.RegistryLocalMachine32:
                    return DeleteValue(Registry.LocalMachine, Run32Key, item.Path);
                default:
                    // File.Delete does not throw for a file that is already gone, so removing an
                    // entry twice reports success.
                    File.Delete(item.Path);
                    return null;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // For example, removing an HKLM entry without elevation returns "Admin rights
            // required: " followed by the exception message.
            return item.NeedsAdmin ? "Admin rights required: " + ex.Message : ex.Message;
        }
    }

    private static string? DeleteValue(RegistryKey root, string path, string name)
    {
        // Opening a machine-wide key for writing without rights throws, and Remove catches it and
        // returns a message.
        using var key = root.OpenSubKey(path, writable: true);
        // The key string becomes Remove's return value, so a missing key is reported as an error
        // and not as success.
        if (key == null) return "Key not found";
        // A missing value is ignored, so deleting an entry that is already gone returns success.
        key.DeleteValue(name, throwOnMissingValue: false);
        return null;
    }

    // ---------- Recommendations ----------

    // name (lower-case substring) -> display hint
    private static readonly (string Key, string Reason)[] Heavy =
    {
        ("teams", "Microsoft Teams: heavy start, slows logon"),
        ("onedrive", "OneDrive: syncs at boot, can be started manually"),
        ("spotify", "Spotify: not needed at startup"),
        ("discord", "Discord: heavy Electron app"),
        ("steam", "Steam: launcher is not needed at boot"),
        ("epic", "Epic Games Launcher: not needed at boot"),
        ("origin", "Origin: game launcher"),
        ("battle.net", "Battle.net: game launcher"),
        ("uplay", "Ubisoft Connect: game launcher"),
        ("skype", "Skype: not needed at boot"),
        ("zoom", "Zoom: can be started on demand"),
        ("telegram", "Telegram: can be started manually"),
        ("viber", "Viber: can be started manually"),
        ("whatsapp", "WhatsApp: can be started manually"),
        ("adobe", "Adobe: updater/background services"),
        ("acrobat", "Adobe Acrobat: helper not needed at boot"),
        ("creative cloud", "Creative Cloud: heavy background app"),
        ("ccxprocess", "Adobe CCXProcess: background process"),
        ("dropbox", "Dropbox: sync can be started later"),
        ("googledrive", "Google Drive: sync can be started later"),
        ("itunes", "iTunes helper: not needed at boot"),
        ("ipodservice", "iPod service: not needed at boot"),
        ("applemobile", "Apple Mobile Device helper"),
        ("java", "Java updater: not needed at boot"),
        ("jusched", "Java updater: not needed at boot"),
        ("update", "Updater: can check for updates manually"),
        ("updater", "Updater: can check for updates manually"),
        ("torrent", "Torrent client: heavy disk/network load"),
        ("cortana", "Cortana: not needed at boot"),
        ("yandex", "Yandex: auxiliary background apps"),
        ("mailru", "Mail.ru: auxiliary background apps"),
        ("opera", "Opera: browser autostart/updater"),
        ("chrome", "Chrome: browser autostart"),
        ("msedge", "Edge: browser autostart"),
        ("brave", "Brave: browser autostart"),
        ("ccleaner", "CCleaner: not needed at boot"),
        ("winrar", "WinRAR: not needed at boot"),
        ("hpsupport", "HP Support: bloatware"),
        ("lenovo", "Lenovo: bloatware"),
        ("asus", "ASUS: bloatware helper"),
        ("dell", "Dell: bloatware helper"),
    };

    /// <summary>
    /// Each item's name and command are joined and lowercased. Entries containing any of the
    /// excluded terms are skipped, and the rest are checked against Heavy in table order. The first
    /// key found sets Reason, so for example "java updater" matches "java" before "update" and gets
    /// the Java reason.
    /// </summary>
    public static List<StartupItem> GetRecommendations(IEnumerable<StartupItem> items)
    {
        var result = new List<StartupItem>();
        foreach (var item in items)
        {
            // Skip core Windows startup apps
            var full = (item.Name + " " + item.Command).ToLowerInvariant();
            if (full.Contains("securityhealth") || full.Contains("windows defender") ||
                full.Contains("realtek") || full.Contains("nvidia") || full.Contains("amd") ||
                full.Contains("ctfmon"))
                continue;

            foreach (var (key, reason) in Heavy)
            {
                if (full.Contains(key))
                {
                    item.Reason = reason;
                    result.Add(item);
                    // Stopping at the first match gives each item one reason and adds it to the
                    // result only once.
                    break;
                }
            }
        }
        return result;
    }
}
