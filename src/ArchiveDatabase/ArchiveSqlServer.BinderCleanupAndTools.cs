/*
 * Runs two binder cleanup stored procedures and provides the ADO.NET helpers the class uses to
 * reach SQL Server. GetDataSet, GetDataTable, ExecuteNonQuery and ExecuteScalar each open their
 * own connection from _connectionString, bind the caller's SqlCommand to it, set the command
 * timeout and execute. The using block disposes the connection on every path. Errors fall into two
 * kinds: an error while opening, or an error after which CheckConnectionState finds the connection
 * closed, becomes AosDatabaseConnectionFailureException, and any other error becomes
 * AosDatabaseProblemException. The two binder methods map an integer @Result output onto
 * FileCleanupFailedReason, and the orphaned-image cleanup traces its own failures and does not
 * rethrow them.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using TorvaZa.FTAssetCentre.AosCommon; // File Transfer for common classes
using TorvaZa.FTAssetCentre.Res; // FTAssetCentre resources
using TorvaZa.FTAssetCentre.ArchiveCommon; // For AssetInfo + ArchiveProperty
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FactoryTalk.ExceptionManagement; // For handling exceptions  
using ExceptionManager = TorvaZa.FactoryTalk.ExceptionManagement.ExceptionManager; // Resolve conflict with other method that has the same name  
using Microsoft.Win32;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    internal partial class ArchiveSqlServer : IArchiveDB
    {
        #region DATABASE METHODS

        // Delete a binder content item version
        public FileCleanupFailedReason DeleteBinderItemVersion(string contentItemId, string contentItemVersionId)
        {
            // Both IDs are sent as 36-character NVarChar values, the length of a hyphenated GUID
            // string. The row count from ExecuteNonQuery is ignored, and only the @Result output
            // decides the outcome.
            TraceOut("DeleteBinderItemVersion", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand cmd = new SqlCommand("arch_DeleteBinderContentItemVersion");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@ContentItemId", SqlDbType.NVarChar, 36).Value = contentItemId;
            cmd.Parameters.Add("@ContentItemVersionId", SqlDbType.NVarChar,36).Value = contentItemVersionId;

            SqlParameter p2 = cmd.Parameters.Add("@Result", SqlDbType.Int);
            p2.Direction = ParameterDirection.Output;

            // A timeout of 0 leaves the connect timeout from the connection string as it is. It
            // also sets CommandTimeout to 0, which SqlClient treats as no limit, so a long-running
            // procedure is not cut off.
            this.ExecuteNonQuery(cmd, 0);

            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("DeleteBinderItemVersion", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            // A result of 0 maps to NotFailed and 1 maps to FileStillCheckedOut, so a checked-out
            // item is a normal return value and not an exception. Any other code, for example 2,
            // is traced at error level and surfaces as AosDatabaseProblemException.
            switch (result)
            {
                case 0:
                    {
                        return FileCleanupFailedReason.NotFailed;
                    }
                case 1:
                    {
                        return FileCleanupFailedReason.FileStillCheckedOut;
                    }
                default:
                    {
                        TraceOut("DeleteBinderItemVersion", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
            }
        }

        // Update binder state as deleted in runtime database if a binder is in D_BINDER, but its label and versions are not in D_FILE or D_BINDER (such as deleting binder versions)
        public FileCleanupFailedReason UpdateBinderStateToDeleted(string assetId, string versionId)
        {
            // This uses the same call pattern, unlimited command timeout and @Result mapping as
            // DeleteBinderItemVersion, keyed here by the binder's asset and version IDs. Callers
            // must handle FileStillCheckedOut as a return value and expect
            // AosDatabaseProblemException for any other code.
            TraceOut("UpdateBinderStateToDeleted", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand cmd = new SqlCommand("arch_UpdateBinderStateToDeleted");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar,36).Value = assetId;
            cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar,36).Value = versionId;

            SqlParameter p2 = cmd.Parameters.Add("@Result", SqlDbType.Int);
            p2.Direction = ParameterDirection.Output;

            this.ExecuteNonQuery(cmd, 0);

            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("UpdateBinderStateToDeleted", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                case 0:
                    {
                        return FileCleanupFailedReason.NotFailed;
                    }
                case 1:
                    {
                        return FileCleanupFailedReason.FileStillCheckedOut;
                    }
                default:
                    {
                        TraceOut("UpdateBinderStateToDeleted", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
            }
        }

        #endregion

        #region PRIVATE TOOLS

        /// <summary>
        /// The three shorter overloads all call the four-argument GetDataSet. A timeout of -1 means
        /// the command timeout should follow the connection's connect timeout.
        /// </summary>
        private DataSet GetDataSet(SqlCommand cmd)
        {
            return GetDataSet(cmd, false, -1);
        }

        private DataSet GetDataSet(SqlCommand cmd, int connectionTimeout)
        {
            return GetDataSet(cmd, false, connectionTimeout);
        }

        private DataSet GetDataSet(SqlCommand cmd, bool schemaOnly)
        {
            return GetDataSet(cmd, schemaOnly, -1);
        }

        /// <summary>
        /// Creates a new DataSet with the invariant-culture locale, so string comparison and
        /// sorting inside it do not depend on the current thread culture. It then fills the set
        /// either with rows or with the source schema alone. For example, a timeout of 30 sets both
        /// the connect timeout and CommandTimeout to 30.
        /// </summary>
        private DataSet GetDataSet(SqlCommand cmd, bool schemaOnly, int connectionTimeout)
        {
            DataSet set = new DataSet();
            set.Locale = System.Globalization.CultureInfo.InvariantCulture;

            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(this._connectionString);

            // Only a positive value overrides the connect timeout; 0 and -1 keep whatever the
            // connection string specifies.
            if (connectionTimeout > 0)
            {
                // Modify the connection string for the session
                connectionStringBuilder.ConnectTimeout = connectionTimeout;
            }

            using (SqlConnection conn = new SqlConnection(connectionStringBuilder.ConnectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("GetDataSet", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, ex);
                }

                using (SqlDataAdapter adapter = new SqlDataAdapter())
                {
                    try
                    {
                        cmd.Connection = conn;
                        // Zero passes this >= 0 test even though it failed the > 0 test above.
                        // That combination is what gives 0 an unlimited command timeout while the
                        // connect timeout stays unchanged. With -1, CommandTimeout copies the
                        // connect timeout instead.
                        if (connectionTimeout >= 0)
                        {
                            cmd.CommandTimeout = connectionTimeout;
                        }
                        else
                        {
                            // Use the previously calculated connection time out
                            cmd.CommandTimeout = conn.ConnectionTimeout;
                        }

                        adapter.SelectCommand = cmd;
                        if (schemaOnly == true)
                        {
                            // SchemaType.Source keeps the table and column names as the data
                            // source reports them, without applying any adapter table mappings.
                            adapter.FillSchema(set, SchemaType.Source);
                            foreach (DataTable table in set.Tables)
                            {
                                foreach (DataColumn column in table.Columns)
                                {
                                    // FillSchema can mark columns such as identity or computed
                                    // columns as read-only. Clearing the flag allows values to be
                                    // written into every column of rows that are later added to
                                    // these schema tables.
                                    column.ReadOnly = false;
                                    // A column with a MaxLength does not binary-serialize on .NET 10,
                                    // which DataSetCompression needs.
                                    column.MaxLength = -1;
                                }
                            }
                        }
                        else//Fill
                        {
                            adapter.Fill(set);
                        }

                    }
                    catch (Exception eX)
                    {
                        TraceOut("GetDataSet", eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                        // If the connection dropped during execution, this call throws the
                        // connection-failure exception, and the problem exception below is never
                        // reached.
                        this.CheckConnectionState(conn, eX);

                        ExceptionManager.SwallowException(eX);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem, eX);
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// A single-table version of GetDataSet without timeout or schema options. The command
        /// timeout always equals the connect timeout from _connectionString, and rows land in an
        /// invariant-culture DataTable.
        /// </summary>
        private DataTable GetDataTable(SqlCommand cmd)
        {
            DataTable dt = new DataTable();
            dt.Locale = System.Globalization.CultureInfo.InvariantCulture;

            using (SqlConnection conn = new SqlConnection(this._connectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("GetDataTable", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, ex);
                }

                using (SqlDataAdapter adapter = new SqlDataAdapter())
                {
                    try
                    {
                        cmd.Connection = conn;
                        // Use the previously calculated connection time out
                        cmd.CommandTimeout = conn.ConnectionTimeout;

                        adapter.SelectCommand = cmd;
                        adapter.Fill(dt);
                    }
                    catch (Exception eX)
                    {
                        TraceOut("GetDataTable", eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                        this.CheckConnectionState(conn, eX);

                        ExceptionManager.SwallowException(eX);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem, eX);
                    }
                }
            }
            return dt;
        }

        private int ExecuteNonQuery(SqlCommand cmd)
        {
            return ExecuteNonQuery(cmd, -1);
        }

        /// <summary>
        /// Returns the affected-row count from SqlCommand.ExecuteNonQuery. The timeout argument
        /// follows the same rules as in GetDataSet: positive, 0 or -1. The cleanup methods in this
        /// file ignore the return value and read output parameters instead.
        /// </summary>
        private int ExecuteNonQuery(SqlCommand cmd, int connectionTimeout)
        {
            int result;

            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(this._connectionString);

            if (connectionTimeout > 0)
            {
                // Modify the connection string for the session
                connectionStringBuilder.ConnectTimeout = connectionTimeout;
            }

            using (SqlConnection conn = new SqlConnection(connectionStringBuilder.ConnectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception eX)
                {
                    TraceOut("ExecuteNonQuery", "Error opening connection: " + eX.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, eX);
                }

                try
                {
                    cmd.Connection = conn;

                    if (connectionTimeout >= 0)
                    {
                        cmd.CommandTimeout = connectionTimeout;
                    }
                    else
                    {
                        // Use the previously calculated connection time out
                        cmd.CommandTimeout = conn.ConnectionTimeout;
                    }

                    result = cmd.ExecuteNonQuery();
                }
                catch (Exception eX)
                {
                    TraceOut("ExecuteNonQuery", eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    CheckConnectionState(conn, eX);

                    ExceptionManager.SwallowException(eX);
                    throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem, eX);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns what SqlCommand.ExecuteScalar returns: the first column of the first row, or
        /// null when the query yields no rows. The command timeout always equals the connect
        /// timeout.
        /// </summary>
        private object ExecuteScalar(SqlCommand cmd)
        {
            object result;

            using (SqlConnection conn = new SqlConnection(this._connectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception eX)
                {
                    TraceOut("ExecuteScalar", "Error opening connection : " + eX.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, eX);
                }

                try
                {
                    cmd.Connection = conn;
                    // Use the previously calculated connection time out
                    cmd.CommandTimeout = conn.ConnectionTimeout;

                    result = cmd.ExecuteScalar();
                }
                catch (Exception eX)
                {
                    TraceOut("ExecuteScalar", eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    this.CheckConnectionState(conn, eX);

                    ExceptionManager.SwallowException(eX);
                    throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem, eX);
                }
            }
            return result;
        }

        private void CheckConnectionState(SqlConnection conn, Exception eX)
        {
            // Each caller in this file calls it from a catch block after a successful Open. If the
            // connection is no longer Open, the error is turned into a connection failure that
            // wraps the original exception. If the connection is still open, this method returns,
            // and the caller raises the general problem exception.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                TraceOut("CheckConnectionState", "Error opening connection : " + eX.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, eX);
            }
        }

        /// <summary>
        /// Rolls back after an error. A failed rollback is only traced under methodName, so the
        /// caller still reports the original error.
        /// </summary>
        private void RollbackAfterError(SqlTransaction transaction, string methodName)
        {
            try
            {
                transaction.Rollback();
            }
            catch (Exception eRollback)
            {
                TraceOut(methodName, eRollback.Message, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);
            }
        }

        private uint GetAssetPathCRC(string assetPath)
        {
            // CRC for case-insensitive string
            System.Text.Encoding enc = System.Text.Encoding.Unicode;
            // The path is lowercased with the current culture and then hashed over its UTF-16
            // little-endian bytes, so "Area/Line1" and "AREA/line1" give the same CRC. A null path
            // throws before any hashing.
            return CRC32.FinializeCRC(CRC32.CalculateBufferCRC(enc.GetBytes(assetPath.ToLower()), CRC32.InitializeCRC()));            
        }

        /// <summary>
        /// Runs one of two orphan-image cleanup procedures, once per asset ID, or once with no ID
        /// when the list is null or empty. Any exception inside the try block, including a bad
        /// registry value, is traced and not rethrown. A failure part-way through the list skips
        /// the remaining IDs.
        /// </summary>
        private void CleanupOrphanedAssetImages(List<String> assetIds)
        {
            try
            {
                SqlCommand cmd;


                long nLiteOption = 0;
                // The procedure selector is a value under HKEY_LOCAL_MACHINE; if the key is
                // missing, the option stays 0.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Fenlevio Software\FactoryTalk AssetCentre Server\Database");
                if (rk != null)
                {
                    // Convert.ToInt32 turns a missing value (null) into 0. A non-numeric string
                    // throws and ends the cleanup through the outer catch.
                    nLiteOption = Convert.ToInt32(rk.GetValue("ValidDataLite"));
                    rk.Close();
                }

                // 0 selects the full cleanup procedure and any other value selects the Lite one;
                // for example, a ValidDataLite of 1 runs arch_AssetImageOrphanCleanupLite.
                if (nLiteOption == 0)
                {
                    cmd = new SqlCommand("arch_AssetImageOrphanCleanup");
                }
                else
                {
                    cmd = new SqlCommand("arch_AssetImageOrphanCleanupLite");
                }
 
                                
                cmd.CommandType = CommandType.StoredProcedure;
                // The parameter is added once without a value, and the same command object is
                // reused; only the parameter value changes for each asset ID, and every call runs
                // with no command time limit.
                cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar,36);

                if (assetIds != null && assetIds.Count > 0)
                {
                    foreach (string id in assetIds)
                    {
                        cmd.Parameters["@AssetId"].Value = id;
                        ExecuteNonQuery(cmd, 0);
                    }
                }
                else
                {
                    // With no IDs, @AssetId still has no value assigned when the procedure runs
                    // once.
                    ExecuteNonQuery(cmd, 0);                
                }
            }
            catch (Exception eX)
            {
                TraceOut("OrphanedAssetImageCleanup", _databaseProblemTraceMessage + " " + eX.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
            }
        }

        #endregion

        #region ENUM

        /// <summary>
        /// The values are numbered so that ContentAndRelationship equals Content plus Relationship
        /// (1 + 2 = 3).
        /// </summary>
        private enum WriteBinderDataType
        {
            Content = 1,
            Relationship = 2,
            ContentAndRelationship = 3
        }

        #endregion
    }
}
