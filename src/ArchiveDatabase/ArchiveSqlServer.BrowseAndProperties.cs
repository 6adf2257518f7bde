/*
 * Reads and writes archive asset data and properties through SQL Server stored procedures, plus
 * one caller-supplied text query. Most methods build a SqlCommand with no connection, pass it to
 * the class's GetDataSet, GetDataTable, ExecuteNonQuery or ExecuteScalar helpers, then rename
 * result tables and read an @Result output code. In that code 0 means success, 1 means the asset
 * was not found, and any other value becomes an AosDatabaseProblemException.
 * GetAssetSecurityDescriptor and ExecuteCustomSearchQuery instead open their own SqlConnection for
 * each call and dispose it on exit. Every method that returns a DataSet or DataTable passes it
 * through DataSetHelper's time zone offset step first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FactoryTalk.TraceDiagnostics;
using TorvaZa.FactoryTalk.ExceptionManagement;
using System.Resources;
using TorvaZa.FTAssetCentre.Res;
using System.Globalization;
using TorvaZa.FTAssetCentre.DataSourceConfiguration;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    /// <summary>
    /// Enables access to the archive database using a SQL Server.  All functions are implemented as stored procedures.
    /// Looks after initialization and shutdown.
    /// </summary>
    internal partial class ArchiveSqlServer : IArchiveDB
    {
        #region IArchiveDB Implmentation

        // For documentation on methods below see IArchiveDB
        public DataSet GetAssetChildren(string assetId)
        {
            // Entry trace only; the matching exit traces below are written once the @Result code
            // is known.
            TraceOut("GetAssetChildren", TraceOptions.Timestamp | TraceOptions.Callstack);
            // No connection is assigned here, so opening and closing one is left to GetDataSet.
            SqlCommand cmd = new SqlCommand("arch_GetAssetChildren");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 64).Value = assetId;
            // @Result is read only after GetDataSet returns, because SQL Server output parameter
            // values are available only once every result set has been consumed.
            SqlParameter spResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            spResult.Direction = ParameterDirection.Output;

            DataSet ds = GetDataSet(cmd);
            
            // The three tables are named only when exactly three result sets come back. With any
            // other count they keep the names GetDataSet gave them, and the method still continues
            // to the result check.
            if (ds.Tables.Count == 3)
            {
                ds.Tables[0].TableName = "Assets"; // Not to be confused with the Archive Assets table in the database
                ds.Tables[1].TableName = "VersionedAssetProperties";
                ds.Tables[2].TableName = "LinkAssetProperties";

            }
            // If the procedure leaves @Result unset, its value is DBNull, and Convert.ToInt32
            // throws on DBNull rather than returning 0.
            Int32 result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

            TraceOut("GetAssetChildren", "RESULT = " + result.ToString(), TraceOptions.MethodExit | TraceOptions.Timestamp | TraceOptions.Callstack);
            // Unlike SaveAssetSecurityDescriptor, a code of 1 here is not an error: the data set
            // is returned as fetched, which may mean empty tables.
            switch (result)
            {
                case 1: // No data found
                    TraceOut("GetAssetChildren", _assetNotFoundInDatabaseTraceMessage, TraceOptions.MethodExit | TraceOptions.Timestamp | TraceOptions.Callstack);
                    // The offset is applied on both returning paths, 1 and 0, so callers see the
                    // same time handling whether or not rows were found.
                    DataSetHelper.SetDataSetTimeZoneOffset(ds);
                    return ds;
                // Any code other than 0 or 1, for example -1, lands here and ends the call with a
                // problem exception.
                default:
                    TraceOut("GetAssetChildren", _databaseProblemTraceMessage, TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                    throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
                
                case 0: // Success
                    DataSetHelper.SetDataSetTimeZoneOffset(ds);
                    return ds;
            };

        }
        // For documentation on methods below see IArchiveDB
        public DataSet GetAllAssetData(string user, string computer, bool schemaOnly)
        {
            // The data set starts as null and is assigned only inside the try, so the primary key
            // steps below run only after a successful fill.
            TraceOut("GetAllAssetData", TraceOptions.Timestamp | TraceOptions.Callstack);
            DataSet ds = null;
            SqlCommand cmd = new SqlCommand("arch_GetAllAssetData");
            cmd.CommandType = CommandType.StoredProcedure;
            // The user name and computer name go to the procedure as NVarChar(260) and
            // NVarChar(256).
            cmd.Parameters.Add("@User", SqlDbType.NVarChar,
                260).Value = user;
            cmd.Parameters.Add("@Computer", SqlDbType.NVarChar,
                256).Value = computer;
            try
            {
                // schemaOnly is passed straight to GetDataSet. The renames that follow assume at
                // least six result sets in a fixed order. With fewer, indexing throws inside this
                // try and surfaces as an AosDatabaseProblemException.
                ds = GetDataSet(cmd, schemaOnly);
                ds.Tables[0].TableName = "Assets"; // Not to be confused with the Archive Assets table in the database
                ds.Tables[1].TableName = "VersionedAssetProperties";
                ds.Tables[2].TableName = "LinkAssetProperties";
                ds.Tables[3].TableName = "WorkingFolders";
                ds.Tables[4].TableName = "FileAssociations";
                ds.Tables[5].TableName = "AssetProperties";
            }
            catch (Exception ex)
            {
                // Any failure in fetching or renaming is traced and passed to SwallowException. It
                // is then rethrown as a problem exception that keeps the original as its inner
                // exception.
                TraceOut("GetAllAssets", ex.Message, TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                ExceptionManager.SwallowException(ex);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem,ex);
            }
            // Now set each table's primary key(s).
          
            // Assets
            ds.Tables["Assets"].PrimaryKey =
                new DataColumn[] { ds.Tables["Assets"].Columns["AssetId"] };
            // VersionedAssetProperties
            ds.Tables["VersionedAssetProperties"].PrimaryKey =
                new DataColumn[] { ds.Tables["VersionedAssetProperties"].Columns["AssetId"] };
            // LinkAssetProperties
            ds.Tables["LinkAssetProperties"].PrimaryKey =
                new DataColumn[] { ds.Tables["LinkAssetProperties"].Columns["LinkId"] };
            // FileAssociations
            ds.Tables["FileAssociations"].PrimaryKey =
                new DataColumn[] { ds.Tables["FileAssociations"].Columns["User"],
                                   ds.Tables["FileAssociations"].Columns["Extension"] };
            // WorkingFolders has no primary key because we can have multiple records per user.
            // Assets Properties
            ds.Tables["AssetProperties"].PrimaryKey =
                new DataColumn[] { ds.Tables["AssetProperties"].Columns["PropertyId"],
                       ds.Tables["AssetProperties"].Columns["AssetId"] };



            // The primary keys above are set outside the try, so errors from them are not wrapped.
            // They let callers use Rows.Find, for example on AssetProperties by a (PropertyId,
            // AssetId) pair or on FileAssociations by (User, Extension). WorkingFolders stays
            // unkeyed.
            DataSetHelper.SetDataSetTimeZoneOffset(ds);
            return ds;

        }

        /// <summary>
        /// Returns the SecurityData bytes of the first row the procedure yields. It returns null
        /// when there is no row or that column is NULL.
        /// </summary>
        public byte[] GetAssetSecurityDescriptor(String assetId)
        {
            TraceOut("GetAssetSecurityDescriptor", TraceOptions.Timestamp | TraceOptions.Callstack);

            // The descriptor stays null unless a usable first row is found below.
            byte[] securityDescriptor = null;

            // Create connection to archive database for this call (supports multi-threading)
            using (SqlConnection archiveConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    // A failure to open is reported as a connection failure, separate from the
                    // problem exception used for errors during the query.
                    archiveConnection.Open();
                }
                catch (Exception e)
                {
                    TraceOut("GetAssetSecurityDescriptor", "Error opening connection: " + e.Message,
                             TraceOptions.Error | TraceOptions.ExtendedFormat | TraceOptions.Callstack);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, e);
                }

                // Create the SQL command for the call
                using (SqlCommand cmd = new SqlCommand("arch_GetAssetSecurityDescriptor"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A length of 36 fits a GUID in its hyphenated text form: 32 hex digits plus 4
                    // hyphens.
                    cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar,
                        36).Value = assetId;
                    cmd.Connection = archiveConnection;
                    // The query timeout reuses the connection's timeout in seconds, so the query
                    // is bounded by the same limit as connecting.
                    cmd.CommandTimeout = archiveConnection.ConnectionTimeout;

                    try
                    {
                        DataTable securityCheckTable = new DataTable();
                        // Add information to the data table
                        SqlDataAdapter adapterSecurity = new SqlDataAdapter(cmd);
                        // The connection is already open, so Fill leaves it open, and the
                        // enclosing using closes it.
                        adapterSecurity.Fill(securityCheckTable);
                        // Only the first row is examined; any further rows are ignored.
                        if (securityCheckTable.Rows.Count > 0 && !(securityCheckTable.Rows[0]["SecurityData"] is DBNull))
                        {
                            securityDescriptor = (byte[])securityCheckTable.Rows[0]["SecurityData"];

                        }
                    }
                    catch (Exception e)
                    {
                        TraceOut("GetAssetSecurityDescription", e.Message,
                            TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                        // CheckConnectionState runs before the generic problem exception is built,
                        // so anything it throws takes the place of that exception.
                        CheckConnectionState(archiveConnection, e);
                        TorvaZa.FactoryTalk.ExceptionManagement.ExceptionManager.SwallowException(e);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem,e);
                    }
                }
                // Returning inside the using still disposes the connection before the caller
                // receives the bytes.
                return securityDescriptor;
            }
        }

        /// <summary>
        /// Expects securityDescriptor as base64 text and stores it as binary against the asset.
        /// </summary>
        public void SaveAssetSecurityDescriptor(String assetId, String securityDescriptor)
        {
            TraceOut("SaveAssetSecurityDescriptor", TraceOptions.Timestamp | TraceOptions.Callstack);
            byte[] securitydescr = null;
            // A null or empty string skips decoding and later sends DBNull. Non-empty text is
            // decoded first, so invalid base64 throws FormatException before any database call.
            // For example, "AAEC" becomes the bytes 0, 1, 2.
            if ( securityDescriptor != null && !String.IsNullOrEmpty( securityDescriptor )  )
            {
                // convert from a base64 to binary.
                securitydescr = Convert.FromBase64String(securityDescriptor);
            }
            SqlCommand cmd = new SqlCommand("arch_SaveAssetSecurityDescriptor");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar,
                36).Value = assetId;
            if (securitydescr == null)
            {
                // A database NULL is sent when there are no decoded bytes, so the procedure always
                // receives @SecurityData.
                cmd.Parameters.Add("@SecurityData", SqlDbType.Image).Value = System.DBNull.Value;
            }
            else
            {
                cmd.Parameters.Add("@SecurityData", SqlDbType.Image).Value = securitydescr;
            }
            SqlParameter spResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            spResult.Direction = ParameterDirection.Output;
            // The procedure must finish before @Result holds its code.
            ExecuteNonQuery(cmd);
            Int32 result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("SaveAssetSecurityDescriptor", "RESULT = " + result.ToString(),
                TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit);
            // Here a code of 1 is an error: a missing asset throws
            // AssetNotFoundInDatabaseException. GetAssetChildren instead returns normally for that
            // code.
            switch (result)
            {
                case 1: // Asset not found
                    TraceOut("SaveAssetSecurityDescriptor", _assetNotFoundInDatabaseTraceMessage,
                        TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                    throw new AssetNotFoundInDatabaseException(DatabaseResources.AssetNotFoundInDb);
                default:
                    TraceOut("SaveAssetSecurityDescriptor", _databaseProblemTraceMessage,
                        TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                    throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                // Only code 0 returns normally; nothing is returned, because the save's outcome is
                // carried by the absence of an exception.
                case 0: // Success
                    break;
            };
        }

        public int GetAssetCountTotal()
        {
            TraceOut("GetAssetCountTotal", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand("arch_GetAssetCountTotal");
            cmd.CommandType = CommandType.StoredProcedure;
            // If the helper returns null, Convert.ToInt32 yields 0. A DBNull value would throw
            // instead.
            Int32 result = Convert.ToInt32(ExecuteScalar(cmd));
            return result;

        }

        public DataTable GetAssetTypeCounts()
        {
            TraceOut("GetAssetTypeCounts", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "arch_GetAssetTypeCounts";

            // Each row carries a numeric Type code that clients cannot interpret directly, so it
            // is replaced by an asset type Guid.
            DataTable dt = GetDataTable(cmd);
            // Need to quantify results so client can interpret data
            dt.Columns.Add("AssetTypeId", typeof(Guid));
            // Each Type code maps to one archive asset type constant; for example, a row with Type
            // 2 gets ASSETTYPE_ARCHIVELINK. After the loop, Type is dropped and AcceptChanges
            // marks the new values as unchanged, so no pending modifications reach callers.
            foreach (DataRow dr in dt.Rows)
            {
                switch (Convert.ToInt32(dr["Type"]))
                {
                    case 0: // Folder
                        dr["AssetTypeId"] = AssetConstants.ASSETTYPE_ARCHIVEFOLDER;
                        break;

                    case 1: // File
                        dr["AssetTypeId"] = AssetConstants.ASSETTYPE_ARCHIVEFILE;
                        break;

                    case 2: // Link
                        dr["AssetTypeId"] = AssetConstants.ASSETTYPE_ARCHIVELINK;
                        break;

                    case 3: // FactoryTalk Object
                        dr["AssetTypeId"] = AssetConstants.ASSETTYPE_ARCHIVEBINDER;
                        break;

                    default:
                        string errorString = "Unknown asset type file in archive database tables.";
                        TraceOut("GetAssetTypeCounts", errorString, TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                        // A code outside 0–3 aborts the whole call with a plain Exception, and no
                        // partial table is returned.
                        throw new Exception("ArchiveSqlServer::GetAssetTypeCounts: " + errorString);
                };
            }

            // Remove type column since is no longer needed
            dt.Columns.Remove("Type");
            // Apply changes
            dt.AcceptChanges();

            // The offset is applied only after the table has its final columns.
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            return dt;

        }

        // For documentation on methods below see IArchiveDB
        public DataTable GetAssetPropertyValue(string assetId, string propertyId)
        {
            TraceOut("GetAssetPropertyValue", "In function", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand("arch_GetAssetPropertyValue");
            cmd.CommandType = CommandType.StoredProcedure;
            // The asset id is passed through TrimIfArchiveId before Guid parsing, while the
            // property id is parsed as given. Either string in a non-Guid form throws
            // FormatException before any database work.
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = new Guid(Utilities.TrimIfArchiveId(assetId));
            cmd.Parameters.Add("@PropertyId", SqlDbType.UniqueIdentifier).Value = new Guid(propertyId);
            DataTable dt = GetDataTable(cmd);
            // This uses the same table name as GetAssetProperties and the AssetProperties table in
            // GetAllAssetData, so callers can handle all three the same way.
            dt.TableName = "AssetProperties";
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            TraceOut("GetAssetPropertyValue", "Leaving function", TraceOptions.Timestamp | TraceOptions.Callstack);
            return dt;

        }

        // For documentation on methods below see IArchiveDB
        public DataTable GetAssetProperties(string assetId)
        {
            TraceOut("GetAssetProperties", "In function", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand("arch_GetAssetProperties");
            cmd.CommandType = CommandType.StoredProcedure;
            // The asset id gets the same TrimIfArchiveId and Guid parsing as in
            // GetAssetPropertyValue; a malformed id throws before the query.
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = new Guid(Utilities.TrimIfArchiveId(assetId));
            DataTable dt = GetDataTable(cmd);
            dt.TableName = "AssetProperties";
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            TraceOut("GetAssetProperties", "Leaving function", TraceOptions.Timestamp | TraceOptions.Callstack);
            return dt;
        }

        /// <summary>
        /// Gets all the versioned properties that are associated with an Asset.
        /// </summary>
        /// <param name="assetId">The id of the Asset to find the properties.</param>
        /// <param name="versionId">The id of the version to find a property for.</param>

        public DataTable GetAssetVersionedProperties(string assetId, Guid versionId)
        {
            // This method traces under the GetAssetProperties name, both on entry and on exit.
            TraceOut("GetAssetProperties", "In function", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand("arch_GetAssetVersionedProperties");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = new Guid(Utilities.TrimIfArchiveId(assetId));
            // versionId is already a Guid, so only the asset id needs trimming and parsing.
            cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier).Value = versionId;
            DataTable dt = GetDataTable(cmd);
            // The returned table is named AssetVersionedProperties. That differs from the
            // VersionedAssetProperties name used in GetAllAssetData.
            dt.TableName = "AssetVersionedProperties";
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            TraceOut("GetAssetProperties", "Leaving function", TraceOptions.Timestamp | TraceOptions.Callstack);
            return dt;
        }

        // For documentation on methods below see IArchiveDB
        public DataTable GetDistinctLabels()
        {
            TraceOut("GetDistinctLabels", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "arch_GetDistinctLabels";
            cmd.CommandType = CommandType.StoredProcedure;
            // The procedure takes no parameters; its rows are returned with only the time zone
            // offset applied.
            DataTable dt = GetDataTable(cmd);
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            return dt;
        }

       // For documentation on methods below see IArchiveDB
        public DataTable GetDistinctUsers(String dataSourceTable)
        {
            TraceOut("GetDistinctUsers", TraceOptions.Timestamp | TraceOptions.Callstack);
            SqlCommand cmd = new SqlCommand();
            // Only the two names "ArchiveHistory" and "ArchiveCheckOutStatus" choose a procedure.
            // For any other value, including null, CommandText stays empty when the command
            // reaches GetDataTable.
            if (dataSourceTable == "ArchiveHistory")
            {
                cmd.CommandText = "arch_GetActivityLogDistinctUsers";
            }
            else if (dataSourceTable == "ArchiveCheckOutStatus")
            {
                cmd.CommandText = "arch_GetCheckedOutDistinctUsers";
            }

            cmd.CommandType = CommandType.StoredProcedure;
            DataTable dt = GetDataTable(cmd);
            DataSetHelper.SetDataTableTimeZoneOffset(dt);
            return dt;
        }

        /// <summary>
        /// Users enter a sql query to search for FTAssetCentre assets. This function
        /// executes it.
        /// </summary>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public DataTable ExecuteCustomSearchQuery(String queryString)
        {
            // Runs caller-supplied SQL text on its own connection. It separates connection
            // failures from errors in the query itself.
            TraceOut("ExecuteCustomSearchQuery", TraceOptions.Timestamp | TraceOptions.Callstack);
            // query results table - returned to calling function
            DataTable resultsTable = new DataTable();
            // The invariant culture keeps the table's culture-sensitive behaviour the same
            // whatever the server machine's culture.
            resultsTable.Locale = CultureInfo.InvariantCulture;
            // The stored connection string is passed through SqlConnectionStringBuilder, and the
            // connection below is built from the builder's output.
            SqlConnectionStringBuilder builder = new
                System.Data.SqlClient.SqlConnectionStringBuilder(_connectionString);

            // Create connection to the du archive database for this call (supports multi-threading).
            using (SqlConnection archiveConnection = new SqlConnection(builder.ConnectionString))
            {   // Create the SQL command for the call
                SqlCommand archiveCommand = new SqlCommand();
                archiveCommand.Connection = archiveConnection;
                // Allow users to specify long-running queries on very large SQL databases
                archiveCommand.CommandTimeout = 0; 
                // The query text is sent verbatim as CommandType.Text with no parameters. A
                // CommandTimeout of 0 means the command waits without a time limit.
                archiveCommand.CommandText = queryString;
                archiveCommand.CommandType = CommandType.Text;

                // A failure here means the database could not be reached, so it is reported as a
                // connection failure and the query never runs.
                try
                {
                    // open connection.
                    archiveConnection.Open();
                }
                catch (Exception e)
                {
                    TraceOut("ExecuteCustomSearchQuery", "Error opening connection : " + e.Message,
                            TraceOptions.Error | TraceOptions.ExtendedFormat | TraceOptions.Callstack);
                    throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, e);
                }

                using (SqlDataAdapter archiveDataAdapter = new SqlDataAdapter())
                {
                    try
                    {
                        // Execute SQL command
                        archiveDataAdapter.SelectCommand = archiveCommand;
                        // The connection is already open, so Fill runs on it and leaves it open
                        // until the using block ends.
                        archiveDataAdapter.Fill(resultsTable);
                    }
                    catch (Exception e)
                    {
                        TraceOut("ExecuteCustomSearchQuery", e.Message,
                            TraceOptions.Timestamp | TraceOptions.Callstack | TraceOptions.MethodExit | TraceOptions.Error);
                        // After tracing, the connection's state decides the exception. If the
                        // connection is no longer open, a connection failure is thrown. If it is
                        // still open, the SQL is taken as invalid, for example a misspelled
                        // column, and a plain Exception with the SearchQueryInvalid message is
                        // thrown without the original as its inner exception.
                        ExceptionManager.SwallowException(e);
                        // Any exception in SQL execution before this point is a connection issue.  
                        // This exception needs to be distinguished so the user will know user search 
                        // query sql has a problem.
                        if (archiveConnection.State != ConnectionState.Open)
                        {
                            // Connection problem confirmed.
                            TraceOut("ExecuteCustomSearchQuery", "Error opening connection : " + e.Message,
                                TraceOptions.Error | TraceOptions.ExtendedFormat | TraceOptions.Callstack);
                            throw new AosDatabaseConnectionFailureException(DatabaseResources.ErrorOpeningDbConn, e);
                        }
                        else
                        {
                            // No, the connection is not the problem.  User query has invalid SQL syntax
                            ExceptionManager.SwallowException(e);
                            // Throw exception filled with meaningful message to the user.
                            throw new Exception(DatabaseResources.SearchQueryInvalid);
                        }
                    }
                }
            }
            // The offset is applied only when the query succeeded, after the connection has been
            // disposed.
            DataSetHelper.SetDataTableTimeZoneOffset(resultsTable);
            return resultsTable;
        }

        #endregion

    }
}
