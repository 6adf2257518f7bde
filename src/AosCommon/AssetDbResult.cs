namespace TorvaZa.FTAssetCentre.AosCommon
{
    // @Result of the add, copy and link procedures. ParentNotFound is reported to callers as
    // "an asset with that name already exists".
    public enum AssetDbResult
    {
        Success = 0,
        AssetNotFound = 1,
        ParentNotFound = 2
    }
}
