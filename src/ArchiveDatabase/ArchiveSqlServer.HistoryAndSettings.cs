/*
 * Reads and writes archive assets, activity history, labels, versions, working folders, file
 * associations and the monitor poll rate, each through one stored procedure per call. Every method
 * builds a SqlCommand, adds typed and sized parameters, and hands it to the class's shared helpers
 * GetDataSet, GetDataTable, ExecuteNonQuery or ExecuteScalar. Most methods then read an @Result
 * output code, where 0 is success and 1 means the asset was not found; any other code raises
 * AosDatabaseProblemException. The other methods wrap every exception in
 * AosDatabaseProblemException with the original as the inner exception. Returned tables pass
 * through DataSetHelper so their times carry the time zone offset, and DBNull outputs become empty
 * strings, false or FileAssociationMonitorTypes.None.
 */
namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    using TorvaZa.FactoryTalk.ExceptionManagement;
    using TorvaZa.FactoryTalk.TraceDiagnostics;
    using TorvaZa.FTAssetCentre.Aos;
    using TorvaZa.FTAssetCentre.AosCommon;
    using TorvaZa.FTAssetCentre.ArchiveCommon;
    using TorvaZa.FTAssetCentre.Common;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;

    internal partial class ArchiveSqlServer : IArchiveDB
    {
        /// <summary>
        /// Returns up to three result sets for one asset, named Assets, VersionedAssetProperties
        /// and LinkAssetProperties when exactly three come back. Unlike GetItemLabels and
        /// GetVersions, a not-found code of 1 does not throw. It is only traced, and the data set
        /// is still returned, so callers must check for empty tables themselves.
        /// </summary>
        public DataSet GetAsset(string assetId)
        {
            TraceOut("GetAsset", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_GetAsset");
            aCommand.CommandType = CommandType.StoredProcedure;
            // Asset ids here are limited to 36 characters, while the working folder methods allow
            // 64 for their container asset id.
            aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            DataSet dataSet = GetDataSet(aCommand);
            // The tables are named only when the count is exactly 3. With any other count, their
            // default names are kept and callers looking up tables by name will not find them.
            if (dataSet.Tables.Count == 3)
            {
                dataSet.Tables[0].TableName = "Assets";
                dataSet.Tables[1].TableName = "VersionedAssetProperties";
                dataSet.Tables[2].TableName = "LinkAssetProperties";
            }
            // SqlClient fills output parameters only after the result sets have been read, so
            // @Result is read after GetDataSet returns. Reading it before would give no value.
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("GetAsset", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            // The first switch only traces the not-found case. The second decides the outcome, so
            // codes 0 and 1 both fall through to the return.
            switch (result)
            {
                case 1:
                    TraceOut("GetAsset", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    break;
            }
            switch (result)
            {
                case 0:
                case 1:
                    DataSetHelper.SetDataSetTimeZoneOffset(dataSet);
                    return dataSet;
            }
            TraceOut("GetAsset", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            // Any code other than 0 or 1, for example 2, ends here with a generic database-problem
            // exception carrying no inner exception.
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        /// <summary>
        /// Returns one page of activity log entries for an asset with no date filter, and advances
        /// lastId so the next call can continue from it. The asset type picks the stored procedure.
        /// File and binder share the versioned procedure, and folder and link each have their own.
        /// Any other type throws ArgumentException before anything is sent to the database.
        /// </summary>
        public DataTable GetAssetActivityLogHistory(Guid assetTypeId, string assetId, int recordCount, bool versionActivitiesOnly, ref long lastId)
        {
            SqlCommand aCommand;
            TraceOut("GetAssetActivityLogHistory", TraceConstants.VERBOSITY_INFO_LOW);
            // The same file-or-binder test is repeated further down to decide whether
            // @VersionActivitiesOnly is sent. A new versioned type must be added in both places.
            if ((assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE) || (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER))
            {
                aCommand = new SqlCommand("arch_GetVersionedAssetActivityLogHistory");
            }
            else if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFOLDER)
            {
                aCommand = new SqlCommand("arch_GetFolderActivityLogHistory");
            }
            else
            {
                if (assetTypeId != AssetConstants.ASSETTYPE_ARCHIVELINK)
                {
                    throw new ArgumentException("You must add support for new archive asset type or used an invalid asset type id.");
                }
                aCommand = new SqlCommand("arch_GetLinkActivityLogHistory");
            }
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            aCommand.Parameters.Add("@RecordCount", SqlDbType.Int).Value = recordCount;
            // The value is null rather than DBNull.Value, so SqlClient sends no value and the
            // procedure's own default for the date is used. This is what makes this overload
            // unfiltered by date.
            aCommand.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = null;
            aCommand.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = null;
            // Only the versioned procedure is given @VersionActivitiesOnly. For folders and links
            // the versionActivitiesOnly argument is ignored.
            if ((assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE) || (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER))
            {
                aCommand.Parameters.Add("@VersionActivitiesOnly", SqlDbType.Bit).Value = versionActivitiesOnly;
            }
            // The caller's lastId goes in as the starting point, and the procedure's second result
            // set supplies the value to use next time.
            aCommand.Parameters.Add("@LastId", SqlDbType.BigInt).Value = lastId;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            DataSet dataSet = GetDataSet(aCommand, 0);
            // lastId is changed only when exactly two tables return. If the second table's first
            // cell is DBNull, lastId is reset to 0. If only one table returns, lastId is left as
            // it came in. The code expects the second table to have at least one row.
            if (dataSet.Tables.Count == 2)
            {
                if (dataSet.Tables[1].Rows[0].ItemArray[0] != DBNull.Value)
                {
                    lastId = Convert.ToInt64(dataSet.Tables[1].Rows[0].ItemArray[0]);
                }
                else
                {
                    lastId = 0L;
                }
            }
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("GetAssetActivityLogHistory", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                // Unlike GetAsset, a missing asset throws AssetNotFoundInDatabaseException here.
                // In that case lastId may already have been updated above.
                case 1:
                    TraceOut("GetAssetActivityLogHistory", TorvaZa.FTAssetCentre.Res.DatabaseResources.AssetNotFoundInDb, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(TorvaZa.FTAssetCentre.Res.DatabaseResources.AssetNotFoundInDb);

                case 0:
                    // Only the first table, the log entries, is returned. The table that held the
                    // next lastId is dropped after its value has been copied out.
                    DataSetHelper.SetDataTableTimeZoneOffset(dataSet.Tables[0]);
                    return dataSet.Tables[0];
            }
            TraceOut("GetAssetActivityLogHistory", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        public DataTable GetAssetActivityLogHistory(Guid assetTypeId, string assetId, int recordCount, DateTime fromDate, DateTime toDate, bool versionActivitiesOnly, ref long lastId)
        {
            SqlCommand aCommand;
            TraceOut("GetAssetActivityLogHistory", TraceConstants.VERBOSITY_INFO_LOW);
            if ((assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE) || (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER))
            {
                aCommand = new SqlCommand("arch_GetVersionedAssetActivityLogHistory");
            }
            else if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFOLDER)
            {
                aCommand = new SqlCommand("arch_GetFolderActivityLogHistory");
            }
            else
            {
                if (assetTypeId != AssetConstants.ASSETTYPE_ARCHIVELINK)
                {
                    throw new ArgumentException("You must add support for new archive asset type or used an invalid asset type id.");
                }
                aCommand = new SqlCommand("arch_GetLinkActivityLogHistory");
            }
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            aCommand.Parameters.Add("@RecordCount", SqlDbType.Int).Value = recordCount;
            // DateTime values go out as SqlDbType.DateTime, whose range starts in the year 1753.
            // DateTime.MinValue or other earlier dates cannot be sent this way.
            aCommand.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = fromDate;
            aCommand.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = toDate;
            if ((assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE) || (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER))
            {
                aCommand.Parameters.Add("@VersionActivitiesOnly", SqlDbType.Bit).Value = versionActivitiesOnly;
            }
            aCommand.Parameters.Add("@LastId", SqlDbType.BigInt).Value = lastId;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            DataSet dataSet = GetDataSet(aCommand, 0);
            if (dataSet.Tables.Count == 2)
            {
                if (dataSet.Tables[1].Rows[0].ItemArray[0] != DBNull.Value)
                {
                    lastId = Convert.ToInt64(dataSet.Tables[1].Rows[0].ItemArray[0]);
                }
                else
                {
                    lastId = 0L;
                }
            }
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("GetAssetActivityLogHistory", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                case 1:
                    TraceOut("GetAssetActivityLogHistory", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(TorvaZa.FTAssetCentre.Res.DatabaseResources.AssetNotFoundInDb);

                case 0:
                    DataSetHelper.SetDataTableTimeZoneOffset(dataSet.Tables[0]);
                    return dataSet.Tables[0];
            }
            TraceOut("GetAssetActivityLogHistory", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        /// <summary>
        /// Returns the labels of one asset as a single table named ItemLabels. A not-found code of
        /// 1 throws rather than returning an empty set.
        /// </summary>
        public DataSet GetItemLabels(string assetId)
        {
            TraceOut("GetItemLabels", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_GetItemLabels");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            DataSet dataSet = GetDataSet(aCommand);
            // The name is set only when exactly one table comes back. Otherwise, the default table
            // names are kept.
            if (dataSet.Tables.Count == 1)
            {
                dataSet.Tables[0].TableName = "ItemLabels";
            }
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("GetItemLabels", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                case 1:
                    TraceOut("GetItemLabels", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(TorvaZa.FTAssetCentre.Res.DatabaseResources.AssetNotFoundInDb);

                case 0:
                    DataSetHelper.SetDataSetTimeZoneOffset(dataSet);
                    return dataSet;
            }
            TraceOut("GetItemLabels", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        /// <summary>
        /// Reads the poll rate as the scalar result of its procedure. Every failure, whether from
        /// the database or from the conversion, is traced and rethrown as a database-problem
        /// exception with the cause attached.
        /// </summary>
        public int GetMonitorPollRate()
        {
            TraceOut("GetMonitorPollRate", TraceConstants.VERBOSITY_INFO_LOW);
            try
            {
                // Convert.ToInt32 gives 0 for a null scalar but throws for DBNull or for text that
                // is not a number. Such an exception is caught and wrapped below.
                return Convert.ToInt32(ExecuteScalar(new SqlCommand("arch_GetMonitorPollRate")
                {
                    CommandType = CommandType.StoredProcedure
                }));
            }
            catch (Exception exception)
            {
                TraceOut("GetMonitorPollRate", exception.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(exception);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem, exception);
            }
        }

        public void GetWorkingFolderInfo(string containerAssetId, string user, string computerName, out string systemWorkingFolder, out string personalWorkingFolder)
        {
            TraceOut("GetWorkingFolderInfo", TraceConstants.VERBOSITY_INFO_LOW);
            try
            {
                SqlCommand aCommand = new SqlCommand("arch_GetWorkingFolderInfo");
                aCommand.CommandType = CommandType.StoredProcedure;
                // This sends the container id as @AssetId, while SetWorkingFolder and
                // DeleteWorkingFolder send it as @ContainerAssetId.
                aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 64).Value = containerAssetId;
                aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                aCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar, 128).Value = computerName;
                // The output parameters need a size. Each folder value can be up to 1024
                // characters, and SqlClient cuts longer values off at that size.
                SqlParameter systemWorkingFolderParameter = aCommand.Parameters.Add("@SystemWorkingFolder", SqlDbType.NVarChar, 1024);
                systemWorkingFolderParameter.Direction = ParameterDirection.Output;
                SqlParameter personalWorkingFolderParameter = aCommand.Parameters.Add("@PersonalWorkingFolder", SqlDbType.NVarChar, 1024);
                personalWorkingFolderParameter.Direction = ParameterDirection.Output;
                ExecuteNonQuery(aCommand);
                // A DBNull folder becomes string.Empty, so callers test for an empty string, never
                // null.
                if (aCommand.Parameters["@SystemWorkingFolder"].Value == DBNull.Value)
                {
                    systemWorkingFolder = string.Empty;
                }
                else
                {
                    systemWorkingFolder = Convert.ToString(aCommand.Parameters["@SystemWorkingFolder"].Value);
                }
                if (aCommand.Parameters["@PersonalWorkingFolder"].Value == DBNull.Value)
                {
                    personalWorkingFolder = string.Empty;
                }
                else
                {
                    personalWorkingFolder = Convert.ToString(aCommand.Parameters["@PersonalWorkingFolder"].Value);
                }
            }
            catch (Exception exception)
            {
                // Failures are traced under the name GetWorkingFolder, not the method's own name,
                // which matters when searching the trace output.
                TraceOut("GetWorkingFolder", exception.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(exception);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem, exception);
            }
        }

        public void GetFileAssociation(string extension, ref string user, out string applicationExe, out string applicationName, out bool autoCheckIn, out FileAssociationMonitorTypes monitorType, out string commandArgument)
        {
            TraceOut("GetFileAssociation", TraceConstants.VERBOSITY_INFO_LOW);
            try
            {
                SqlCommand aCommand = new SqlCommand("arch_GetFileAssociation");
                aCommand.CommandType = CommandType.StoredProcedure;
                // The extension is upper-cased and its leading dots are removed, so ".txt" and
                // "..TXT" are both looked up as "TXT". A null extension throws
                // NullReferenceException here, which the catch block wraps.
                aCommand.Parameters.Add("@Extension", SqlDbType.NVarChar, 260).Value = extension.ToUpper().TrimStart(new char[] { '.' });
                SqlParameter userParameter = aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260);
                userParameter.Value = user;
                // InputOutput lets the same parameter carry the caller's user in and the
                // procedure's chosen user back out. The ref argument is overwritten with that
                // value, and DBNull makes it empty.
                userParameter.Direction = ParameterDirection.InputOutput;
                SqlParameter applicationExeParameter = aCommand.Parameters.Add("@ApplicationExe", SqlDbType.NVarChar, 256);
                applicationExeParameter.Direction = ParameterDirection.Output;
                SqlParameter applicationNameParameter = aCommand.Parameters.Add("@ApplicationName", SqlDbType.NVarChar, 256);
                applicationNameParameter.Direction = ParameterDirection.Output;
                SqlParameter autoCheckInParameter = aCommand.Parameters.Add("@AutoCheckIn", SqlDbType.Bit);
                autoCheckInParameter.Direction = ParameterDirection.Output;
                SqlParameter monitorTypeParameter = aCommand.Parameters.Add("@MonitorType", SqlDbType.TinyInt);
                monitorTypeParameter.Direction = ParameterDirection.Output;
                SqlParameter commandArgumentParameter = aCommand.Parameters.Add("@CommandArgument", SqlDbType.NVarChar, 256);
                commandArgumentParameter.Direction = ParameterDirection.Output;
                ExecuteNonQuery(aCommand);
                if (aCommand.Parameters["@User"].Value == DBNull.Value)
                {
                    user = string.Empty;
                }
                else
                {
                    user = Convert.ToString(aCommand.Parameters["@User"].Value);
                }
                if (aCommand.Parameters["@ApplicationExe"].Value == DBNull.Value)
                {
                    applicationExe = string.Empty;
                }
                else
                {
                    applicationExe = Convert.ToString(aCommand.Parameters["@ApplicationExe"].Value);
                }
                if (aCommand.Parameters["@ApplicationName"].Value == DBNull.Value)
                {
                    applicationName = string.Empty;
                }
                else
                {
                    applicationName = Convert.ToString(aCommand.Parameters["@ApplicationName"].Value);
                }
                if (aCommand.Parameters["@AutoCheckIn"].Value == DBNull.Value)
                {
                    autoCheckIn = false;
                }
                else
                {
                    autoCheckIn = Convert.ToBoolean(aCommand.Parameters["@AutoCheckIn"].Value);
                }
                if (aCommand.Parameters["@MonitorType"].Value == DBNull.Value)
                {
                    monitorType = FileAssociationMonitorTypes.None;
                }
                else
                {
                    // The tinyint comes back boxed. Its text form, for example "2", is parsed by
                    // Enum.Parse as a numeric value, so 2 becomes the member whose value is 2,
                    // even if no such member is defined.
                    monitorType = (FileAssociationMonitorTypes) Enum.Parse(typeof(FileAssociationMonitorTypes), aCommand.Parameters["@MonitorType"].Value.ToString());
                }
                if (aCommand.Parameters["@CommandArgument"].Value == DBNull.Value)
                {
                    commandArgument = string.Empty;
                }
                else
                {
                    commandArgument = Convert.ToString(aCommand.Parameters["@CommandArgument"].Value);
                }
            }
            catch (Exception exception)
            {
                TraceOut("GetFileAssociation", exception.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(exception);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem, exception);
            }
        }

        /// <summary>
        /// Returns every file association for the user as a table. The numeric MonitorType column
        /// is swapped for a column of type FileAssociationMonitorTypes. Errors raised while loading
        /// or converting are wrapped as database problems, but the time zone step runs outside the
        /// try block.
        /// </summary>
        public DataTable GetFileAssociationList(string user)
        {
            TraceOut("GetFileAssociationList", TraceConstants.VERBOSITY_INFO_LOW);
            DataTable dataTable = null;
            try
            {
                SqlCommand aCommand = new SqlCommand("arch_GetFileAssociationList");
                aCommand.CommandType = CommandType.StoredProcedure;
                aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                dataTable = GetDataTable(aCommand);
                // The numeric column is renamed first so that a typed column can take the name
                // MonitorType. The new column is appended last, which moves MonitorType to the end
                // of the column order.
                dataTable.Columns["MonitorType"].ColumnName = "MonitorTypeNum";
                dataTable.Columns.Add("MonitorType", typeof(FileAssociationMonitorTypes));
                foreach (DataRow row in dataTable.Rows)
                {
                    // Each number is parsed through its text. A DBNull cell gives an empty string,
                    // which makes Enum.Parse throw, so one null monitor type fails the whole list.
                    row["MonitorType"] = (FileAssociationMonitorTypes) Enum.Parse(typeof(FileAssociationMonitorTypes), row["MonitorTypeNum"].ToString());
                }
                dataTable.Columns.Remove("MonitorTypeNum");
                // AcceptChanges marks the rows Unchanged again, so the values filled in by the
                // loop are not seen as pending edits by later change tracking.
                dataTable.AcceptChanges();
            }
            catch (Exception exception)
            {
                TraceOut("GetFileAssociationList", exception.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(exception);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem, exception);
            }
            DataSetHelper.SetDataTableTimeZoneOffset(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Stores the poll rate as its decimal text encoded in UTF-16 bytes, sent as an image
        /// parameter.
        /// </summary>
        public void SetMonitorPollRate(int pollRate)
        {
            TraceOut("SetMonitorPollRate", TraceConstants.VERBOSITY_INFO_LOW);
            // The default UnicodeEncoding is little-endian, and GetBytes adds no byte-order mark.
            // So 30 becomes "30" and then the four bytes 33 00 30 00.
            UnicodeEncoding encoding = new UnicodeEncoding();
            try
            {
                SqlCommand aCommand = new SqlCommand("arch_SetMonitorPollRate");
                aCommand.CommandType = CommandType.StoredProcedure;
                // GetMonitorPollRate reads the value back as a scalar converted with
                // Convert.ToInt32, so the procedures must agree on the stored form.
                aCommand.Parameters.Add("@PollRate", SqlDbType.Image).Value = encoding.GetBytes(pollRate.ToString());
                ExecuteNonQuery(aCommand);
            }
            catch (Exception exception)
            {
                TraceOut("SetMonitorPollRate", exception.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(exception);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem, exception);
            }
        }

        public void SetWorkingFolder(string containerAssetId, string user, string computerName, string workingFolder)
        {
            TraceOut("SetWorkingFolder", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_SetWorkingFolder");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@ContainerAssetId", SqlDbType.NVarChar, 64).Value = containerAssetId;
            aCommand.Parameters.Add("@WorkingFolder", SqlDbType.NVarChar, 1024).Value = workingFolder;
            aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            aCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar, 128).Value = computerName;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            ExecuteNonQuery(aCommand);
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("SetWorkingFolder", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            // Every non-zero code is handled the same way here, including 1, which other methods
            // treat as asset not found.
            if (result != 0)
            {
                TraceOut("SetWorkingFolder", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
            }
        }

        public void SetFileAssociation(string extension, string user, string applicationExe, string applicationName, bool autoCheckIn, FileAssociationMonitorTypes monitorType, string commandArgument)
        {
            TraceOut("SetFileAssociation", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_SetFileAssociation");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@Extension", SqlDbType.NVarChar, 40).Value = extension;
            aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            aCommand.Parameters.Add("@ApplicationExe", SqlDbType.NVarChar, 256).Value = applicationExe;
            aCommand.Parameters.Add("@ApplicationName", SqlDbType.NVarChar, 256).Value = applicationName;
            aCommand.Parameters.Add("@AutoCheckIn", SqlDbType.Bit).Value = autoCheckIn;
            // Converting monitorType to its name and parsing it back gives the same member, boxed
            // as the enum type. SqlClient then sends its numeric value as the tinyint.
            aCommand.Parameters.Add("@MonitorType", SqlDbType.TinyInt).Value = Enum.Parse(typeof(FileAssociationMonitorTypes), monitorType.ToString());
            aCommand.Parameters.Add("@CommandArgument", SqlDbType.NVarChar, 256).Value = commandArgument;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            ExecuteNonQuery(aCommand);
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("SetFileAssociation", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                case 0:
                    return;
            }
            TraceOut("SetFileAssociation", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        /// <summary>
        /// Removes the association for an extension and user, and hands back through the out
        /// parameters the values the procedure supplies. The extension is sent as given, as in
        /// SetFileAssociation.
        /// </summary>
        public void DeleteFileAssociation(string extension, string user, out string applicationExe, out string applicationName, out bool autoCheckIn, out FileAssociationMonitorTypes monitorType, out string commandArgument)
        {
            TraceOut("DeleteFileAssociation", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_DeleteFileAssociation");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@Extension", SqlDbType.NVarChar, 40).Value = extension;
            aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            SqlParameter applicationExeParameter = aCommand.Parameters.Add("@ApplicationExe", SqlDbType.NVarChar, 256);
            applicationExeParameter.Direction = ParameterDirection.Output;
            SqlParameter applicationNameParameter = aCommand.Parameters.Add("@ApplicationName", SqlDbType.NVarChar, 256);
            applicationNameParameter.Direction = ParameterDirection.Output;
            SqlParameter autoCheckInParameter = aCommand.Parameters.Add("@AutoCheckIn", SqlDbType.Bit);
            autoCheckInParameter.Direction = ParameterDirection.Output;
            SqlParameter monitorTypeParameter = aCommand.Parameters.Add("@MonitorType", SqlDbType.TinyInt);
            monitorTypeParameter.Direction = ParameterDirection.Output;
            SqlParameter commandArgumentParameter = aCommand.Parameters.Add("@CommandArgument", SqlDbType.NVarChar, 256);
            commandArgumentParameter.Direction = ParameterDirection.Output;
            ExecuteNonQuery(aCommand);
            // The result is read first but checked only after the outputs have been copied out. On
            // a non-zero code the method throws anyway, so the caller never sees those out values.
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("DeleteFileAssociation", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            if (aCommand.Parameters["@ApplicationExe"].Value == DBNull.Value)
            {
                applicationExe = string.Empty;
            }
            else
            {
                applicationExe = Convert.ToString(aCommand.Parameters["@ApplicationExe"].Value);
            }
            if (aCommand.Parameters["@ApplicationName"].Value == DBNull.Value)
            {
                applicationName = string.Empty;
            }
            else
            {
                applicationName = Convert.ToString(aCommand.Parameters["@ApplicationName"].Value);
            }
            if (aCommand.Parameters["@AutoCheckIn"].Value == DBNull.Value)
            {
                autoCheckIn = false;
            }
            else
            {
                autoCheckIn = Convert.ToBoolean(aCommand.Parameters["@AutoCheckIn"].Value);
            }
            if (aCommand.Parameters["@MonitorType"].Value == DBNull.Value)
            {
                monitorType = FileAssociationMonitorTypes.None;
            }
            else
            {
                monitorType = (FileAssociationMonitorTypes) Enum.Parse(typeof(FileAssociationMonitorTypes), aCommand.Parameters["@MonitorType"].Value.ToString());
            }
            if (aCommand.Parameters["@CommandArgument"].Value == DBNull.Value)
            {
                commandArgument = string.Empty;
            }
            else
            {
                commandArgument = Convert.ToString(aCommand.Parameters["@CommandArgument"].Value);
            }
            // Only code 0 returns normally. Any other code, including 1, becomes a
            // database-problem exception.
            switch (result)
            {
                case 0:
                    return;
            }
            TraceOut("DeleteFileAssociation", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        public DataTable GetVersions(string assetId)
        {
            TraceOut("GetVersions", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_GetVersions");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            // GetDataTable returns one table rather than a DataSet, so no table naming step is
            // needed, unlike GetAsset and GetItemLabels.
            DataTable dataTable = GetDataTable(aCommand);
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("GetVersions", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (result)
            {
                case 1:
                    TraceOut("GetVersions", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(TorvaZa.FTAssetCentre.Res.DatabaseResources.AssetNotFoundInDb);

                case 0:
                    DataSetHelper.SetDataTableTimeZoneOffset(dataTable);
                    return dataTable;
            }
            TraceOut("GetVersions", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
            throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
        }

        /// <summary>
        /// Deletes the working folder entry for a container asset, user and computer, and returns
        /// through workingFolder the folder text the procedure outputs. Any non-zero result throws
        /// after that value has been assigned.
        /// </summary>
        public void DeleteWorkingFolder(string containerAssetId, string user, string computerName, out string workingFolder)
        {
            TraceOut("DeleteWorkingFolder", TraceConstants.VERBOSITY_INFO_LOW);
            SqlCommand aCommand = new SqlCommand("arch_DeleteWorkingFolder");
            aCommand.CommandType = CommandType.StoredProcedure;
            aCommand.Parameters.Add("@ContainerAssetId", SqlDbType.NVarChar, 64).Value = containerAssetId;
            aCommand.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            aCommand.Parameters.Add("@ComputerName", SqlDbType.NVarChar, 128).Value = computerName;
            SqlParameter workingFolderParameter = aCommand.Parameters.Add("@WorkingFolder", SqlDbType.NVarChar, 1024);
            workingFolderParameter.Direction = ParameterDirection.Output;
            SqlParameter resultParameter = aCommand.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            ExecuteNonQuery(aCommand);
            int result = Convert.ToInt32(aCommand.Parameters["@Result"].Value);
            TraceOut("DeleteWorkingFolder", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            // Convert.ToString turns DBNull into an empty string, which gives the same outcome as
            // the explicit DBNull checks in the other methods.
            workingFolder = Convert.ToString(aCommand.Parameters["@WorkingFolder"].Value);
            if (result != 0)
            {
                TraceOut("DeleteWorkingFolder", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(TorvaZa.FTAssetCentre.Res.DatabaseResources.DatabaseProblem);
            }
        }
    }
}
