namespace TorvaZa.FTAssetCentre.AosCommon
{
    // Trace verbosities by kind of trace point, in the bands of Common.TraceConstants
    // (100-300 information, 1100-1300 warning, 2100-2300 error).
    public class TracePoint
    {
        private TracePoint() {}

        public enum ArchiveDatabase
        {
            MethodEntry = 100,
            PossibleMethodExitData = 200,
            MethodData = 300,
            GeneralInformation = 1100,
            MethodException = 1200,
            GeneralDBInformation = 1300,
            ArchiveDBDatabaseProblem = 2300
        }
    }
}
