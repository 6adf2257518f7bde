namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // Outcome of cleaning up a version: why it was kept or could not be deleted.
    public enum FileCleanupFailedReason
    {
        NotFailed = 0,
        FileStillCheckedOut = 1,
        InvalidAssetVersion = 2,
        IsCurrentVersion = 3,
        IsPinVersion = 4,
        LocationMigrated = 5,
        SkippedDueToMinVersionsRemain = 6,
        IsLabeledAndDeleteLabelFalse = 7,
        IsAutoLabeled = 8,
        Success = 9,
        DeleteFailure = 10
    }
}
