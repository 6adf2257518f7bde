namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    // Kinds of assets held in the archive
    public enum ArchiveAssetType
    {
        /// <summary>
        /// Numeric values are fixed; callers may store or compare them as integers.
        /// </summary>
        Folder = 0,
        File = 1,
        Link = 2,
        Binder = 3,
        Unknown = 4
    }
}
