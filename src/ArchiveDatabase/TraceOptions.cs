namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    // Trace flags that ArchiveSqlServer combines into a TraceOut verbosity. Declared here so that they
    // win over System.Diagnostics.TraceOptions. A method entry (Timestamp | Callstack) gives 36, an
    // exit adds MethodExit (100, information), and Error lifts any combination above 2100 (error).
    internal static class TraceOptions
    {
        public const int Timestamp = 4;
        public const int Callstack = 32;
        public const int MethodExit = 64;
        public const int ExtendedFormat = 256;
        public const int Error = 2048;
    }
}
