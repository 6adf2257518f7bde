namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // Names in the search query description that GenerateQueryFromDataSet reads: its data sources,
    // the table of fields to include in the results and the field names.
    public class CStringConstants
    {
        private CStringConstants() {}

        public const string SDataSourceArchiveHistory = "ArchiveHistory";
        public const string SDataSourceArchiveCheckOutStatus = "ArchiveCheckOutStatus";

        public const string STableNameIncludeInResults = "IncludeInResultsData";

        // The asset field is "FileName" in both data sources: the check-out status branches
        // select, filter and sort the asset under that name.
        public const string SFieldNameAssetId = "FileName";
        public const string SFieldNameActivityDate = "ActivityDate";
        public const string SFieldNameAction = "Action";
        public const string SFieldNameLabel = "Label";
        public const string SFieldNameVersionNumber = "VersionNumber";
        public const string SFieldNameCheckOutDate = "CheckOutDate";
        public const string SFieldNameUserName = "UserName";
        public const string SFieldNameComputerLocation = "ComputerLocation";
    }
}
