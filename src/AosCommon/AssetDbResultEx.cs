namespace TorvaZa.FTAssetCentre.AosCommon
{
    // @Result of the read-start procedures.
    public enum AssetDbResultEx
    {
        Success = 0,
        AssetNotFound = 1,
        NoVersionedFileName = 2,
        NoFileData = 3
    }
}
