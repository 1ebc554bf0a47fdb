using System.IO;

namespace CaldeTo.Core.Infrastructure
{
    public static class AppPaths
    {
        public const string AppFolderName = "CaldeTo";

        private static string DefaultRoot()
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDir, AppFolderName);
        }

        public static string Root { get; set; } = DefaultRoot();

        public static string Support => Ensure(Root);
        public static string Caches => Ensure(Path.Combine(Root, "Cache"));
        /// <summary>Miniaturas del repositorio: caché regenerable, evictable por limpieza.</summary>
        public static string Previews => Ensure(Path.Combine(Caches, "previews"));

        public static string Temp
        {
            get
            {
                var dataDir = Environment.GetEnvironmentVariable("ALSALIX_DATA_DIR");
                // AppFolderName is the constant "CaldeTo", which does not end in ".Dev", so this
                // condition is always false and Temp always lives under the system temp folder.
                return Ensure(!string.IsNullOrEmpty(dataDir) && AppFolderName.EndsWith(".Dev")
                    ? Path.Combine(Root, "Temp")
                    : Path.Combine(Path.GetTempPath(), AppFolderName));
            }
        }

        public static string ViewerTemp => Path.Combine(Temp, "CaldeToViewer");
        public static string ShareTemp => Path.Combine(Temp, "CaldeToShare");
        public static string DragTemp => Path.Combine(Temp, "CaldeToDrag");

        public static string Ensure(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Reemplazo atómico: escribe a un temporal y lo sustituye por el destino.</summary>
        public static void WriteAtomic(string path, ReadOnlySpan<byte> bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique suffix lets concurrent writers to the same path each use their own
            // temporary file.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, bytes.ToArray());
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, so a first write falls through to
                // Move instead.
                File.Replace(tmp, path, null, true);
                return;
            }
            File.Move(tmp, path);
        }

        /// <summary>Borra en segundo plano las carpetas temporales de visor, compartir y arrastre.</summary>
        public static void PurgeLeftovers()
        {
            // Runs without being awaited; failures on individual folders are ignored so the other
            // folders are still attempted.
            Task.Run(() =>
            {
                foreach (var dir in new[] { ViewerTemp, ShareTemp, DragTemp })
                {
                    try
                    {
                        if (Directory.Exists(dir))
                            Directory.Delete(dir, true);
                    }
                    catch { }
                }
            });
        }
    }
}
