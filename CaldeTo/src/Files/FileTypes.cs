namespace CaldeTo.Views.Files;

/// <summary>What the destination picker is choosing a folder for; its texts are in <see cref="FileTransferActionText"/>.</summary>
public enum FileTransferAction { Move, Copy, Upload, ChooseFolder }

/// <summary>The column the Files list is sorted by.</summary>
public enum FileSortKey { Name, Date, Size, Type }

/// <summary>The Files page layout, saved in "files.viewMode" as "list" or "icons". List and Details are one mode.</summary>
public enum FilesViewMode { Details, Icons, List = Details }

/// <summary>The badge of a synced folder: small (idle), syncing now, or paused.</summary>
public enum SyncGlyphKind { Small, Active, Paused, Idle }
