namespace CaldeTo.Core.Search;

/// <summary>Where the content-analysis model stands: not looked at yet, being downloaded, loaded,
/// or unavailable after a failed download or load.</summary>
public enum AnalysisModelState
{
    Unknown,
    Downloading,
    Ready,
    Failed,
    // The names the settings page uses.
    ModelDownloading = Downloading,
    ModelDownloadFailed = Failed,
}
