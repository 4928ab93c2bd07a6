/*
 * Fetches a service's full configuration from the native layer as newline-separated key=value text
 * and parses it into a dictionary, returning the native return code alongside it.
 */
using System;
using System.Collections.Generic;

namespace SL_SysMonitor;

/// <summary>
/// Полная конфигурация службы от диспетчера служб: тип, зависимости,
/// учётная запись, действия при сбое.
/// </summary>
internal static class ServiceDetailsService
{
    public static (Dictionary<string, string>? Data, int Rc) Get(string name)
    {
        int rc;
        int needed;
        var buffer = new char[4096];
        while (true)
        {
            unsafe
            {
                fixed (char* p = buffer)
                    rc = NativeMethods.sl_get_service_details(
                        name, p, buffer.Length, out needed);
                // A return of -1 means the buffer was too small, so it is regrown to the reported
                // needed size plus 256 chars and the call is retried; the loop exits on any other
                // code.
                if (rc == -1)
                {
                    buffer = new char[needed + 256];
                    continue;
                }
            }
            break;
        }

        if (rc != 0) return (null, rc);
        // Trailing NUL characters from the unused part of the buffer are trimmed away.
        var text = new string(buffer).TrimEnd('\0');

        var map = new Dictionary<string, string>();
        foreach (var pair in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Pairs without '=' or with an empty key are skipped, and only the first '=' splits,
            // so a value may itself contain '='; a repeated key keeps its last value.
            if (eq > 0)
                map[pair[..eq]] = pair[(eq + 1)..];
        }
        return (map, 0);
    }
}
