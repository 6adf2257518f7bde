using System;

namespace TorvaZa.FTAssetCentre.DataSourceConfiguration.Common
{
    // The data source configuration file is not as DataSourceConfig expects.
    [Serializable]
    public class DataSourceConfigException : Exception
    {
        public DataSourceConfigException(string message) : base(message) {}

        // Lets ExceptionManager.CloneException make a copy with another message.
        public DataSourceConfigException(string message, Exception innerException) : base(message, innerException) {}
    }
}
