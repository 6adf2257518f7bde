using System;

namespace TorvaZa.FTAssetCentre.AosCommon
{
    // A database call failed or reported a result the caller cannot accept.
    [Serializable]
    public class AosDatabaseProblemException : Exception
    {
        public AosDatabaseProblemException(string message) : base(message) {}

        public AosDatabaseProblemException(string message, Exception innerException) : base(message, innerException) {}
    }
}
