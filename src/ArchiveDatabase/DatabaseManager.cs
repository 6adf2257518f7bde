using TorvaZa.FactoryTalk.TraceDiagnostics; // Implement FactoryTalk Diagnostics (TraceOut)
using System.Diagnostics;
using TorvaZa.FactoryTalk.ExceptionManagement; // Implements FactoryTalk Exception Management (SwallowException)
using System;
using TorvaZa.FTAssetCentre.Common;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    // Insulates Database implementations from Archive Service
    internal class DatabaseManager
    {
        #region PRIVATE MEMBER VARIABLES
        private string _traceSubSystem = "RA.FTAC.ArchiveDatabase";
        private string _traceClassName = "DatabaseManager";
        #endregion PRIVATE MEMBER VARIABLES

        #region Tracing Methods
        private void TraceOut(string methodName, int verbosity)
        {
            FTTrace.TraceStack.Trace(_traceClassName + "." + methodName, verbosity, _traceSubSystem);
        }
        private void TraceOut(string methodName, string message, int verbosity)
        {
            FTTrace.TraceStack.Trace(_traceClassName + "." + methodName + ":  " + message, verbosity, _traceSubSystem);
        }
        #endregion Tracing Methods

        #region Constructor
        /// <summary>
        /// Any load failure is rethrown as a cloned exception carrying the
        /// ErrorInitDataSourceConfig message.
        /// </summary>
        public DatabaseManager()
        {
            TraceOut("DatabaseManager", TraceConstants.VERBOSITY_INFO_LOW);

            // CodeBase is the location of the ORIGINAL assembly. Shadow copies will have a different CodeBase than Location.
            string executingAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            executingAssemblyPath = new Uri(executingAssemblyPath).LocalPath;
            // Format the path for Datasource config
            string configFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssemblyPath), "DataSource.Config");
		
            // Instantiate and load config file
            TorvaZa.FTAssetCentre.DataSourceConfiguration.DataSourceConfig _dataSourceConfig = new TorvaZa.FTAssetCentre.DataSourceConfiguration.DataSourceConfig(configFilePath);

            TraceOut("DatabaseManager", "Setting DataSourceConfig file to: " + configFilePath, TraceConstants.VERBOSITY_INFO_MEDIUM);

            try
            {
                _dataSourceConfig.Load();
            }
            catch (Exception eX)
            {
                TraceOut("DatabaseManager", eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                Exception cloneEx = ExceptionManager.CloneException(Res.DatabaseResources.ErrorInitDataSourceConfig, eX);
                throw cloneEx; // All exceptions are AOS exceptions by default (like AosException)
            }

            // Setup class instance for appropriate database platform
            if (_dataSourceConfig.Platform == TorvaZa.FTAssetCentre.DataSourceConfiguration.DataSourceConfig.PlatformChoice.SqlServer)
            {
                Methods = new ArchiveSqlServer(_dataSourceConfig.GetConnectionString("Default"));
            }
        }
        #endregion Constructor

        // Public member variable; recordset of exposed database methods
        public IArchiveDB Methods;
    }
}
