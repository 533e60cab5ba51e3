// Stands in for FFmpeg.AutoGen.Bindings.DynamicallyLoaded: resolves the bindings of ffmpeg.cs from Debian 12's FFmpeg 5.1 libraries.
namespace FFmpeg.AutoGen.Bindings.DynamicallyLoaded
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    using FFmpeg.AutoGen.Abstractions;

    public static class DynamicallyLoadedBindings
    {
        private static readonly Dictionary<string, int> Versions = new()
        {
            { "avutil", 57 }, { "swresample", 4 }, { "swscale", 6 }, { "avcodec", 59 }, { "avformat", 59 }, { "avfilter", 8 }
        };

        private static readonly Dictionary<string, IntPtr> Loaded = new();

        private static bool initialized;

        public static string LibrariesPath { get; set; } = string.Empty;

        /// <summary>
        /// Loads all six libraries at once, so a missing one makes Initialize throw
        /// DllNotFoundException; FFmpeg.AutoGen instead resolves each function on its first call
        /// and fails there.
        /// </summary>
        public static void Initialize()
        {
            lock (Loaded)
            {
                if (!initialized)
                {
                    NativeLibrary.SetDllImportResolver(typeof(ffmpeg).Assembly, Resolve);
                    initialized = true;
                }

                foreach (var name in Versions.Keys)
                {
                    Load(name);
                }
            }
        }

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            lock (Loaded)
            {
                return Versions.ContainsKey(name) ? Load(name) : IntPtr.Zero;
            }
        }

        private static IntPtr Load(string name)
        {
            if (Loaded.TryGetValue(name, out var handle))
            {
                return handle;
            }

            int version = Versions[name];
            string file = OperatingSystem.IsWindows() ? $"{name}-{version}.dll" : OperatingSystem.IsMacOS() ? $"lib{name}.{version}.dylib" : $"lib{name}.so.{version}";
            string path = Path.Combine(LibrariesPath ?? string.Empty, file);
            if (!NativeLibrary.TryLoad(path, out handle) && !NativeLibrary.TryLoad(file, out handle))
            {
                throw new DllNotFoundException($"Unable to load {file} from '{LibrariesPath}' or the default library paths.");
            }

            return Loaded[name] = handle;
        }
    }
}
