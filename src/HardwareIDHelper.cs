using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeFen;

/// <summary>
/// An id that stays the same on one machine from run to run: a hash of the machine's own id.
/// </summary>
public static class HardwareIDHelper
{
    static string? _hardwareId;

    public static string GetSecureHardwareId()
    {
        if (_hardwareId != null) return _hardwareId;
        // Where no machine id can be read, the machine and user names still give a stable id.
        string raw = ReadMachineId() ?? Environment.MachineName + "|" + Environment.UserName;
        return _hardwareId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TorbeFen:" + raw)));
    }

    static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (OperatingSystem.IsLinux())
            {
                foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    string id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                    if (id.Length > 0) return id;
                }
            }
            if (OperatingSystem.IsMacOS())
            {
                using var ioreg = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true });
                var match = Regex.Match(ioreg?.StandardOutput.ReadToEnd() ?? "", "\"IOPlatformUUID\" = \"([^\"]+)\"");
                if (match.Success) return match.Groups[1].Value;
            }
        }
        catch { }
        return null;
    }
}
