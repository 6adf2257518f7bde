/*
 * Wraps the archive database's version and label stored procedures. Each method builds a
 * stored-procedure SqlCommand with an output @Result code, runs it and traces the code, then turns
 * it into a normal return, out values or an exception. Result 0 means success throughout. Result 1
 * means the asset was not found, or a checksum mismatch for the Complete calls. Any code a method
 * does not handle becomes AosDatabaseProblemException. File writes come in Start and Complete
 * pairs for promote and add-new-version, and the two Complete calls undo the checkout through
 * WriteFileChunkCancelAndUndoCheckOut on failure and clean up orphaned images on success. AddLabel
 * and RemoveLabel open their own connection and run every row of a table in one transaction, so a
 * failing row rolls back the rows before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TorvaZa.FactoryTalk.ExceptionManagement;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Common;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    internal partial class ArchiveSqlServer
    {
        /// <summary>
        /// Restores binder properties when needed, then releases the checkout through
        /// arch_UndoCheckOut. The binder step is best effort: any exception in it is traced and
        /// dropped so the undo still runs, including a FormatException from an assetId that is not
        /// a GUID. Returns normally only for result 0; result 1 throws
        /// AssetNotFoundInDatabaseException and any other code throws AosDatabaseProblemException.
        /// </summary>
        public void UndoCheckOut(string assetPath, string assetId, string userComments, string user)
        {
            TraceOut("UndoCheckOut", TraceConstants.VERBOSITY_INFO_LOW);

            try
            {
                // Tables are looked up by name, and DataSet.Tables returns null for a name it does
                // not hold, which is why both tables are null-checked below.
                DataSet asset = GetAsset(assetId);
                DataTable assets = asset.Tables["Assets"];
                DataTable versionedProperties = asset.Tables["VersionedAssetProperties"];

                // Only a single binder asset with exactly one versioned-properties row qualifies.
                // A missing table, zero rows or several rows skip the step, so files and folders
                // go straight to the stored procedure.
                if (assets != null && assets.Rows.Count == 1
                    && new Guid(assets.Rows[0]["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEBINDER
                    && versionedProperties != null && versionedProperties.Rows.Count == 1)
                {
                    // LatestVersionId names the version whose stored values are compared with the
                    // asset's current ones and may be written back over them.
                    Guid latestVersionId = new Guid(versionedProperties.Rows[0]["LatestVersionId"].ToString());
                    // Either comparison returning true is enough. Because || short-circuits, the
                    // key file path comparison is not called when the filter comparison already
                    // returned true.
                    if (BinderFilterCompare(new Guid(assetId), latestVersionId) || BinderKeyFilePathCompare(new Guid(assetId), latestVersionId))
                    {
                        WriteVersionedPropertiesBackToAssetProperties(assetId, latestVersionId);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceOut("UndoCheckOut", "Exception caught - " + ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
            }

            // This runs after the try/catch, so the stored procedure is called even when the
            // binder step threw.
            SqlCommand command = new SqlCommand("arch_UndoCheckOut");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            // The checksum is computed from the same assetPath string sent as @AssetPath, so both
            // parameters describe one path.
            command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            // @Result is an output parameter and only holds the procedure's value after
            // ExecuteNonQuery has returned.
            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("UndoCheckOut", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (result)
            {
                case 0:
                    return;
                case 1:
                    TraceOut("UndoCheckOut", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                default:
                    TraceOut("UndoCheckOut", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Finishes a check-in by sending the uploaded file's length and SHA-1 checksum to
        /// arch_WriteFileChunkCompleteCheckIn, with keepCheckedOut passed as a bit. A non-zero
        /// result here only traces and throws, and result 1 is reported as a checksum mismatch. No
        /// cancel call is made, in contrast with the promote and add-new-version completions.
        /// </summary>
        public void WriteFileChunkCompleteCheckIn(string assetPath, string fileId, string versionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, bool keepCheckedOut, out int versionNumber)
        {
            TraceOut("WriteFileChunkCompleteCheckIn", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand command = new SqlCommand("arch_WriteFileChunkCompleteCheckIn");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
            command.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
            command.Parameters.Add("@FileLength", SqlDbType.BigInt).Value = fileLength;
            // A null checksum is sent as DBNull, so the procedure receives SQL NULL rather than
            // text.
            if (fileChecksumSHA1 == null)
            {
                command.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = DBNull.Value;
            }
            else
            {
                // A SHA-1 digest is 20 bytes, which as hex text is 40 characters and fits the
                // NVarChar(40) parameter exactly.
                command.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = SHA1Checksum.ByteArrayToHexString(fileChecksumSHA1);
            }
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
            command.Parameters.Add("@KeepCheckedOut", SqlDbType.Bit).Value = keepCheckedOut;
            SqlParameter versionNumberParameter = command.Parameters.Add("@VersionNumber", SqlDbType.Int);
            versionNumberParameter.Direction = ParameterDirection.Output;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("WriteFileChunkCompleteCheckIn", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            // versionNumber is read before the switch, so it is taken from @VersionNumber whatever
            // the result code is.
            versionNumber = Convert.ToInt32(command.Parameters["@VersionNumber"].Value);

            switch (result)
            {
                case 0:
                    // Only after success is the file id passed, as a one-element list, to
                    // CleanupOrphanedAssetImages; the failure branches throw before this.
                    CleanupOrphanedAssetImages(new List<string>(new string[] { fileId }));
                    return;
                case 1:
                    TraceOut("WriteFileChunkCompleteCheckIn", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);
                default:
                    TraceOut("WriteFileChunkCompleteCheckIn", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Starts promoting sourceVersionId of a file to destinationVersionId through
        /// arch_WriteFileChunkStartPromote and returns the source version's name, checksum, length,
        /// number and checkout date. Results 2 and 3 are not errors: they return normally with
        /// noFileImageData or fileAlreadyCheckedOut set. Callers therefore must test those flags
        /// before trusting the other out values.
        /// </summary>
        public void WriteFileChunkStartPromote(string fileId, string sourceVersionId, string destinationVersionId, string user, out string fileName, out byte[] sourceChecksumSHA1, out long sourceFileLength, out string sourceVersionNumber, out bool fileAlreadyCheckedOut, out bool noFileImageData, out DateTime checkOutDate)
        {
            TraceOut("WriteFileChunkStartPromote", TraceConstants.VERBOSITY_INFO_LOW);

            // Every out value gets a default first, so results 2 and 3 return with an empty name,
            // a null checksum, zero length, an empty version number and DateTime.MinValue.
            fileAlreadyCheckedOut = false;
            noFileImageData = false;
            checkOutDate = DateTime.MinValue;
            fileName = string.Empty;
            sourceChecksumSHA1 = null;
            sourceFileLength = 0L;
            sourceVersionNumber = string.Empty;
            string message;

            SqlCommand command = new SqlCommand("arch_WriteFileChunkStartPromote");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
            command.Parameters.Add("@SourceVersionId", SqlDbType.NVarChar, 36).Value = sourceVersionId;
            command.Parameters.Add("@DestinationVersionId", SqlDbType.NVarChar, 36).Value = destinationVersionId;
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            SqlParameter assetNameParameter = command.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512);
            assetNameParameter.Direction = ParameterDirection.Output;
            SqlParameter checksumParameter = command.Parameters.Add("@SourceChecksumSHA1", SqlDbType.NVarChar, 40);
            checksumParameter.Direction = ParameterDirection.Output;
            SqlParameter fileLengthParameter = command.Parameters.Add("@SourceFileLength", SqlDbType.BigInt);
            fileLengthParameter.Direction = ParameterDirection.Output;
            SqlParameter versionNumberParameter = command.Parameters.Add("@SourceVersionNumber", SqlDbType.Int);
            versionNumberParameter.Direction = ParameterDirection.Output;
            SqlParameter checkOutDateParameter = command.Parameters.Add("@CheckOutDate", SqlDbType.DateTime);
            checkOutDateParameter.Direction = ParameterDirection.Output;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("WriteFileChunkStartPromote", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (result)
            {
                case 0:
                    fileName = command.Parameters["@AssetName"].Value.ToString();
                    // A NULL checksum from the procedure leaves sourceChecksumSHA1 null; otherwise
                    // the hex text is turned back into bytes.
                    if (checksumParameter.Value != DBNull.Value)
                    {
                        sourceChecksumSHA1 = SHA1Checksum.HexStringToByteArray(checksumParameter.Value.ToString());
                    }
                    sourceFileLength = Convert.ToInt64(command.Parameters["@SourceFileLength"].Value);
                    // The integer @SourceVersionNumber is handed back as a string through
                    // Convert.ToString.
                    sourceVersionNumber = Convert.ToString(command.Parameters["@SourceVersionNumber"].Value);
                    checkOutDate = Convert.ToDateTime(command.Parameters["@CheckOutDate"].Value);
                    return;
                case 1:
                    TraceOut("WriteFileChunkStartPromote", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                case 2:
                    noFileImageData = true;
                    message = "There is no file data for this version.";
                    TraceOut("WriteFileChunkStartPromote", message, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    return;
                case 3:
                    fileAlreadyCheckedOut = true;
                    message = "File is checked out.";
                    TraceOut("WriteFileChunkStartPromote", message, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    return;
                default:
                    TraceOut("WriteFileChunkStartPromote", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Finishes a promote by sending the new file's length and checksum to
        /// arch_WriteFileChunkCompletePromote and returns the destination version number as a
        /// string. On failure the destination version's checkout is cancelled before the exception
        /// is thrown.
        /// </summary>
        public void WriteFileChunkCompletePromote(string assetPath, string fileId, string sourceVersionId, string destinationVersionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out string destinationVersionNumber)
        {
            TraceOut("WriteFileChunkCompletePromote", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand command = new SqlCommand("arch_WriteFileChunkCompletePromote");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
            command.Parameters.Add("@SourceVersionId", SqlDbType.NVarChar, 36).Value = sourceVersionId;
            command.Parameters.Add("@DestinationVersionId", SqlDbType.NVarChar, 36).Value = destinationVersionId;
            command.Parameters.Add("@FileLength", SqlDbType.BigInt).Value = fileLength;
            command.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = SHA1Checksum.ByteArrayToHexString(fileChecksumSHA1);
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
            SqlParameter versionNumberParameter = command.Parameters.Add("@DestinationVersionNumber", SqlDbType.Int);
            versionNumberParameter.Direction = ParameterDirection.Output;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("WriteFileChunkCompletePromote", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            // WriteFileChunkCancelAndUndoCheckOut runs before the switch throws, so it covers
            // every non-zero result, including codes that end in the default branch.
            if (result != 0)
            {
                WriteFileChunkCancelAndUndoCheckOut(fileId, destinationVersionId);
            }

            switch (result)
            {
                case 0:
                    // destinationVersionNumber is assigned only here. Every other branch throws,
                    // which meets the compiler's rule that an out parameter be set on every normal
                    // return.
                    destinationVersionNumber = Convert.ToString(command.Parameters["@DestinationVersionNumber"].Value);
                    break;
                case 1:
                    TraceOut("WriteFileChunkCompletePromote", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);
                default:
                    TraceOut("WriteFileChunkCompletePromote", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }

            // Reached only after result 0, because every other branch of the switch throws.
            CleanupOrphanedAssetImages(new List<string>(new string[] { fileId }));
        }

        /// <summary>
        /// Starts adding a new version of a file through arch_WriteFileChunkStartAddNewVersion,
        /// also sending fileUncPath. Result 3 returns normally with fileAlreadyCheckedOut set and
        /// checkOutDate left at DateTime.MinValue. There is no case for 1 here, so any code other
        /// than 0 or 3 throws AosDatabaseProblemException.
        /// </summary>
        public void WriteFileChunkStartAddNewVersion(string fileId, string versionId, string user, string fileUncPath, out bool fileAlreadyCheckedOut, out DateTime checkOutDate)
        {
            TraceOut("WriteFileChunkStartAddNewVersion", TraceConstants.VERBOSITY_INFO_LOW);

            fileAlreadyCheckedOut = false;
            checkOutDate = DateTime.MinValue;
            string message;

            SqlCommand command = new SqlCommand("arch_WriteFileChunkStartAddNewVersion");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
            command.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            command.Parameters.Add("@FileUncPath", SqlDbType.NVarChar, 1024).Value = fileUncPath;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;
            // Output values are read back by parameter name after execution, and SqlClient binds
            // stored-procedure parameters by name, so their order in the collection does not
            // matter.
            SqlParameter checkOutDateParameter = command.Parameters.Add("@CheckOutDate", SqlDbType.DateTime);
            checkOutDateParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("WriteFileChunkStartAddNewVersion", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (result)
            {
                case 0:
                    checkOutDate = Convert.ToDateTime(command.Parameters["@CheckOutDate"].Value);
                    return;
                case 3:
                    fileAlreadyCheckedOut = true;
                    message = "File is checked out.";
                    TraceOut("WriteFileChunkStartAddNewVersion", message, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    return;
                default:
                    TraceOut("WriteFileChunkStartAddNewVersion", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Finishes adding a version by sending the length and checksum to
        /// arch_WriteFileChunkCompleteAddNewVersion and returns the new version number. It follows
        /// the same failure path as WriteFileChunkCompletePromote: a non-zero result cancels the
        /// checkout for fileId and versionId and then throws.
        /// </summary>
        public void WriteFileChunkCompleteAddNewVersion(string assetPath, string fileId, string versionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out int versionNumber)
        {
            TraceOut("WriteFileChunkCompleteAddNewVersion", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand command = new SqlCommand("arch_WriteFileChunkCompleteAddNewVersion");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
            command.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
            command.Parameters.Add("@FileLength", SqlDbType.BigInt).Value = fileLength;
            command.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = SHA1Checksum.ByteArrayToHexString(fileChecksumSHA1);
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
            SqlParameter versionNumberParameter = command.Parameters.Add("@VersionNumber", SqlDbType.Int);
            versionNumberParameter.Direction = ParameterDirection.Output;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("WriteFileChunkCompleteAddNewVersion", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            if (result != 0)
            {
                WriteFileChunkCancelAndUndoCheckOut(fileId, versionId);
            }

            switch (result)
            {
                case 0:
                    // Only success sets versionNumber. For example, if the procedure reports 4,
                    // the cancel runs, this branch is skipped and the default branch throws.
                    versionNumber = Convert.ToInt32(command.Parameters["@VersionNumber"].Value);
                    break;
                case 1:
                    TraceOut("WriteFileChunkCompleteAddNewVersion", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);
                default:
                    TraceOut("WriteFileChunkCompleteAddNewVersion", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }

            // The orphaned-image cleanup is reached only after result 0.
            CleanupOrphanedAssetImages(new List<string>(new string[] { fileId }));
        }

        /// <summary>
        /// Sends flag for the asset to arch_StoreLatestVersionOnly as a SQL bit, together with the
        /// path, its checksum and the user. Result 0 returns, 1 throws
        /// AssetNotFoundInDatabaseException and any other code throws AosDatabaseProblemException.
        /// </summary>
        public void StoreLatestVersionOnly(string assetId, string assetPath, bool flag, string user)
        {
            TraceOut("StoreLatestVersionOnly", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand command = new SqlCommand("arch_StoreLatestVersionOnly");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
            command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
            command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            command.Parameters.Add("@Flag", SqlDbType.Bit).Value = flag;
            command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
            resultParameter.Direction = ParameterDirection.Output;

            ExecuteNonQuery(command);

            int result = Convert.ToInt32(command.Parameters["@Result"].Value);
            TraceOut("StoreLatestVersionOnly", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (result)
            {
                case 0:
                    return;
                case 1:
                    TraceOut("StoreLatestVersionOnly", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                default:
                    TraceOut("StoreLatestVersionOnly", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        public bool AddLabel(DataTable assetInfo, string label, string user, string userComments, bool replaceSameLabel)
        {
            TraceOut("AddLabel", TraceConstants.VERBOSITY_INFO_LOW);
            // The time zone adjustment is applied to assetInfo before the loop reads each row's
            // AssetId, AssetPath and AssetTypeId columns.
            DataSetHelper.AdjustDataTableTimeZone(assetInfo);

            bool sameLabelExists = false;
            int result;
            string message;

            // A dedicated connection is opened so that every row's command can share the one
            // transaction begun below. The using block disposes the connection on every exit,
            // including throws.
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("AddLabel", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    // Open failures become AosDatabaseConnectionFailureException and never reach
                    // the catch below, since no transaction exists yet.
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    SqlCommand command = new SqlCommand("arch_AddLabel");
                    command.CommandType = CommandType.StoredProcedure;
                    command.Connection = connection;
                    // The command timeout, in seconds, is set to the connection's
                    // ConnectionTimeout value instead of the SqlCommand default.
                    command.CommandTimeout = connection.ConnectionTimeout;
                    command.Transaction = transaction;
                    // The per-row parameters are declared once without values and refilled for
                    // each row. The label, user, comments and replace flag are the same for all
                    // rows and are set here.
                    command.Parameters.Add("@AssetPath", SqlDbType.NText);
                    command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt);
                    command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36);
                    command.Parameters.Add("@AssetType", SqlDbType.TinyInt);
                    command.Parameters.Add("@Label", SqlDbType.NVarChar, 40).Value = label;
                    command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                    command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
                    command.Parameters.Add("@ReplaceSameLabel", SqlDbType.Bit).Value = replaceSameLabel;
                    SqlParameter sameLabelParameter = command.Parameters.Add("@SameLabelExists", SqlDbType.Bit);
                    sameLabelParameter.Direction = ParameterDirection.Output;
                    SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
                    resultParameter.Direction = ParameterDirection.Output;

                    foreach (DataRow row in assetInfo.Rows)
                    {
                        command.Parameters["@AssetId"].Value = Utilities.TrimIfArchiveId(row["AssetId"].ToString());
                        command.Parameters["@AssetPath"].Value = row["AssetPath"].ToString();
                        command.Parameters["@AssetPathChecksum"].Value = GetAssetPathCRC(row["AssetPath"].ToString());

                        // Only archive file, folder and binder types map to an ArchiveAssetType.
                        // Any other AssetTypeId throws a plain Exception, and a value that is not
                        // a GUID throws FormatException; both are rolled back and rethrown by the
                        // catch below.
                        if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEFILE)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.File;
                        }
                        else if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEFOLDER)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.Folder;
                        }
                        else if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEBINDER)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.Binder;
                        }
                        else
                        {
                            message = "Asset type does not work for labeling...";
                            TraceOut("AddLabel", message, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new Exception(message);
                        }

                        command.ExecuteNonQuery();

                        result = Convert.ToInt32(command.Parameters["@Result"].Value);
                        TraceOut("AddLabel", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                        // The rollback happens before the switch throws. After Rollback the
                        // transaction's Connection property is null, and the catch tests that to
                        // avoid rolling back a second time.
                        if (result != 0)
                        {
                            transaction.Rollback();
                        }

                        switch (result)
                        {
                            case 0:
                                break;
                            // Like every exception in this try, this one is caught below and
                            // rethrown as AosDatabaseProblemException with the original as its
                            // inner exception. Callers therefore never receive
                            // AssetNotFoundInDatabaseException from this method.
                            case 1:
                                TraceOut("AddLabel", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                                throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                            default:
                                TraceOut("AddLabel", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                        }

                        // An existing label stops the loop only when replacing is not allowed;
                        // with replaceSameLabel true the output flag is ignored.
                        if (Convert.ToBoolean(command.Parameters["@SameLabelExists"].Value) && !replaceSameLabel)
                        {
                            sameLabelExists = true;
                            break;
                        }
                    }

                    // A found duplicate rolls back every label added so far in the loop; otherwise
                    // all rows are committed together. An empty assetInfo commits an empty
                    // transaction and returns false.
                    if (!replaceSameLabel && sameLabelExists)
                    {
                        transaction.Rollback();
                    }
                    else
                    {
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Connection is null once the result check above has rolled back, so this
                    // skips a second rollback on that path and rolls back only for exceptions
                    // thrown before any rollback.
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                    TraceOut("AddLabel", ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    // CheckConnectionState receives the connection and the exception before
                    // wrapping. The exception is then handed to ExceptionManager.SwallowException
                    // and becomes the inner exception of the new AosDatabaseProblemException.
                    CheckConnectionState(connection, ex);
                    ExceptionManager.SwallowException(ex);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, ex);
                }
            }

            // Reached only after a commit or a duplicate-label rollback; every failure path throws
            // instead.
            return sameLabelExists;
        }

        /// <summary>
        /// Removes label from every asset row in assetInfo in one transaction through
        /// arch_RemoveLabel and returns true when the procedure reported a removal for at least one
        /// row. Unlike AddLabel there is no early stop, and every row is sent. For example, with
        /// two rows where only the first carried the label, the method commits and returns true. If
        /// the second row returned result 1 instead, both rows are rolled back and
        /// AosDatabaseProblemException is thrown.
        /// </summary>
        public bool RemoveLabel(DataTable assetInfo, string label, string user, string userComments)
        {
            TraceOut("RemoveLabel", TraceConstants.VERBOSITY_INFO_LOW);
            DataSetHelper.AdjustDataTableTimeZone(assetInfo);

            bool labelRemoved = false;
            int result;
            string message;

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("RemoveLabel", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    SqlCommand command = new SqlCommand("arch_RemoveLabel");
                    command.CommandType = CommandType.StoredProcedure;
                    command.Connection = connection;
                    command.CommandTimeout = connection.ConnectionTimeout;
                    command.Transaction = transaction;
                    command.Parameters.Add("@AssetPath", SqlDbType.NText);
                    command.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt);
                    command.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36);
                    command.Parameters.Add("@AssetType", SqlDbType.TinyInt);
                    command.Parameters.Add("@Label", SqlDbType.NVarChar, 40).Value = label;
                    command.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                    command.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
                    SqlParameter labelRemovedParameter = command.Parameters.Add("@LabelRemoved", SqlDbType.Bit);
                    labelRemovedParameter.Direction = ParameterDirection.Output;
                    SqlParameter resultParameter = command.Parameters.Add("@Result", SqlDbType.Int);
                    resultParameter.Direction = ParameterDirection.Output;

                    foreach (DataRow row in assetInfo.Rows)
                    {
                        // Each row's values overwrite the previous row's in the same parameter
                        // objects, so one command is executed once per row.
                        command.Parameters["@AssetId"].Value = Utilities.TrimIfArchiveId(row["AssetId"].ToString());
                        command.Parameters["@AssetPath"].Value = row["AssetPath"].ToString();
                        command.Parameters["@AssetPathChecksum"].Value = GetAssetPathCRC(row["AssetPath"].ToString());

                        if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEFILE)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.File;
                        }
                        else if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEFOLDER)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.Folder;
                        }
                        else if (new Guid(row["AssetTypeId"].ToString()) == AssetConstants.ASSETTYPE_ARCHIVEBINDER)
                        {
                            command.Parameters["@AssetType"].Value = ArchiveAssetType.Binder;
                        }
                        else
                        {
                            message = "Asset type does not work for labeling...";
                            TraceOut("RemoveLabel", message, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new Exception(message);
                        }

                        command.ExecuteNonQuery();

                        result = Convert.ToInt32(command.Parameters["@Result"].Value);
                        TraceOut("RemoveLabel", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                        // Rolling back here sets the transaction's Connection to null, so the
                        // catch below skips its own rollback.
                        if (result != 0)
                        {
                            transaction.Rollback();
                        }

                        switch (result)
                        {
                            case 0:
                                // The returned value is true when any row had its label removed.
                                labelRemoved |= Convert.ToBoolean(command.Parameters["@LabelRemoved"].Value);
                                break;
                            case 1:
                                TraceOut("RemoveLabel", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                                throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                            default:
                                TraceOut("RemoveLabel", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                        }
                    }

                    // Reached only when every row returned 0, so all removals are committed
                    // together.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                    TraceOut("RemoveLabel", ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    CheckConnectionState(connection, ex);
                    ExceptionManager.SwallowException(ex);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, ex);
                }
            }

            // False when assetInfo has no rows or when no row reported @LabelRemoved as true.
            return labelRemoved;
        }
    }
}
