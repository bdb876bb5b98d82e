// Stand-in for the game install and start of CmlLib.Core: only what the launcher's GameLauncher calls.
// "Downloading" a version copies the stand-in game's files that ship in versions/ beside this library
// (they stand in for Mojang's servers) into the game folder; the game is started with java.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public string[] ExtraJvmArguments { get; set; } = Array.Empty<string>();
    }
}

namespace CmlLib.Core
{
    public class MinecraftPath
    {
        public MinecraftPath(string basePath) => BasePath = Path.GetFullPath(basePath);
        public string BasePath { get; }
    }

    public readonly record struct ByteProgress(long ProgressedBytes, long TotalBytes);

    public class MinecraftLauncher
    {
        static readonly string ServedVersions = Path.Combine(AppContext.BaseDirectory, "versions");
        readonly MinecraftPath _path;

        public MinecraftLauncher(MinecraftPath path) => _path = path;

        public event EventHandler<ByteProgress>? ByteProgressChanged;

        public async Task<Process> InstallAndBuildProcessAsync(string version, MLaunchOption option)
        {
            var source = Path.Combine(ServedVersions, version);
            if (!Directory.Exists(source))
                throw new InvalidOperationException($"Cannot find version '{version}'.");
            var target = Path.Combine(_path.BasePath, "versions", version);
            await Task.Run(() => Install(source, target));

            var session = option.Session ?? throw new ArgumentException("No session.", nameof(option));
            // This stub starts whatever java is on the PATH, whereas the library installs and uses
            // Mojang's Java runtime for the version unless a Java path is given.
            var start = new ProcessStartInfo("java") { WorkingDirectory = _path.BasePath, UseShellExecute = false };
            if (option.MaximumRamMb > 0) start.ArgumentList.Add($"-Xmx{option.MaximumRamMb}M");
            foreach (var argument in option.ExtraJvmArguments) start.ArgumentList.Add(argument);
            start.ArgumentList.Add(Path.Combine(target, version + ".java"));
            foreach (var argument in new[] { "--username", session.Username, "--uuid", session.UUID, "--accessToken", session.AccessToken,
                                             "--gameDir", _path.BasePath, "--version", version })
                start.ArgumentList.Add(argument ?? "");
            return new Process { StartInfo = start };
        }

        void Install(string source, string target)
        {
            // Files already there with the same size are current and not copied again.
            var missing = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                .Select(file => (file, to: Path.Combine(target, Path.GetRelativePath(source, file))))
                .Where(f => !File.Exists(f.to) || new FileInfo(f.to).Length != new FileInfo(f.file).Length)
                .ToList();
            // The library checks game files by their SHA-1 hashes, not only by size as this stub
            // does.
            long total = missing.Sum(f => new FileInfo(f.file).Length), done = 0;
            var buffer = new byte[81920];
            foreach (var (file, to) in missing)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                using var input = File.OpenRead(file);
                using var output = File.Create(to);
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    ByteProgressChanged?.Invoke(this, new ByteProgress(done, total));
                }
            }
        }
    }
}
