/*
 * Gets a session from AccountManager, installs the fixed game version into .belnorel under the
 * user's application-data folder, and builds a process that passes the RAM limit and the token to
 * the JVM as the belnorel.token property. Install progress is reported as a fraction from 0 to 1
 * and as a whole-percent status. The process is started before it is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CmlLib.Core;
using CmlLib.Core.ProcessBuilder;

namespace TorbeFen;

/// <summary>
/// Installs the game version the server's mods are for into the .belnorel folder and starts it for the
/// selected Minecraft account.
/// </summary>
public static class GameLauncher
{
    public const string GameVersion = "1.20.1";

    static readonly string BelnorelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".belnorel");

    public static async Task<Process> LaunchAsync(int ramMb, bool showLogs, string token, Action<string>? onStatus, Action<double>? onProgress)
    {
        var session = await AccountManager.GetSessionAsync(onStatus);

        var launcher = new MinecraftLauncher(new MinecraftPath(BelnorelDir));
        launcher.ByteProgressChanged += (_, progress) =>
        {
            // Events with no known total are skipped, since the divisions below would fail on
            // zero. For example, 512 of 2048 bytes gives 0.25 and a status of 25%.
            if (progress.TotalBytes <= 0) return;
            onProgress?.Invoke((double)progress.ProgressedBytes / progress.TotalBytes);
            onStatus?.Invoke($"Installing Minecraft {GameVersion}... {progress.ProgressedBytes * 100 / progress.TotalBytes}%");
        };

        onStatus?.Invoke($"Checking Minecraft {GameVersion}...");
        var process = await launcher.InstallAndBuildProcessAsync(GameVersion, new MLaunchOption
        {
            Session = session,
            MaximumRamMb = ramMb,
            ExtraJvmArguments = new[] { $"-Dbelnorel.token={token}" }
        });

        // LogWindow.AttachToProcess reads both streams.
        process.StartInfo.RedirectStandardOutput = showLogs;
        process.StartInfo.RedirectStandardError = showLogs;
        onStatus?.Invoke("Starting Minecraft...");
        // The stream redirection above must be set before Start, because it has no effect on a
        // process that is already running.
        process.Start();
        onStatus?.Invoke("Minecraft is running.");
        return process;
    }
}
