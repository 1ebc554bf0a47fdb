/*
 * Finds photos and videos under a set of user folders and serves them as library assets whose Id
 * is the full path. Roots and exclusions come from delegates that are read again on each call.
 * Nested roots are reduced to the outermost one, and a manual depth-first walk filters hidden
 * items, links, skipped names, excluded folders and Live Photo companion .mov files. AssetList
 * dates assets by write time, and Details then swaps in the metadata capture date from CaptureDate
 * where one exists. Filesystem watchers call a single handler on any change, and export hands back
 * the original file in place.
 */
using System.IO;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Sync;

/// <summary>Extensiones de fotografías y vídeos.</summary>
public static class PhotoTypes
{
    /// <summary>
    /// Lookups are ordinal and case-sensitive, so an extension matches only in the lowercase form
    /// used by these entries.
    /// </summary>
    public static readonly HashSet<string> PhotoExtensions = new(StringComparer.Ordinal)
    { "heic", "heif", "jpg", "jpeg", "png", "tiff", "tif", "webp", "gif", "bmp", "dng" };
    public static readonly HashSet<string> VideoExtensions = new(StringComparer.Ordinal)
    { "mov", "mp4", "m4v", "hevc", "avi", "mkv" };
}

/// <summary>Origen de fotos basado en carpetas del PC.</summary>
public sealed class PicturesPhotoProvider : IPhotoAssetProvider
{
    /// <summary>
    /// Invoked on every use, so changed settings take effect without rebuilding the provider.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _roots;
    private readonly Func<IReadOnlyList<string>> _excluded;
    private Action? _handler;
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Lowercased, "|"-joined list of the roots currently watched. It starts empty, before any
    /// watcher exists.
    /// </summary>
    private string _watchedKey = "";

    public PicturesPhotoProvider(Func<IReadOnlyList<string>> roots, Func<IReadOnlyList<string>> excluded)
    { _roots = roots; _excluded = excluded; }

    /// <summary>Raíces por defecto: Imágenes y Camera Roll, eliminando duplicados y la que esté dentro de otra.</summary>
    public static List<string> DefaultRoots()
    {
        // Camera Roll is added only when it is neither Pictures itself nor inside it. For example,
        // Pictures\Camera Roll yields just the Pictures root.
        List<string> all = new();
        string? pictures = PcFolders.PicturesPath; if (pictures != null) all.Add(pictures);
        string? camera = PcFolders.CameraRollPath;
        if (camera != null && !all.Any(r => PcFolders.SamePath(r, camera) || PcFolders.IsInside(camera, r))) all.Add(camera);
        return all;
    }

    private List<string> EffectiveRoots()
    {
        // Roots are standardized, empty results are dropped, and duplicates are removed ignoring
        // case. With roots A and A\B, only A survives the next step.
        List<string> all = _roots().Select(PcFolders.Standardize).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Si una carpeta está dentro de otra, manda la externa (evita contar fotos dos veces).
        return all.Where(r => !all.Any(o => !PcFolders.SamePath(o, r) && PcFolders.IsInside(r, o))).ToList();
    }

    public PhotoAuthorization Authorization
    {
        get
        {
            // Returns Authorized once any existing root can start an enumeration. MoveNext's
            // result is ignored, so an empty folder still counts. With no usable root, the result
            // is Denied.
            foreach (string root in EffectiveRoots())
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    using var first = Directory.EnumerateFileSystemEntries(root).GetEnumerator();
                    first.MoveNext();
                    return PhotoAuthorization.Authorized;
                }
                catch { /* acceso denegado en este root → probar el siguiente */ }
            }
            return PhotoAuthorization.Denied;
        }
    }

    /// <summary>
    /// Nothing is prompted; this simply re-evaluates Authorization.
    /// </summary>
    public Task<PhotoAuthorization> RequestAccessAsync() => Task.FromResult(Authorization);

    public void ObserveChanges(Action handler)
    {
        // The handler must be stored first, because RefreshWatchers does nothing without one.
        _handler = handler;
        RefreshWatchers();
    }

    /// <summary>Reconstruye los vigilantes si cambia el conjunto de raíces (los ajustes pueden elegirse después de arrancar).</summary>
    public void RefreshWatchers()
    {
        Action? handler = _handler;
        if (handler is null) return;
        List<string> roots = EffectiveRoots().Where(Directory.Exists).ToList();
        // Only roots that exist now are watched. The key is compared ignoring case.
        string key = string.Join("|", roots).ToLowerInvariant();
        // The rebuild is skipped only when the root set is unchanged and some watcher exists. If
        // the last build produced no watchers, the next call tries again.
        if (key == _watchedKey && _watchers.Count > 0) return;

        // Old watchers are disposed before new ones are made, so no handler fires twice for one
        // root.
        foreach (FileSystemWatcher old in _watchers) { try { old.Dispose(); } catch { } }
        _watchers.Clear();
        _watchedKey = key;
        foreach (string root in roots)
        {
            try
            {
                FileSystemWatcher watcher = new(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                // The handler gets no details of the change, so the caller has to rescan.
                watcher.Created += (_, _) => handler();
                watcher.Deleted += (_, _) => handler();
                watcher.Renamed += (_, _) => handler();
                watcher.Changed += (_, _) => handler();
                // Si se desborda el buffer hay que re-escanear entero: avisar igual.
                watcher.Error += (_, _) => handler();
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex) { Log.Write("Sync", "no se puede vigilar " + root + ": " + ex.Message); }
        }
    }

    /// <summary>Recorrido recursivo filtrado por extensión.</summary>
    public List<AssetStub> AssetList(bool includeVideos)
    {
        // Exclusions are standardized the same way as roots, so the SamePath and IsInside checks
        // compare like with like.
        List<string> excluded = _excluded().Select(PcFolders.Standardize).ToList();
        List<(string path, DateTime utc, bool video)> files = new();

        // Recursion is done by hand with a stack so that each folder can be filtered. With
        // AttributesToSkip set to None, hidden items are returned and then dropped by the explicit
        // check below. Unreadable entries are skipped.
        EnumerationOptions options = new()
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = false,
        };

        foreach (string root in EffectiveRoots())
        {
            // A root that is excluded, or lies inside an excluded folder, is skipped entirely.
            if (excluded.Any(x => PcFolders.SamePath(root, x) || PcFolders.IsInside(root, x))) continue;

            Stack<string> pending = new();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                // Names are collected per folder and compared ignoring case, so a Live Photo pair
                // is only recognized within one folder.
                HashSet<string> photoNames = new(StringComparer.OrdinalIgnoreCase);
                List<(string path, DateTime utc)> videosHere = new();
                IEnumerator<FileSystemInfo> items;
                // A folder that can't be opened is skipped, and the walk goes on.
                try { items = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options).GetEnumerator(); }
                catch { continue; }

                using (items)
                {
                    while (true)
                    {
                        // An error mid-listing ends this folder but keeps the items already
                        // gathered from it.
                        try { if (!items.MoveNext()) break; } catch { break; }
                        FileSystemInfo item = items.Current;

                        FileAttributes attributes;
                        // Reading attributes can throw if the item has vanished since it was
                        // listed. Such items are skipped.
                        try { attributes = item.Attributes; } catch { continue; }
                        if ((attributes & FileAttributes.Hidden) != 0) continue;

                        if (item is DirectoryInfo folder)
                        {
                            // Folders for which FolderSyncEngine.IsLink is true are not descended
                            // into.
                            if (FolderSyncEngine.IsLink(folder)) continue;
                            if (SyncRules.SkipsDirectory(folder.Name)) continue;
                            // An exactly excluded subfolder is never pushed, so all of its
                            // descendants are skipped too.
                            if (excluded.Any(x => PcFolders.SamePath(folder.FullName, x))) continue;
                            pending.Push(folder.FullName);
                            continue;
                        }
                        if (item is not FileInfo file || FolderSyncEngine.IsLink(file)) continue;
                        if (SyncRules.SkipsFileName(file.Name)) continue;

                        string ext = SyncRules.Extension(file.Name);
                        bool isVideo = PhotoTypes.VideoExtensions.Contains(ext);
                        bool isPhoto = PhotoTypes.PhotoExtensions.Contains(ext);
                        if (!isVideo && !isPhoto) continue;

                        DateTime utc;
                        try { utc = file.LastWriteTimeUtc; } catch { continue; }
                        // Videos are held until the whole folder is read, because the matching
                        // photo may be listed after the video.
                        if (isVideo)
                        {
                            if (includeVideos) videosHere.Add((file.FullName, utc));
                            continue;
                        }
                        photoNames.Add(Path.GetFileNameWithoutExtension(file.Name));
                        files.Add((file.FullName, utc, false));
                    }
                }

                // Vídeos complementarios de Live Photo (.mov con el mismo nombre que una foto): se omiten.
                foreach ((string path, DateTime utc) video in videosHere)
                {
                    // For example, with IMG_0001.heic and IMG_0001.mov in one folder, the .mov is
                    // dropped, but IMG_0001.mp4 would be kept.
                    if (SyncRules.Extension(video.path) == "mov" && photoNames.Contains(Path.GetFileNameWithoutExtension(video.path))) continue;
                    files.Add((video.path, video.utc, true));
                }
            }
        }

        // Newest first by file write time. The Id is the path exactly as the file system reports
        // it, so it can be opened again later.
        return files.OrderByDescending(f => f.utc)
            .Select(f => new AssetStub(f.path, new DateTimeOffset(f.utc, TimeSpan.Zero), f.video))
            .ToList();
    }

    /// <summary>Fecha EXIF (o de creación) por archivo; los archivos que hayan desaparecido se omiten.</summary>
    public List<LibraryAsset> Details(IReadOnlyList<AssetStub> stubs)
    {
        // Stubs whose path is gone or invalid are dropped, so the result can be shorter than the
        // input. The order is kept.
        List<LibraryAsset> result = new(stubs.Count);
        foreach (AssetStub stub in stubs)
        {
            FileInfo info;
            try { info = new FileInfo(stub.Id); if (!info.Exists) continue; } catch { continue; }
            // The metadata capture date takes precedence. When none is found, the write time from
            // AssetList is used.
            DateTimeOffset captured = CaptureDate.Read(info, stub.IsVideo) ?? stub.CreationDate;
            // The Filename is the bare name, while the Id stays the full path.
            result.Add(new LibraryAsset(stub.Id, captured, info.Name, stub.IsVideo));
        }
        return result;
    }

    /// <summary>Sin identificadores en la nube: la identidad es la ruta exacta vigente.</summary>
    public Dictionary<string, string> CloudIdentifiers(IReadOnlyList<string> ids) => new();

    /// <summary>El original es el propio archivo local: se sube en el sitio (sin copia temporal).</summary>
    public Task<(string Path, bool IsTemporary)> ExportOriginalAsync(LibraryAsset asset, CancellationToken ct)
    {
        // The path handed back is the original file, marked as not temporary. A missing file
        // raises PhotoExportException.NotFound.
        if (!File.Exists(asset.Id)) throw PhotoExportException.NotFound();
        return Task.FromResult((asset.Id, false));
    }
}
