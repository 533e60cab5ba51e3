/*
 * Points the dynamically loaded FFmpeg bindings at a folder that holds the native libraries and
 * then initializes them, with one search strategy for each operating system. Create picks the
 * loader from the running platform. The Unix loaders scan a fixed list of directories, while the
 * Windows loader walks up from the current directory.
 */
using FFmpeg.AutoGen.Bindings.DynamicallyLoaded;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SoundFingerprinting.Alsavio.FFmpeg.Loader
{
    public abstract class FFmpegLoader
    {
        public abstract void Load();

        /// <summary>
        /// macOS is checked before Linux, and any other platform falls back to the Windows loader.
        /// </summary>
        public static FFmpegLoader Create(ILoggerFactory loggerFactory)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new OSXLoader(loggerFactory);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new LinuxLoader(loggerFactory);
            }

            return new WindowsLoader(loggerFactory);
        }
    }

    public class LinuxLoader : UnixLoader
    {
        public LinuxLoader(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<LinuxLoader>())
        {
        }

        /// <summary>
        /// Probed in this order; the first existing directory that contains a libav* file wins.
        /// </summary>
        protected override string[] Probes { get; } =
        {
            "/usr/lib",
            "/usr/lib/x86_64-linux-gnu",
            "/usr/lib/aarch64-linux-gnu"
        };
    }

    public class OSXLoader : UnixLoader
    {
        public OSXLoader(ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<OSXLoader>())
        {
        }

        protected override string[] Probes =>
            new[]
            {
                "/usr/local/opt/ffmpeg@5/lib", // if you've installed ffmpeg with homebrew
                "/usr/local/lib/", // if you've installed ffmpeg by hand
                "/opt/homebrew/lib", // Apple M1, M2 chips installed by hand
                "/opt/homebrew/opt/ffmpeg@5/lib", // Apple M1, M2 chips installed by Homebrew
            };
    }

    public abstract class UnixLoader : FFmpegLoader
    {
        private readonly ILogger logger;

        protected UnixLoader(ILogger logger)
        {
            this.logger = logger;
        }

        protected abstract string[] Probes { get; }

        public override void Load()
        {
            try
            {
                // Takes the first probe that exists and has at least one libav* file at its top
                // level. If none qualifies, the current directory is used, so Initialize still
                // runs and any load failure surfaces there.
                DynamicallyLoadedBindings.LibrariesPath = Probes
                    .Where(Directory.Exists)
                    .FirstOrDefault(probe => Directory.GetFiles(probe, "libav*", SearchOption.TopDirectoryOnly).Any()) ?? Environment.CurrentDirectory;

                logger.LogDebug("FFmpeg set to root path {RootPath}", DynamicallyLoadedBindings.LibrariesPath);
                DynamicallyLoadedBindings.Initialize();
            }
            catch (Exception ex)
            {
                // The failure is logged at debug level with the probe list and then rethrown
                // unchanged, so callers still see the original exception.
                logger.LogDebug(ex, "Listing files in {Paths} resulted in an exception", string.Join(",", Probes));
                throw;
            }
        }
    }

    internal sealed class WindowsLoader : FFmpegLoader
    {
        /// <summary>
        /// Relative path FFmpeg/bin/x64 or FFmpeg/bin/x86, chosen by the bitness of the process
        /// rather than of the OS.
        /// </summary>
        private static readonly string Probe = Path.Combine("FFmpeg", "bin", Environment.Is64BitProcess ? "x64" : "x86");

        private readonly ILogger<WindowsLoader>? logger;

        public WindowsLoader(ILoggerFactory loggerFactory) => logger = loggerFactory?.CreateLogger<WindowsLoader>();

        public override void Load()
        {
            string currentFolder = Environment.CurrentDirectory;
            // The loop ends when GetParent returns null at the file system root. If no folder
            // matches, nothing is initialized and no error is raised.
            while (currentFolder != null)
            {
                // probe up the filesystem until we find the FFmpeg/bin/<x86|x64>
                var binariesPath = Path.Combine(currentFolder, Probe);
                if (Directory.Exists(binariesPath))
                {
                    DynamicallyLoadedBindings.LibrariesPath = binariesPath;
                    logger?.LogInformation("FFmpeg binaries found in: {FFmpegBinaryPath}", binariesPath);
                    DynamicallyLoadedBindings.Initialize();
                    break;
                }

                currentFolder = Directory.GetParent(currentFolder)?.FullName;
            }
        }
    }
}
