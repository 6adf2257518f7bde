namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // The operation WriteBinderChunkCompleteAddNewVersionCheckInPromote ends; sent as a TinyInt.
    public enum WriteBinderChunkCompleteOperationType
    {
        AddNewVersion = 0,
        CheckIn = 1,
        Promote = 2
    }
}
