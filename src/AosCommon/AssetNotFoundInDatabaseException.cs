using System;

namespace TorvaZa.FTAssetCentre.AosCommon
{
    // The asset named in a call does not exist in the database.
    [Serializable]
    public class AssetNotFoundInDatabaseException : Exception
    {
        public AssetNotFoundInDatabaseException(string message) : base(message) {}
    }
}
