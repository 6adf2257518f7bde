using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Res = TorvaZa.FTAssetCentre.ArchiveCommon.Resources;
using TorvaZa.FactoryTalk.ExceptionManagement;
using TorvaZa.FactoryTalk.TraceDiagnostics;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FTAssetCentre.DataSourceConfiguration.Common;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    /// <summary>
    /// Sql Server Archive database.
    /// </summary>
    internal partial class ArchiveSqlServer : IArchiveDB
    {
        #region ArchiveDB Implementation

        /// <summary>
        /// Gets the content of a container.
        /// </summary>
        /// <param name="assetId">Id of the container asset.</param>
        /// <param name="versionId">Version Id of the container</param>
        /// <param name="includeExpandedInfo">wether to include load values (etc)</param>
        /// <returns>Table representing container content. ContentItemId is primary key.</returns>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public DataTable GetBinderContent(string assetId, Guid versionId, bool includeExpandedInfo)
        {
            TraceOut("GetBinderContent", TraceConstants.VERBOSITY_INFO_LOW);

            var cmd = new SqlCommand("arch_GetBinderContent");
            cmd.CommandType = CommandType.StoredProcedure;

            // The id may carry an archive prefix that is trimmed off first. What remains must
            // parse as a Guid, or a FormatException is thrown before the query runs.
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = new Guid(Utilities.TrimIfArchiveId(assetId));
            cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier).Value = versionId;
            cmd.Parameters.Add("@IncludeExpandedInfo", SqlDbType.Bit).Value = includeExpandedInfo;
            
            DataTable resultTable = GetDataTable(cmd);
            // Keying the result on ContentItemId lets callers use Rows.Find. Duplicate ids in the
            // result make this assignment throw.
            resultTable.PrimaryKey = new DataColumn[] { resultTable.Columns["ContentItemId"] };
            // Dates in the returned table are adjusted to the local time zone offset before the
            // table is handed out.
            DataSetHelper.SetDataTableTimeZoneOffset(resultTable);
            
            return resultTable;
        }

        /// <summary>
        /// Saves the array of property data objects.
        /// Note that time is server database time and is approximate to the moment the property info 
        /// was saved to the database, near beginning of function.
        /// </summary>
        /// <param name="dtPropertyData">Property data to save. <see cref="CreatePropertyDataTable()"/></param>
        /// <returns></returns>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public DateTime SaveAssetProperties(DataTable dtPropertyData)
        {
            TraceOut("SaveAssetProperties", TraceConstants.VERBOSITY_INFO_LOW);
            // The incoming table's dates are adjusted to the time zone offset before they are sent
            // to the database.
            DataSetHelper.SetDataTableTimeZoneOffset(dtPropertyData);

            DateTime lastSaveTime;
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("SaveAssetProperties", "Error opening connection : " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                // All rows are written in one transaction. If any row fails, none are kept, and
                // the caller sees a single AosDatabaseProblemException that wraps the cause.
                SqlTransaction trans = conn.BeginTransaction();
                try
                {
                    lastSaveTime = SaveAssetPropertiesCommand(conn, trans, dtPropertyData);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    TraceOut("SaveAssetProperties", "Exception caught - " + ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    // Roll back before wrapping, so the connection is not disposed with an open
                    // transaction. A failed rollback is only traced, so the original exception is wrapped.
                    RollbackAfterError(trans, "SaveAssetProperties");
                    ExceptionManager.SwallowException(ex);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.ErrorWritingAssetData, ex);
                }
            }
            // Reached only after a commit. Every failure above leaves by an exception.
            return lastSaveTime;
        }

        /// <summary>
        /// Saves the array of property data objects using database command. 
        /// Utilized by this database implementation and the arch_SaveFile database command. 
        /// </summary>
        /// <remarks>
        /// Note that time is server database time and is approximate to the moment the property info 
        /// was saved to the database, beginning of function.
        /// </remarks>
        /// <param name="conn">Open SQL Connection.</param>
        /// <param name="trans">Transaction to use for the command.</param>
        /// <param name="dtPropertyData">Data source. Property Data table definition <see cref="CreatePropertyDataTable()"/></param>
        public DateTime SaveAssetPropertiesCommand(SqlConnection conn, SqlTransaction trans, DataTable dtPropertyData)
        {
            // This is client UTC time, taken before any row is written.
            DateTime lastSaveTime = DateTime.UtcNow;

            // The table's shape picks the procedure. A VersionId column means every row is saved
            // against a version, so that column must hold a Guid string in every row or the parse
            // below throws.
            var containsVersionId = dtPropertyData.Columns.Contains("VersionId");
            var sqlCommand = containsVersionId ? "arch_SaveAssetVersionedProperty" : "arch_SaveAssetProperty";
            var cmd = new SqlCommand(sqlCommand, conn, trans);
            // The command gets the same timeout as the connection, so a large batch of rows shares
            // one bound per statement rather than the provider default.
            cmd.CommandTimeout = conn.ConnectionTimeout;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@PropertyId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@PropertyValue", SqlDbType.Image);

            // Every row gets this one timestamp unless the table has its own DateAddEdit column.
            // It is taken once, before the loop, so all rows in one call share it and it matches
            // the value returned to the caller.
            cmd.Parameters.Add("@AddEditDate", SqlDbType.DateTime).Value = lastSaveTime;

            if (containsVersionId)
                cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier);


            // Loop through all property data objects that need to be saved
            foreach (DataRow drProperty in dtPropertyData.Rows)
            {
                cmd.Parameters["@PropertyId"].Value = drProperty["PropertyId"];
                // Row asset ids may carry the archive prefix. They are trimmed and parsed to a
                // Guid per row, so one bad id aborts the whole batch.
                cmd.Parameters["@AssetId"].Value = new Guid(Utilities.TrimIfArchiveId(drProperty["AssetId"].ToString()));
                cmd.Parameters["@PropertyValue"].Value = drProperty["PropertyValue"];

                if (containsVersionId)
                    cmd.Parameters["@VersionId"].Value = new Guid(drProperty["VersionId"].ToString());

                // When the table has a DateAddEdit column, each row's value replaces the shared
                // timestamp. The returned value is still the one taken at the start, not any row's
                // own date.
                if (dtPropertyData.Columns.Contains("DateAddEdit"))
                    cmd.Parameters["@AddEditDate"].Value = drProperty["DateAddEdit"];

                // Parameter objects are reused across rows, so each row must set every parameter
                // above. Otherwise a value left over from the previous row is sent.
                cmd.ExecuteNonQuery();
            }
            return lastSaveTime;
        }

        /// <summary>
        /// Updates the name of an asset/container.
        /// </summary>
        /// <param name="assetId">Id of the asset to rename. Only files and containers.</param>
        /// <param name="assetParentPath">Description Path of the parent folder.</param>
        /// <param name="newAssetName">Name to change to.</param>
        /// <param name="user">User calling the rename method.</param>
        /// <param name="userComments">Comments made by the user in the rename dialog.</param>
        /// <param name="assetTypeId">Returned as genric Asset Types as listed in <see cref="AssetConstants"/></param>
        /// <param name="oldAssetName">Returned as old assetName</param>
        /// <param name="fileAlreadyCheckedOut">False if supported operation.</param>
        /// <param name="assetNameAlreadyExists">False if supported operation.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void Rename(
            string assetId,
            string assetParentPath,
            string newAssetName,
            string user,
            string userComments,
            out Guid assetTypeId,
            out string oldAssetName,
            out bool fileAlreadyCheckedOut,
            out bool assetNameAlreadyExists)
        {
            TraceOut("Rename", TraceConstants.VERBOSITY_INFO_LOW);

            // Names longer than 260 characters are rejected before any database work. A null name
            // passes this check.
            if (newAssetName != null && newAssetName.Length > 260)
            {
                TraceOut("Rename", "Name text size more than 260.", TraceConstants.VERBOSITY_WARNING_HIGH);
                throw new ArgumentOutOfRangeException(Res.DatabaseResources.Name, Res.DatabaseResources.NameTextTooLong);
            }

            // Cleared first, so only results 2 and 3 below set these flags.
            fileAlreadyCheckedOut = false;
            assetNameAlreadyExists = false;
            int iResult;

            // The full path is built from the parent path with a single slash. For example,
            // "Plant/Line1" and "Mixer" give "Plant/Line1/Mixer". The checksum below is computed
            // from this exact string, so both must be built the same way.
            string newAssetPath = assetParentPath + "/" + newAssetName;

            SqlCommand cmd = new SqlCommand("arch_RenameAsset");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@NewAssetPath", SqlDbType.NText).Value = newAssetPath;
            cmd.Parameters.Add("@NewAssetPathCheckSum", SqlDbType.BigInt).Value = GetAssetPathCRC(newAssetPath);
            cmd.Parameters.Add("@NewAssetName ", SqlDbType.NVarChar, 512).Value = newAssetName;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            SqlParameter pType = cmd.Parameters.Add("@Type", SqlDbType.TinyInt);
            pType.Direction = ParameterDirection.Output;

            SqlParameter pOldAssetName = cmd.Parameters.Add("@OldAssetName", SqlDbType.NVarChar, 512);
            pOldAssetName.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // @Result drives the outcome: 0 is success, 1 is asset not found, 2 is a name clash, 3
            // is checked out, and any other value is a database problem.
            iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("Rename", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                case 1:
                    TraceOut("Rename", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                case 2:
                    assetNameAlreadyExists = true;
                    TraceOut("Rename", "Asset with that name already exists.", TraceConstants.VERBOSITY_INFO_MEDIUM);
                    // A name clash is still a completed call. Jumping to case 0 reads the asset
                    // type and old name, which every path must assign before the method returns
                    // normally.
                    goto case 0;

                case 3:
                    fileAlreadyCheckedOut = true;
                    TraceOut("Rename", "File is checked out.", TraceConstants.VERBOSITY_INFO_MEDIUM);
                    // Same as the name clash: a checked-out file still reports its type and old
                    // name through case 0.
                    goto case 0;

                default:
                    TraceOut("Rename", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    // The procedure reports a generic archive type. Only File, Folder, Link and
                    // Binder map to asset type ids; any other value throws after the procedure has
                    // already run.
                    ArchiveAssetType assetType = (ArchiveAssetType)Convert.ToInt32(cmd.Parameters["@Type"].Value);

                    if (assetType == ArchiveAssetType.File)
                        assetTypeId = AssetConstants.ASSETTYPE_ARCHIVEFILE;
                    else if (assetType == ArchiveAssetType.Folder)
                        assetTypeId = AssetConstants.ASSETTYPE_ARCHIVEFOLDER;
                    else if (assetType == ArchiveAssetType.Link)
                        assetTypeId = AssetConstants.ASSETTYPE_ARCHIVELINK;
                    else if (assetType == ArchiveAssetType.Binder)
                        assetTypeId = AssetConstants.ASSETTYPE_ARCHIVEBINDER;
                    else
                        throw new ArgumentException("You must add support for new archive asset type.");

                    oldAssetName = Convert.ToString(cmd.Parameters["@OldAssetName"].Value);
                    break;
            }
        }

        /// <summary>
        /// Gets an asset's description from the database.
        /// </summary>
        /// <param name="assetId">Id of the asset get description from.</param>
        /// <returns>Description in pure unadulterated unicode.</returns>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public String GetAssetDescription(string assetId)
        {
            TraceOut("GetAssetDescription", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand cmd = new SqlCommand("arch_GetAssetDescription");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;

            SqlParameter pDesc = cmd.Parameters.Add("@Description", SqlDbType.NVarChar, 260);
            pDesc.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            int iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("GetAssetDescription", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            // Read before the switch, but the description is only returned when the result is 0.
            string desc = Convert.ToString(cmd.Parameters["@Description"].Value);

            switch (iResult)
            {
                case 1:
                    TraceOut("GetAssetDescription", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("GetAssetDescription", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    return desc;
            }
        }

        /// <summary>
        /// Sets an asset's description in the database.
        /// </summary>
        /// <param name="assetId">Id of the asset to update.</param>
        /// <param name="assetDesc">Asset description to set. In pure unadulterated unicode.</param>
        /// <param name="user">User making the edit.</param>
        /// <param name="oldDescription">Returns old description.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void SetAssetDescription(string assetId, string assetDesc, string user, out string oldDescription)
        {
            TraceOut("SetAssetDescription", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand cmd = new SqlCommand("arch_SetAssetDescription");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@AssetDesc", SqlDbType.NVarChar, 260).Value = assetDesc;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;

            SqlParameter pOldDescription = cmd.Parameters.Add("@OldDescription", SqlDbType.NVarChar, 260);
            pOldDescription.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            int iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("SetAssetDescription", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            // The old description is read whatever the result, but the caller only gets it when
            // the result is 0; every other result throws.
            oldDescription = Convert.ToString(cmd.Parameters["@OldDescription"].Value);

            switch (iResult)
            {
                case 1:
                    TraceOut("SetAssetDescription", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("SetAssetDescription", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    break;
            }
        }

        /// <summary>
        /// Moves an asset/container to a different folder or binder.
        /// </summary>
        /// <param name="sourceAssetPath">Original description path of asset/container (before move) 
        /// with asset name included.</param>
        /// <param name="destinationAssetPath">New description path of the asset/container (after move) 
        /// with asset name included.</param>
        /// <param name="assetId">Id of the asset or container being moved.</param>
        /// <param name="destinationParentId">Id of the destination folder or binder to move to.</param>
        /// <param name="user">User calling the move method.</param>
        /// <param name="userComments">Reason for the move.</param>
        /// <param name="assetNameAlreadyExists">False if supported situation.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void Move(
            string sourceAssetPath,
            string destinationAssetPath,
            string assetId,
            string destinationParentId,
            string user,
            string userComments,
            out bool assetNameAlreadyExists)
        {

            TraceOut("Move", TraceConstants.VERBOSITY_INFO_LOW);

            // Cleared first, so only result 2 sets it.
            assetNameAlreadyExists = false;
            int iResult;

            SqlCommand cmd = new SqlCommand("arch_MoveAsset");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@SourceAssetPath", SqlDbType.NText).Value = sourceAssetPath;
            cmd.Parameters.Add("@DestinationAssetPath", SqlDbType.NText).Value = destinationAssetPath;
            // Both checksums must come from the same path strings passed above, or the procedure's
            // lookup by path and checksum will not match.
            cmd.Parameters.Add("@SourceAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(sourceAssetPath);
            cmd.Parameters.Add("@DestinationAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationAssetPath);
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@DestinationParentId", SqlDbType.NVarChar, 64).Value = destinationParentId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("Move", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                case 1:
                    TraceOut("Move", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                // A name clash on move is reported through the out flag and does not throw.
                case 2:
                    assetNameAlreadyExists = true;
                    TraceOut("Move", "Asset with that name already exists.", TraceConstants.VERBOSITY_INFO_MEDIUM);
                    break;

                default:
                    TraceOut("Move", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    break;
            }
        }


        /// <summary>
        /// Creates a new version of the asset with the same data as the current version.
        /// </summary>
        /// <param name="assetPath">Description path of the asset with the asset name included.</param>
        /// <param name="assetId">Id of the asset to pin.</param>
        /// <param name="versionId">Version Id of the asset to pin.</param>
        /// <param name="user">User calling the pin operation.</param>
        /// <param name="userComments">User comments describing reason for pin.</param>
        /// <param name="versionNumber">Returns the new pin version number.</param>
        /// <param name="noAssetImageData">True if no asset image data.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void Pin(
            string assetPath,
            string assetId,
            string versionId,
            string user,
            string userComments,
            out string versionNumber,
            out bool noAssetImageData)
        {

            TraceOut("Pin", TraceConstants.VERBOSITY_INFO_LOW);

            // Cleared first, so only result 2 sets it.
            noAssetImageData = false;
            int iResult;

            SqlCommand cmd = new SqlCommand("arch_Pin");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            // The checksum is computed from the same path string sent as @AssetPath.
            cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            SqlParameter pVersionNumber = cmd.Parameters.Add("@VersionNumber", SqlDbType.Int);
            pVersionNumber.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("Pin", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                case 1:
                    TraceOut("Pin", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                case 2:
                    noAssetImageData = true;
                    TraceOut("Pin", "There is no asset data for this version.", TraceConstants.VERBOSITY_INFO_MEDIUM);
                    // No image data is still a successful pin. Jumping to case 0 reads the new
                    // version number so the out value is assigned.
                    goto case 0;

                // Result 3 means the given version is missing. It is raised as a database problem,
                // not as asset-not-found.
                case 3:
                    TraceOut("Pin", "Asset version not found in database.", TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.FileVersionNotFoundInDB);

                default:
                    TraceOut("Pin", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    // The version number is returned as a string; a null output gives an empty
                    // string.
                    versionNumber = Convert.ToString(cmd.Parameters["@VersionNumber"].Value);
                    break;
            }
        }



        /// <summary>
        /// Unpins the asset, creating a new version record.
        /// </summary>
        /// <param name="assetPath">Description path of the asset with the asset name included.</param>
        /// <param name="assetId">Id of the asset.</param>
        /// <param name="user">User calling the unpin operation.</param>
        /// <param name="userComments">Reasoning/logging the unpin.</param>
        /// <param name="versionNumber">New version number of the unpin action.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void UnPin(
            string assetPath,
            string assetId,
            string user,
            string userComments,
            out string versionNumber)
        {

            TraceOut("UnPin", TraceConstants.VERBOSITY_INFO_LOW);
            int iResult;

            SqlCommand cmd = new SqlCommand("arch_UnPin");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            // The checksum is computed from the same path string sent as @AssetPath.
            cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            SqlParameter pVersionNumber = cmd.Parameters.Add("@VersionNumber", SqlDbType.Int);
            pVersionNumber.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("UnPin", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                case 1:
                    TraceOut("UnPin", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("UnPin", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    versionNumber = Convert.ToString(cmd.Parameters["@VersionNumber"].Value);
                    break;
            }
        }


        /// <summary>
        /// Deletes the specified asset.
        /// </summary>
        /// <param name="assetTypeId">Asset type of the asset to delete.</param>
        /// <param name="parentAssetPath">Parent asset path of the asset to be deleted.</param>
        /// <param name="assetId">Id of the asset being deleted.</param>
        /// <param name="user">User calling the delete method.</param>
        /// <param name="userComments">Reasoning for the delete operation.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void DeleteAsset(
            Guid assetTypeId,
            string parentAssetPath,
            string assetId,
            string user,
            string userComments)
        {

            TraceOut("DeleteAsset", TraceConstants.VERBOSITY_INFO_LOW);
            string procName;

            // The asset type picks a separate procedure for each kind. Any other id throws before
            // a command is built.
            if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE)
                procName = "arch_DeleteFile";
            else if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFOLDER)
                procName = "arch_DeleteFolder";
            else if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVELINK)
                procName = "arch_DeleteLink";
            else if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER)
                procName = "arch_DeleteBinder";
            else
                throw new ArgumentException("You must add support for new archive asset type or used an invalid asset type id.");


            SqlCommand cmd = new SqlCommand(procName);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@ParentAssetPath", SqlDbType.NText).Value = parentAssetPath;
            // The checksum is computed on the parent path, because the delete procedures take the
            // parent rather than the asset's own path.
            cmd.Parameters.Add("@ParentAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(parentAssetPath);
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            // Files and binders use the overload with 0 as the second argument; other types use
            // the default. A new asset type must be placed in one group or the other here as well.
            if (assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEFILE ||
                assetTypeId == AssetConstants.ASSETTYPE_ARCHIVEBINDER)
            {
                ExecuteNonQuery(cmd, 0);
            }
            else
            {
                ExecuteNonQuery(cmd);
            }

            int iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("DeleteAsset", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                // A missing asset is not an error for delete. It is traced and the call returns,
                // so repeating a delete does not throw.
                case 1:
                    TraceOut("DeleteAsset", "Asset not found in database. " + assetId, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    break;

                default:
                    TraceOut("DeleteAsset", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    break;
            }
        }


        /// <summary>
        /// Gets asset or container version info based on Id and is in use/checked out state.
        /// </summary>
        /// <param name="assetId">Id of the asset or container to get info on.</param>
        /// <param name="currentVersionId">Out new current version Id</param>
        /// <param name="currentVersionNumber">Out new current version number</param>
        /// <param name="inUse">Is the asset locked?</param>
        /// <param name="inUseuser">If locked, by who?</param>
        /// <param name="inUseUncPath">If locked, the UNC path of the file being modified.</param>
        /// <param name="assetName">Name of the asset.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void GetAssetStateInUseInfo(
            string assetId,
            out string currentVersionId,
            out int currentVersionNumber,
            out bool inUse,
            out string inUseuser,
            out string inUseUncPath,
            out string assetName)
        {
            TraceOut("GetAssetStateInUseInfo", TraceConstants.VERBOSITY_INFO_LOW);
            
            // Preset so the value is defined even when the procedure returns no version number.
            currentVersionNumber = 0;

            SqlCommand cmd = new SqlCommand("arch_GetAssetStateInUseInfo");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;

            SqlParameter pCurrentVersionId = cmd.Parameters.Add("@CurrentVersionId", SqlDbType.NVarChar, 36);
            pCurrentVersionId.Direction = ParameterDirection.Output;

            SqlParameter pCurrentVersionNumber = cmd.Parameters.Add("@CurrentVersionNumber", SqlDbType.Int);
            pCurrentVersionNumber.Direction = ParameterDirection.Output;

            SqlParameter pInUse = cmd.Parameters.Add("@InUse", SqlDbType.Bit);
            pInUse.Direction = ParameterDirection.Output;

            SqlParameter pInUseuser = cmd.Parameters.Add("@InUseuser", SqlDbType.NVarChar, 260);
            pInUseuser.Direction = ParameterDirection.Output;

            SqlParameter pInUseUncPath = cmd.Parameters.Add("@InUseUncPath", SqlDbType.NVarChar, 1024);
            pInUseUncPath.Direction = ParameterDirection.Output;

            SqlParameter pAssetName = cmd.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512);
            pAssetName.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            int iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("GetAssetStateInUseInfo", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                case 1:
                    TraceOut("GetAssetStateInUseInfo", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("GetAssetStateInUseInfo", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                case 0:
                    // A null version id comes back as an empty string, because Convert.ToString
                    // turns DBNull into String.Empty.
                    currentVersionId = Convert.ToString(cmd.Parameters["@CurrentVersionId"].Value);

                    // A null version number leaves the value at 0, as set above, instead of
                    // failing the conversion.
                    if (cmd.Parameters["@CurrentVersionNumber"].Value != DBNull.Value)
                        currentVersionNumber = Convert.ToInt32(cmd.Parameters["@CurrentVersionNumber"].Value);

                    // InUse must be returned when the result is 0. A null here would make
                    // Convert.ToBoolean throw.
                    inUse = Convert.ToBoolean(cmd.Parameters["@InUse"].Value);
                    inUseuser = Convert.ToString(cmd.Parameters["@InUseuser"].Value);
                    inUseUncPath = Convert.ToString(cmd.Parameters["@InUseUncPath"].Value);
                    assetName = Convert.ToString(cmd.Parameters["@AssetName"].Value);
                    break;
            }
        }


        /// <summary>
        /// Records the check out of the specified version of the asset.
        /// </summary>
        /// <param name="assetPath">Description path of the asset with the asset name included.</param>
        /// <param name="assetId">Id of the asset.</param>
        /// <param name="versionId">Version id of the asset.</param>
        /// <param name="userComments">Reason comments for the check out</param>
        /// <param name="user">User doing the check out</param>
        /// <param name="fileUncPath">UNC path of the file being checked out.</param>
        /// <param name="wasAlreadyCheckedOut">Returns false if supported situation.</param>
        /// <param name="checkOutDate">Date of the check out.</param>
        /// <exception cref="AosDatabaseProblemException">If database error.</exception>
        /// <exception cref="AosDatabaseConnectionFailureException">If could not connect to database.</exception>
        public void ReadChunkCompleteCheckOut(
            string assetPath,
            string assetId,
            string versionId,
            string userComments,
            string user,
            string fileUncPath,
            out bool wasAlreadyCheckedOut,
            out DateTime checkOutDate)
        {
            TraceOut("ReadChunkCompleteCheckOut", TraceConstants.VERBOSITY_INFO_LOW);

            wasAlreadyCheckedOut = false;
            // When the asset was already checked out, no date is read and the caller receives
            // DateTime.MinValue.
            checkOutDate = DateTime.MinValue;

            int iResult;

            SqlCommand cmd = new SqlCommand("arch_ReadChunkCompleteCheckOut");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            // The checksum is computed from the same path string sent as @AssetPath.
            cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
            cmd.Parameters.Add("@FileUncPath", SqlDbType.NVarChar, 1024).Value = fileUncPath;

            SqlParameter pCheckOutDate = cmd.Parameters.Add("@CheckOutDate", SqlDbType.DateTime);
            pCheckOutDate.Direction = ParameterDirection.Output;

            SqlParameter pResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            pResult.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            iResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("ReadChunkCompleteCheckOut", "RESULT = " + iResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (iResult)
            {
                // Only a successful check-out reads the date set by the procedure.
                case 0:
                    checkOutDate = Convert.ToDateTime(cmd.Parameters["@CheckOutDate"].Value);
                    break;

                case 1:
                    TraceOut("ReadChunkCompleteCheckOut", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                // Result 3 means the asset is already checked out. It is reported through the out
                // flag, not as an exception.
                case 3:
                    wasAlreadyCheckedOut = true;
                    string msg = "Asset was already checked out.";
                    TraceOut("ReadChunkCompleteCheckOut", msg, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    break;

                default:
                    TraceOut("ReadAssetChunkCompleteCheckOut", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        #endregion
    }
}
