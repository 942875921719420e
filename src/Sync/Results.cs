namespace Cafeina.Sync;

/// Outcome of a full export.
internal readonly record struct ExportResult(int Sessions, int Files, long Bytes, string Folder, string? Error)
{
    /// <summary>
    /// An export with no error but zero files still counts as failed.
    /// </summary>
    public bool Ok => Error is null && Files > 0;
}

/// Outcome of pushing pending sessions.
internal readonly record struct SyncResult(int Uploaded, int Failed, int PendingBefore, string? Error)
{
    /// <summary>
    /// Any single failed upload makes the sync not Ok, even if others succeeded.
    /// </summary>
    public bool Ok => Error is null && Failed == 0;
}
