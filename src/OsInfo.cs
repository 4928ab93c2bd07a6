/*
 * Works out the Windows version and whether the process runs as an administrator, once in the
 * static constructor, and exposes both as read-only values.
 */
using System.Security.Principal;

namespace SL_SysMonitor;

/// <summary>Версия ОС и признак прав администратора, определяются один раз при запуске.</summary>
public static class OsInfo
{
    public static OsMask Current { get; }
    public static string Name { get; }
    public static bool IsAdmin { get; }

    static OsInfo()
    {
        var v = Environment.OSVersion.Version;
        // Windows 11 also reports major version 10, so build 22000 and above is what separates it
        // from Windows 10.
        if (v.Major >= 10) Current = v.Build >= 22000 ? OsMask.Win11 : OsMask.Win10;
        else if (v.Major == 6 && v.Minor >= 2) Current = OsMask.Win8;
        else Current = OsMask.Win7;

        var title = Current switch
        {
            OsMask.Win11 => "Windows 11",
            OsMask.Win10 => "Windows 10",
            OsMask.Win8 => v.Minor >= 3 ? "Windows 8.1" : "Windows 8",
            _ => "Windows 7",
        };
        Name = $"{title} (build {v.Build})";

        try
        {
            IsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (System.Security.SecurityException)
        {
            // If the identity check throws a SecurityException, the process is treated as
            // non-administrator.
            IsAdmin = false;
        }
    }
}
