namespace CaldeTo.Views.Gallery;

/// <summary>
/// Type filter of the timeline; the segment index of the filter control is cast straight to it.
/// </summary>
public enum GalleryFilter { All = 0, Photos = 1, Videos = 2 }

/// <summary>
/// Section grouping of the timeline; persisted as "month" or "day".
/// </summary>
public enum GalleryGrouping { Month = 0, Day }
