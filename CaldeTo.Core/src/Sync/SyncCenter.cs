using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sync;

/// <summary>The own drive as one thing: the sources this PC keeps in the cloud (the photo library
/// and PC folders), one engine per source, the shared upload lane, the activity log and the gates
/// that hold it all (pause, limited network, energy saver, a fatal refusal). The views read it and
/// refresh on <see cref="ObservableObject.PropertyChanged"/>. Started and stopped with the session.</summary>
public sealed class SyncCenter : ObservableObject
{
    public static SyncCenter Shared { get; } = new();

    private const string SourcesKey = "syncSources", PausedKey = "syncPaused",
        LimitedKey = "syncPauseOnLimitedNetworks", LowPowerKey = "syncPauseInLowPowerMode";
    private const int ActivityLimit = 200;

    private readonly List<SyncSource> _sources;
    private readonly Dictionary<Guid, FolderSyncEngine> _folders = [];
    private PhotosSyncEngine? _photos;
    private AccountSession? _session;
    /// <summary>Why the lane stopped after a refusal that retrying the same file can't fix.</summary>
    private string? _stopReason;
    private bool _watchingConditions;
    private CancellationTokenSource? _photosRefresh;

    public SyncUploader Uploader { get; } = new();
    public WebDavClient? Client => _session?.Client;

    private SyncCenter()
    {
        _sources = AppSettings.Get<List<SyncSource>>(SourcesKey) ?? [];
        foreach (var source in _sources) Attach(source);
        Uploader.OnChange = EngineDidChange;
        Uploader.OnFatal = e => UiThread.Run(() =>
        {
            _stopReason = e.Message;
            Log(SyncActivityKind.Error, null, e.Message);
        });
        Uploader.Gate = () => Paused ? Loc.T("En pausa") : WaitingReason;
    }

    // MARK: - sources

    public IReadOnlyList<SyncSource> Sources => _sources;
    public IReadOnlyList<SyncSource> FolderSources => _sources.Where(s => !s.IsPhotos).ToList();
    public SyncSource? PhotosSource => _sources.FirstOrDefault(s => s.IsPhotos);

    /// <summary>The source whose cloud folder is <paramref name="remoteFolder"/>.</summary>
    public SyncSource? SourceForRemoteFolder(string remoteFolder) => _sources.FirstOrDefault(s => remoteFolder == s.RemoteFolder);

    /// <summary>The folders the photo library is read from: the chosen ones, else Pictures and Camera Roll.</summary>
    public IEnumerable<string> PhotoFolders(SyncSource source) => source.PhotoFolders ?? PicturesPhotoProvider.DefaultRoots();
    public IEnumerable<string> PhotoFolders() => PhotosSource is { } s ? PhotoFolders(s) : PicturesPhotoProvider.DefaultRoots();

    /// <summary>Starts keeping PC folders in the cloud, each under <see cref="PcFolders.RemoteRoot"/>.
    /// A folder already kept is left as it is.</summary>
    public void AddFolders(IReadOnlyList<string> localPaths)
    {
        foreach (var path in localPaths.Select(PcFolders.Standardize))
            if (!_sources.Any(s => !s.IsPhotos && PcFolders.SamePath(s.LocalPath, path))) AddFolder(path);
        EngineDidChange();
    }

    private void AddFolder(string path)
    {
        var name = PcFolders.DisplayName(path);
        var remote = PcFolders.RemoteRoot + "/" + PcFolders.Sanitize(name);
        // Two folders with the same name get their own cloud folders.
        for (int n = 2; _sources.Any(s => s.RemoteFolder == remote); n++)
            remote = PcFolders.RemoteRoot + "/" + PcFolders.Sanitize($"{name} ({n})");
        var source = new SyncSource { Name = name, Kind = SyncSourceKind.Folder, LocalPath = path, RemoteFolder = remote };
        _sources.Add(source);
        Save();
        Attach(source);
        if (_session != null) _folders[source.Id].StartIfPossible();
    }

    /// <summary>Stops keeping a source; what is already in the cloud stays there.</summary>
    public void Remove(Guid id)
    {
        Detach(id);
        _sources.RemoveAll(s => s.Id == id);
        if (_photos?.Source.Id == id) _photos = null;
        _folders.Remove(id);
        Save();
        _ = SyncIndex.Shared.RemoveSourceAsync(id);
        EngineDidChange();
    }

    /// <summary>Takes a changed source (the views pass <c>source with { … }</c>).</summary>
    public void Update(SyncSource source)
    {
        int i = _sources.FindIndex(s => s.Id == source.Id);
        if (i < 0) return;
        var old = _sources[i];
        _sources[i] = source;
        Save();
        if (_folders.TryGetValue(source.Id, out var folder)) folder.Update(source);
        else _photos?.Update(source);
        if (old.Enabled && !source.Enabled) Detach(source.Id);
        else if (!old.Enabled && source.Enabled && _session != null) StartEngine(source.Id);
        EngineDidChange();
    }

    /// <summary>Turns the photo library on (making its source the first time) and asks for access,
    /// which starts its engine once granted.</summary>
    public async Task EnablePhotosAsync()
    {
        if (PhotosSource is not { } source)
        {
            source = new SyncSource { Name = Loc.T("Fotos"), Kind = SyncSourceKind.Photos, RemoteFolder = "Photos" };
            _sources.Insert(0, source);
            Save();
            Attach(source);
        }
        else if (!source.Enabled) Update(source with { Enabled = true });
        if (_photos != null) await _photos.RequestAccessAsync();
        EngineDidChange();
    }

    private void Save() => AppSettings.SetObject(SourcesKey, _sources);

    private void Attach(SyncSource source)
    {
        if (source.IsPhotos)
            _photos = new PhotosSyncEngine(source, this, new PicturesPhotoProvider(() => PhotoFolders().ToList(),
                // Folders kept as folder sources are not sent a second time as photos.
                () => FolderSources.Where(s => s.Enabled).Select(s => s.LocalPath).ToList()));
        else
            _folders[source.Id] = new FolderSyncEngine(source, this);
    }

    private void StartEngine(Guid id)
    {
        if (_folders.TryGetValue(id, out var folder)) folder.StartIfPossible();
        else if (_photos?.Source.Id == id) _photos.StartIfPossible();
    }

    private void Detach(Guid id)
    {
        if (_folders.TryGetValue(id, out var folder)) folder.Stop();
        else if (_photos?.Source.Id == id) _photos.Stop();
        Uploader.Cancel(id);
    }

    // MARK: - session

    public void Start(AccountSession session)
    {
        _session = session;
        _stopReason = null;
        Uploader.Client = session.Client;
        WatchConditions();
        foreach (var source in _sources.Where(s => s.Enabled)) StartEngine(source.Id);
        Uploader.Pump();
        EngineDidChange();
    }

    public void Stop()
    {
        foreach (var source in _sources) Detach(source.Id);
        Uploader.CancelAll();
        Uploader.Client = null;
        _session = null;
        EngineDidChange();
    }

    // MARK: - gates

    public bool Paused
    {
        get => AppSettings.GetBool(PausedKey) ?? false;
        set
        {
            if (value == Paused) return;
            AppSettings.Set(PausedKey, value);
            if (!value) SyncNow();
            EngineDidChange();
        }
    }

    public bool PauseOnLimitedNetworks
    {
        get => AppSettings.GetBool(LimitedKey) ?? false;
        set { AppSettings.Set(LimitedKey, value); Uploader.Pump(); EngineDidChange(); }
    }

    public bool PauseInLowPowerMode
    {
        get => AppSettings.GetBool(LowPowerKey) ?? false;
        set { AppSettings.Set(LowPowerKey, value); Uploader.Pump(); EngineDidChange(); }
    }

    /// <summary>Why uploads wait although nothing is paused; null when they may go.</summary>
    public string? WaitingReason
    {
        get
        {
            if (_stopReason != null) return _stopReason;
            if (PauseOnLimitedNetworks && OnLimitedNetwork()) return Loc.T("Esperando una red sin límite de datos");
            if (PauseInLowPowerMode && SavingEnergy()) return Loc.T("Esperando a que termine el ahorro de energía");
            return null;
        }
    }

    /// <summary>True while nothing may change in the cloud: scans return at once.</summary>
    public bool HoldsRemoteChanges => Paused || WaitingReason != null;

    private static bool OnLimitedNetwork()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var cost = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost();
            return cost != null && (cost.NetworkCostType is Windows.Networking.Connectivity.NetworkCostType.Fixed
                or Windows.Networking.Connectivity.NetworkCostType.Variable || cost.Roaming || cost.OverDataLimit);
        }
        catch { return false; }
    }

    private static bool SavingEnergy()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return Windows.System.Power.PowerManager.EnergySaverStatus == Windows.System.Power.EnergySaverStatus.On; }
        catch { return false; }
    }

    /// <summary>A change of network or energy saver can open the gate: the lane looks again.</summary>
    private void WatchConditions()
    {
        if (_watchingConditions || !OperatingSystem.IsWindows()) return;
        _watchingConditions = true;
        void Recheck() => UiThread.Post(() => { Uploader.Pump(); EngineDidChange(); });
        try { Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += _ => Recheck(); }
        catch (Exception ex) { Infrastructure.Log.Write("Sync", "sin aviso de cambios de red: " + ex.Message); }
        try { Windows.System.Power.PowerManager.EnergySaverStatusChanged += (_, _) => Recheck(); }
        catch (Exception ex) { Infrastructure.Log.Write("Sync", "sin aviso del ahorro de energía: " + ex.Message); }
    }

    // MARK: - actions

    /// <summary>Looks at every source again now; also retries after a fatal refusal.</summary>
    public void SyncNow()
    {
        _stopReason = null;
        foreach (var source in _sources) SyncNow(source.Id);
        Uploader.Pump();
        EngineDidChange();
    }

    public void SyncNow(Guid id)
    {
        if (_folders.TryGetValue(id, out var folder)) folder.ScanNow();
        else if (_photos?.Source.Id == id) _photos.ScanNow();
    }

    // MARK: - status

    /// <summary>A source's engine status merged with what the lane holds for it. Only here does a
    /// phase become syncing, paused or waiting.</summary>
    public SyncStatus Status(Guid id)
    {
        var status = (EngineStatus(id) ?? new SyncStatus()) with { };
        status.Pending = Uploader.PendingCount(id);
        status.PendingBytes = Uploader.PendingBytes(id);
        if (Uploader.Current(id) is { } current)
            (status.CurrentName, status.CurrentFraction) = (current.name, current.fraction);
        if (status.TotalThisRun > 0) status.DoneThisRun = Math.Max(0, status.TotalThisRun - status.Pending);
        if (Paused) status.Phase = SyncPhase.Paused;
        else if (status.Pending > 0 && status.Phase.Kind == SyncPhaseKind.Idle)
            status.Phase = WaitingReason is { } reason ? SyncPhase.Waiting(reason) : SyncPhase.Syncing;
        return status;
    }

    public SyncOverall Overall
    {
        get
        {
            int pending = 0, done = 0, total = 0, inCloud = 0;
            long bytes = 0;
            bool active = false, attention = _stopReason != null;
            DateTimeOffset? last = null;
            foreach (var source in _sources.Where(s => s.Enabled))
            {
                var s = Status(source.Id);
                pending += s.Pending; done += s.DoneThisRun; total += s.TotalThisRun; bytes += s.PendingBytes;
                inCloud += s.Counts.Files;
                active |= s.IsActive || s.Pending > 0;
                attention |= s.Phase.Kind is SyncPhaseKind.NeedsAccess or SyncPhaseKind.Error;
                if (s.LastSync > (last ?? DateTimeOffset.MinValue)) last = s.LastSync;
            }
            return new SyncOverall(pending, done, total, bytes, active, attention, inCloud, last);
        }
    }

    private SyncStatus? EngineStatus(Guid id) =>
        _folders.TryGetValue(id, out var folder) ? folder.Status : _photos?.Source.Id == id ? _photos.Status : null;

    // MARK: - for the engines

    public void EngineDidChange() => UiThread.Run(() => OnPropertyChanged(nameof(Overall)));

    /// <summary>Recomputes a source's totals from its index.</summary>
    public void RefreshCounts(Guid id) => _ = RefreshCountsAsync(id);

    private async Task RefreshCountsAsync(Guid id)
    {
        try
        {
            var counts = await SyncIndex.Shared.CountsAsync(id);
            UiThread.Run(() =>
            {
                if (EngineStatus(id) is { } status) status.Counts = counts;
                EngineDidChange();
            });
        }
        catch (Exception ex) { Infrastructure.Log.Write("Sync", "recuento: " + ex.Message); }
    }

    /// <summary>Newest first; a new list on every change, so the views can compare references.</summary>
    public IReadOnlyList<SyncActivity> Activity { get; private set; } = [];

    public void Log(SyncActivityKind kind, Guid? sourceId, string text) => UiThread.Run(() =>
    {
        Activity = [new SyncActivity(sourceId, kind, text), .. Activity.Take(ActivityLimit - 1)];
        OnPropertyChanged(nameof(Activity));
    });

    /// <summary>New photos reached the cloud: the gallery reloads once the burst is over.</summary>
    public void PhotosUploaded()
    {
        _photosRefresh?.Cancel();
        var cts = _photosRefresh = new CancellationTokenSource();
        _ = RefreshAsync();

        async Task RefreshAsync()
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false); }
            catch { return; }
            UiThread.Post(() =>
            {
                if (!cts.IsCancellationRequested && Client is { } client)
                    _ = PhotoLibraryStore.Shared.RefreshAsync(client);
            });
        }
    }
}
