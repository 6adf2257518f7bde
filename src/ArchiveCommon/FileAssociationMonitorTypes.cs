namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // How a file opened through a file association is monitored; stored as a number (TinyInt).
    public enum FileAssociationMonitorTypes
    {
        None = 0
    }
}
