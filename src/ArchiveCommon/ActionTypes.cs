namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // The action of an activity-log entry, as the procedures store it in arch_ActivityLog.Action.
    public enum ActionTypes
    {
        Add = 0,
        Get = 1,
        CheckOut = 2,
        UndoCheckOut = 3,
        CheckIn = 4,
        AddNewVersion = 5,
        Promote = 6,
        Copy = 7,
        Move = 8,
        Rename = 9,
        Delete = 10,
        Pin = 11,
        UnPin = 12,
        AddLabel = 13,
        RemoveLabel = 14,
        SetDescription = 15,
        StoreLatestVersionOnly = 16,
        DeleteVersion = 17
    }
}
