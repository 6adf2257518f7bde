using System;

namespace TorvaZa.FTAssetCentre.AosCommon
{
    // The database connection could not be opened or was lost.
    [Serializable]
    public class AosDatabaseConnectionFailureException : Exception
    {
        public AosDatabaseConnectionFailureException(string message, Exception innerException) : base(message, innerException) {}
    }
}
