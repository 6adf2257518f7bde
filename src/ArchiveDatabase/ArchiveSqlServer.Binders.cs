/*
 * Writes the final stages of chunked binder and file-group uploads into the archive SQL Server
 * database through stored procedures. Binder completion sends every file and folder row of the
 * binder DataSet through one shared helper inside a transaction, then calls a final procedure and
 * maps its result code to a commit, an out flag or an AosDatabaseProblemException. The
 * new-version, check-in and promote path decides whether the binder content changed in up to three
 * stages. It then writes relationships and copies properties to the destination version before the
 * final call. File-group methods start a chunked write with a check-out, write each file's bytes
 * taken from a zip buffer, or cancel the chunks per file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using TorvaZa.FTAssetCentre.AosCommon;
using System.IO;
using System.Security.Cryptography;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FactoryTalk.ExceptionManagement;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    internal partial class ArchiveSqlServer : IArchiveDB
    {
        #region Helper functions

        /// <summary>
        /// Sends each row of the "Files" table, then each row of the "Folders" table, through one
        /// reused command on the caller's connection and transaction. It returns true if any call
        /// reported a content change. Per-row parameters are declared once without values and
        /// reassigned on every iteration. A null dsBinderInfo makes no database call and returns
        /// false. Errors are thrown without rolling back, so the caller's catch must undo the
        /// transaction.
        /// </summary>
        private bool WriteBinderChunkContentComplete(SqlConnection conn, SqlTransaction trans,
            Guid binderAssetId, Guid binderVersionId, DateTime dateTimeStamp,
            DataSet dsBinderInfo, WriteBinderDataType writeDataType,
            int contentItemVersionNumber)
        {
            // Only ever set to true, so one changed row is enough to make the whole call report a
            // change.
            bool contentChange = false;
            int _intResult;

            SqlCommand cmd = new SqlCommand("arch_WriteBinderChunkContentComplete", conn, trans);
            cmd.CommandType = CommandType.StoredProcedure;
            // Every command on an opened connection here uses the connection's timeout value as
            // its command timeout.
            cmd.CommandTimeout = conn.ConnectionTimeout;

            cmd.Parameters.Add("@BinderAssetId", SqlDbType.UniqueIdentifier).Value = binderAssetId;
            cmd.Parameters.Add("@BinderVersionId", SqlDbType.UniqueIdentifier).Value = binderVersionId;
            cmd.Parameters.Add("@DateTimeStamp", SqlDbType.DateTime).Value = dateTimeStamp;

            cmd.Parameters.Add("@ContentItemId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@ContentItemVersionId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@ContentParentId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@ContentItemType", SqlDbType.TinyInt);
            cmd.Parameters.Add("@ContentItemName", SqlDbType.NVarChar, 512);
            // One version number applies to every row of a call: the add path passes 1 and the
            // version path passes 0.
            cmd.Parameters.Add("@ContentItemVersionNumber", SqlDbType.Int).Value = contentItemVersionNumber;

            cmd.Parameters.Add("@FileChecksumSHA1", SqlDbType.NVarChar, 40);
            cmd.Parameters.Add("@FileLength", SqlDbType.BigInt);

            // The add path passes ContentAndRelationship once. The version path passes Content
            // first and Relationship in a second call, made only when a change was found.
            cmd.Parameters.Add("@WriteDataType", SqlDbType.TinyInt).Value = writeDataType;

            // Both output parameters are overwritten by each execution and read straight after it,
            // before the next row reuses the command.
            SqlParameter parContentChange = cmd.Parameters.Add("@ContentChange", SqlDbType.Bit);
            parContentChange.Direction = ParameterDirection.Output;

            SqlParameter parResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            parResult.Direction = ParameterDirection.Output;

            if (dsBinderInfo != null)
            {
                // When dsBinderInfo is not null it must contain both "Files" and "Folders" tables,
                // since a missing name yields a null table and the loop would then throw.
                foreach (DataRow row in dsBinderInfo.Tables["Files"].Rows)
                {
                    cmd.Parameters["@ContentItemId"].Value = row["FileId"];
                    cmd.Parameters["@ContentItemVersionId"].Value = row["VersionId"];
                    cmd.Parameters["@ContentParentId"].Value = row["ParentId"];
                    cmd.Parameters["@ContentItemType"].Value = ArchiveAssetType.File;
                    cmd.Parameters["@ContentItemName"].Value = row["FileName"];

                    // The checksum column may hold text or raw bytes. Text is passed through as it
                    // is, and a byte array is turned into hex text; a 20-byte SHA-1 digest gives
                    // 40 characters, matching the parameter size. A DBNull value is neither type
                    // and fails the byte[] cast.
                    if (typeof(string) == row["FileChecksumSHA1"].GetType())
                    {
                        cmd.Parameters["@FileChecksumSHA1"].Value = row["FileChecksumSHA1"].ToString();
                    }
                    else
                    {
                        cmd.Parameters["@FileChecksumSHA1"].Value = SHA1Checksum.ByteArrayToHexString((byte[])row["FileChecksumSHA1"]);
                    }

                    cmd.Parameters["@FileLength"].Value = row["FileLength"];
                    cmd.ExecuteNonQuery();

                    _intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    // Result 0 is success, 1 is a checksum mismatch (files only), and every other
                    // value is treated as a general database problem.
                    switch (_intResult)
                    {
                        case 0:
                            if (Convert.ToBoolean(cmd.Parameters["@ContentChange"].Value))
                            {
                                contentChange = true;
                            }
                            break;
                        case 1:
                            TraceOut("WriteBinderChunkComplete", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);
                        default:
                            TraceOut("WriteBinderChunkComplete", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                }
                // Folder rows reuse the same command with their own id, name and the Folder asset
                // type.
                foreach (DataRow row in dsBinderInfo.Tables["Folders"].Rows)
                {
                    cmd.Parameters["@ContentItemId"].Value = row["FolderId"];
                    cmd.Parameters["@ContentItemVersionId"].Value = row["VersionId"];
                    cmd.Parameters["@ContentParentId"].Value = row["ParentId"];
                    cmd.Parameters["@ContentItemType"].Value = ArchiveAssetType.Folder;
                    cmd.Parameters["@ContentItemName"].Value = row["FolderName"];
                    cmd.ExecuteNonQuery();

                    _intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    // Folders carry no checksum case, so any nonzero result is a database problem.
                    switch (_intResult)
                    {
                        case 0:
                            if (Convert.ToBoolean(cmd.Parameters["@ContentChange"].Value))
                            {
                                contentChange = true;
                            }
                            break;
                        default:
                            TraceOut("WriteBinderChunkComplete", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                }
            }
            return contentChange;
        }

        #endregion Helper functions

        #region Archive DB Methods (Direct Archive)
        /// <summary>
        /// Adds a new binder asset at parentAssetPath + "/" + binderAssetName; for example
        /// "/Site/Area" and "Docs" give "/Site/Area/Docs". Content rows are written with version
        /// number 1, then arch_WriteBinderChunkCompleteAdd runs in the same transaction. Result 0
        /// commits. Result 2 rolls back and reports the name clash through assetNameAlreadyExists
        /// without throwing. Anything else throws.
        /// </summary>
        public void WriteBinderChunkCompleteAdd(string parentAssetPath, Guid binderId, Guid versionId, string parentId, string binderAssetName, string assetDesc, DataSet dsBinderInfo, string user, string userComments, out bool assetNameAlreadyExists)
        {
            TraceOut("WriteBinderChunkCompleteAdd", TraceConstants.VERBOSITY_INFO_LOW);

            string assetPath = parentAssetPath + "/" + binderAssetName;
            assetNameAlreadyExists = false;
            // Called before any row is read or sent, so both the file-id collection and the
            // database writes see the same DataSet contents.
            DataSetHelper.AdjustDataSetTimeZone(dsBinderInfo);
            int intResult;

            // collect the file ids of the binder content
            List<string> fileIds = new List<string>();
            // File ids are gathered before the connection opens so they are still at hand for
            // CleanupOrphanedAssetImages after the using block ends. Unlike the helper, this loop
            // needs dsBinderInfo to be non-null.
            foreach (DataRow row in dsBinderInfo.Tables["Files"].Rows)
            {
                fileIds.Add(row["FileId"].ToString());
            }

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                // open db connection
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("WriteBinderChunkCompleteAdd", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    // Opening happens before BeginTransaction, so a failure here has nothing to
                    // roll back and surfaces as a connection failure rather than a database
                    // problem.
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                SqlTransaction trans = conn.BeginTransaction();
                // One UTC timestamp is shared by the content rows and the final procedure, so all
                // writes of this operation carry the same time.
                DateTime dateTimeStamp = DateTime.UtcNow;

                try
                {
                    WriteBinderChunkContentComplete(conn, trans, binderId, versionId, dateTimeStamp, dsBinderInfo, WriteBinderDataType.ContentAndRelationship, 1);

                    SqlCommand cmd = new SqlCommand("arch_WriteBinderChunkCompleteAdd", conn, trans);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = conn.ConnectionTimeout;

                    cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
                    cmd.Parameters.Add("@ParentAssetPath", SqlDbType.NText).Value = parentAssetPath;
                    // Both paths are also sent as checksums computed by GetAssetPathCRC, alongside
                    // the full NText values.
                    cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
                    cmd.Parameters.Add("@ParentAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(parentAssetPath);
                    cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = binderId;
                    cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier).Value = versionId;
                    cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
                    cmd.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512).Value = binderAssetName;
                    // An empty or null description leaves the parameter out of the call
                    // altogether, rather than sending null or an empty string.
                    if (!string.IsNullOrEmpty(assetDesc))
                    {
                        cmd.Parameters.Add("@AssetDesc", SqlDbType.NVarChar, 260).Value = assetDesc;
                    }
                    cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                    cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
                    cmd.Parameters.Add("@DateTimeStamp", SqlDbType.DateTime).Value = dateTimeStamp;

                    SqlParameter parResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
                    parResult.Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();

                    intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    TraceOut("WriteBinderChunkCompleteAdd", "RESULT = " + intResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                    switch (intResult)
                    {
                        case 0:
                            trans.Commit();
                            break;
                        // A duplicate name is an expected outcome, not an error. The rollback also
                        // discards the content rows the helper already wrote in this transaction.
                        case 2:
                            assetNameAlreadyExists = true;
                            trans.Rollback();
                            TraceOut("WriteBinderChunkCompleteAdd", "Asset with that name already exists.", TraceConstants.VERBOSITY_WARNING_MEDIUM);
                            break;
                        default:
                            TraceOut("WriteBinderChunkCompleteAdd", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            // This throw, like the helper's checksum-mismatch throw, is caught by
                            // the catch below. The caller therefore receives a new DatabaseProblem
                            // exception with the original as its inner exception.
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure inside the transaction goes through the same sequence:
                    // RollbackAfterError, a trace, CheckConnectionState with the exception,
                    // ExceptionManager.SwallowException, and then a wrapped rethrow.
                    RollbackAfterError(trans, "WriteBinderChunkCompleteAdd");
                    TraceOut("WriteBinderChunkCompleteAdd", ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    CheckConnectionState(conn, ex);
                    ExceptionManager.SwallowException(ex);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, ex);
                }
            }

            // Reached only after a commit or a name-clash rollback, because every failure throws
            // first. It runs after the connection has been disposed.
            CleanupOrphanedAssetImages(fileIds);
        }

        /// <summary>
        /// Completes a binder write as a new version, a check-in or a promote, all within one
        /// transaction. It first decides whether the content changed: the helper's change flag,
        /// then a count comparison, then BinderFilterCompare, each tried only if the earlier ones
        /// found nothing. Relationships are written only on change. Properties are copied to the
        /// destination version on change or promote. The final procedure returns the version
        /// numbers through the out parameters.
        /// </summary>
        public void WriteBinderChunkCompleteAddNewVersionCheckInPromote(WriteBinderChunkCompleteOperationType operationType, string assetPath, Guid assetId, Guid sourceVersionId, Guid destinationVersionId, DataSet dsBinderInfo, string user, string userComments, bool keepCheckedOut, out int promoteSourceVersionNumber, out int versionNumber)
        {
            TraceOut("WriteBinderChunkCompleteAddNewVersionCheckInPromote", TraceConstants.VERBOSITY_INFO_LOW);

            bool contentChange = false;
            DataSetHelper.AdjustDataSetTimeZone(dsBinderInfo);
            int intResult;

            // collect the file ids of the binder content
            List<string> fileIds = new List<string>();
            foreach (DataRow row in dsBinderInfo.Tables["Files"].Rows)
            {
                fileIds.Add(row["FileId"].ToString());
            }

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                // open db connection
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("WriteBinderChunkCompleteAddNewVersionCheckInPromote", "Error opening connection: " + ex.Message, TraceConstants.VERBOSITY_WARNING_HIGH);
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                SqlTransaction trans = conn.BeginTransaction();
                DateTime dateTimeStamp = DateTime.UtcNow;

                try
                {
                    // The first pass writes content only, with version number 0, and its return
                    // value seeds contentChange.
                    contentChange = WriteBinderChunkContentComplete(conn, trans, assetId, destinationVersionId, dateTimeStamp, dsBinderInfo, WriteBinderDataType.Content, 0);

                    if (!contentChange)
                    {
                        // compare the number of content items with the stored ones
                        SqlCommand countCmd = new SqlCommand("arch_WriteBinderChunkContentChangeComplete", conn, trans);
                        countCmd.CommandType = CommandType.StoredProcedure;
                        countCmd.CommandTimeout = conn.ConnectionTimeout;
                        countCmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = assetId;
                        SqlParameter parCount = countCmd.Parameters.Add("@Count", SqlDbType.Int);
                        parCount.Direction = ParameterDirection.Output;
                        countCmd.ExecuteNonQuery();

                        int count = Convert.ToInt32(countCmd.Parameters["@Count"].Value);
                        if (count != dsBinderInfo.Tables["Files"].Rows.Count + dsBinderInfo.Tables["Folders"].Rows.Count)
                        {
                            contentChange = true;
                        }
                    }

                    if (!contentChange)
                    {
                        bool binderFilterChanged = false;
                        // BinderFilterCompare reads properties through GetAssetVersionedProperties
                        // and GetAssetProperties, which are given no connection or transaction
                        // here.
                        binderFilterChanged = BinderFilterCompare(assetId, sourceVersionId);
                        if (binderFilterChanged)
                        {
                            contentChange = binderFilterChanged;
                        }
                    }

                    if (contentChange)
                    {
                        // The second helper pass writes only relationships, reusing the same rows,
                        // timestamp and destination version.
                        WriteBinderChunkContentComplete(conn, trans, assetId, destinationVersionId, dateTimeStamp, dsBinderInfo, WriteBinderDataType.Relationship, 0);
                    }

                    // AddNewVersion is forced to count as a change only after the relationship
                    // step. A new version with unchanged content therefore skips relationship
                    // writes, but it still copies properties and sends ContentChange = true.
                    if (operationType == WriteBinderChunkCompleteOperationType.AddNewVersion)
                    {
                        contentChange = true;
                    }

                    // Promote always copies properties, even when nothing changed.
                    if (contentChange || operationType == WriteBinderChunkCompleteOperationType.Promote)
                    {
                        DataTable properties;
                        if (operationType == WriteBinderChunkCompleteOperationType.Promote)
                        {
                            // For a promote, properties come from the source version. Each
                            // property listed in the DataSet's "VersionedProperties" table is then
                            // deleted from the asset, with one procedure call per row reusing the
                            // single PropertyId parameter.
                            properties = GetAssetVersionedProperties(assetId.ToString(), sourceVersionId);

                            SqlCommand deleteCmd = new SqlCommand("arch_DeleteAssetProperty", conn, trans);
                            deleteCmd.CommandType = CommandType.StoredProcedure;
                            deleteCmd.CommandTimeout = conn.ConnectionTimeout;
                            deleteCmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = assetId;
                            SqlParameter parPropertyId = deleteCmd.Parameters.Add("@PropertyId", SqlDbType.UniqueIdentifier);

                            foreach (DataRow row in dsBinderInfo.Tables["VersionedProperties"].Rows)
                            {
                                parPropertyId.Value = row["PropertyId"];
                                deleteCmd.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // Current properties have no VersionId column, so one is added, giving
                            // both branches the same shape for the loop below.
                            properties = GetAssetProperties(assetId.ToString());
                            properties.Columns.Add("VersionId", typeof(Guid));
                        }

                        // Every row is restamped with this asset id, the destination version id
                        // and the shared timestamp before saving.
                        properties.Columns.Add("DateAddEdit", typeof(DateTime));
                        foreach (DataRow row in properties.Rows)
                        {
                            row["AssetId"] = assetId;
                            row["VersionId"] = destinationVersionId;
                            row["DateAddEdit"] = dateTimeStamp;
                        }
                        // Marks the edited rows as unchanged before they are passed to
                        // SaveAssetPropertiesCommand.
                        properties.AcceptChanges();
                        SaveAssetPropertiesCommand(conn, trans, properties);

                        // The same rows are saved a second time after the VersionId column is
                        // removed. The first save carries the destination version id and the
                        // second carries none.
                        properties.Columns.Remove("VersionId");
                        properties.AcceptChanges();
                        SaveAssetPropertiesCommand(conn, trans, properties);
                    }

                    SqlCommand cmd = new SqlCommand("arch_WriteBinderChunkCompleteAddNewVersionCheckInPromote", conn, trans);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = conn.ConnectionTimeout;

                    cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
                    cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
                    cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = assetId;
                    cmd.Parameters.Add("@SourceVersionId", SqlDbType.UniqueIdentifier).Value = sourceVersionId;
                    cmd.Parameters.Add("@DestinationVersionId", SqlDbType.UniqueIdentifier).Value = destinationVersionId;
                    cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                    cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
                    cmd.Parameters.Add("@KeepCheckedOut", SqlDbType.Bit).Value = keepCheckedOut;
                    // For AddNewVersion this is always true by this point. For the other
                    // operations it is the outcome of the three checks.
                    cmd.Parameters.Add("@ContentChange", SqlDbType.Bit).Value = contentChange;
                    cmd.Parameters.Add("@DateTimeStamp", SqlDbType.DateTime).Value = dateTimeStamp;
                    cmd.Parameters.Add("@OperationType", SqlDbType.TinyInt).Value = operationType;

                    SqlParameter parSourceVersionNumber = cmd.Parameters.Add("@SourceVersionNumber", SqlDbType.Int);
                    parSourceVersionNumber.Direction = ParameterDirection.Output;
                    SqlParameter parVersionNumber = cmd.Parameters.Add("@VersionNumber", SqlDbType.Int);
                    parVersionNumber.Direction = ParameterDirection.Output;
                    SqlParameter parResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
                    parResult.Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();

                    intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    TraceOut("WriteBinderChunkCompleteAddNewVersionCheckInPromote", "RESULT = " + intResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                    // A DBNull source version number becomes 0. The version number below is
                    // converted without a null check, so a DBNull there throws and reaches the
                    // catch.
                    if (cmd.Parameters["@SourceVersionNumber"].Value != DBNull.Value)
                    {
                        promoteSourceVersionNumber = Convert.ToInt32(cmd.Parameters["@SourceVersionNumber"].Value);
                    }
                    else
                    {
                        promoteSourceVersionNumber = 0;
                    }
                    versionNumber = Convert.ToInt32(cmd.Parameters["@VersionNumber"].Value);

                    // Only result 0 commits. The out values are assigned before this switch, but
                    // on any other result the method throws and the caller never sees them.
                    switch (intResult)
                    {
                        case 0:
                            trans.Commit();
                            break;
                        default:
                            TraceOut("WriteBinderChunkCompleteAddNewVersionCheckInPromote", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                }
                catch (Exception ex)
                {
                    RollbackAfterError(trans, "WriteBinderChunkCompleteAddNewVersionCheckInPromote");
                    TraceOut("WriteBinderChunkCompleteAddNewVersionCheckInPromote", ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                    CheckConnectionState(conn, ex);
                    ExceptionManager.SwallowException(ex);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, ex);
                }
            }

            CleanupOrphanedAssetImages(fileIds);
        }

        /// <summary>
        /// Returns true when any of three properties differs between the source version's
        /// properties and the asset's current properties. Values are decoded from bytes as UTF-16
        /// text and compared ignoring case, so "abc" against "ABC" counts as unchanged. A property
        /// absent on one side stays an empty string, so absent and empty are treated as equal.
        /// </summary>
        private bool BinderFilterCompare(Guid assetId, Guid sourceVersionId)
        {
            bool Result = false;
            DataTable SourceVersionedProperities;
            DataTable DestinationProperties;

            SourceVersionedProperities = GetAssetVersionedProperties(assetId.ToString(), sourceVersionId);
            DestinationProperties = GetAssetProperties(assetId.ToString());

            // previous version
            string PrevDesc = string.Empty;
            string PrevFilterText = string.Empty;
            string PrevCustomFrom = string.Empty;

            // current version
            string CurrentDesc = string.Empty;
            string CurrentFilterText = string.Empty;
            string CurrentCustomFrom = string.Empty;

            // Row PropertyId values are matched against these strings ignoring case, so the letter
            // case of the stored GUID text does not affect the match.
            string Desc = "86F4D436-D1BC-4fa0-937F-9178B35FA27D";
            string FilterText = "03CAD5B0-5DA9-451b-83D0-5BFFC720A8E3";
            string CustomFrom = "208B6B0D-CA0C-4455-9517-F9F05E57F195";

            // get previous version of the binder
            byte[] byteArray;
            // UnicodeEncoding with no arguments decodes little-endian UTF-16, so PropertyValue
            // bytes must have been stored in that encoding to compare as intended.
            UnicodeEncoding encode = new UnicodeEncoding();
            foreach (DataRow row in SourceVersionedProperities.Rows)
            {

                if (string.Compare(row["PropertyId"].ToString(), Desc, true) == 0)
                {
                    // PropertyValue must hold a byte array for a matching row; any other value,
                    // including DBNull, fails this cast.
                    byteArray = (byte[])row["PropertyValue"];
                    PrevDesc = encode.GetString(byteArray);
                }

                if (string.Compare(row["PropertyId"].ToString(), FilterText, true) == 0)
                {
                    byteArray = (byte[])row["PropertyValue"];
                    PrevFilterText = encode.GetString(byteArray);
                }

                if (string.Compare(row["PropertyId"].ToString(), CustomFrom, true) == 0)
                {
                    byteArray = (byte[])row["PropertyValue"];
                    PrevCustomFrom = encode.GetString(byteArray);
                }
            }

            // get current version of the binder
            foreach (DataRow row in DestinationProperties.Rows)
            {

                if (string.Compare(row["PropertyId"].ToString(), Desc, true) == 0)
                {
                    byteArray = (byte[])row["PropertyValue"];
                    CurrentDesc = encode.GetString(byteArray);
                }

                if (string.Compare(row["PropertyId"].ToString(), FilterText, true) == 0)
                {
                    byteArray = (byte[])row["PropertyValue"];
                    CurrentFilterText = encode.GetString(byteArray);
                }

                if (string.Compare(row["PropertyId"].ToString(), CustomFrom, true) == 0)
                {
                    byteArray = (byte[])row["PropertyValue"];
                    CurrentCustomFrom = encode.GetString(byteArray);
                }
            }

            // do the comparison for each value
            if (string.Compare(CurrentDesc, PrevDesc, true) != 0)
            {
                Result = true;
            }
            if (string.Compare(CurrentFilterText, PrevFilterText, true) != 0)
            {
                // the binder filter value has changed
                Result = true;
            }
            if (string.Compare(CurrentCustomFrom, PrevCustomFrom, true) != 0)
            {
                Result = true;
            }

            return Result;
        }

        /// <summary>
        /// First calls WriteFileGroupChunkStart with null and false arguments and ignores its
        /// result. It then runs arch_WriteBinderChunkStartWithCheckOut through the class's
        /// ExecuteNonQuery helper. Result 0 fills checkOutDate and the image-data flag. Result 3
        /// sets assetAlreadyCheckedOut and returns normally. Any other value throws.
        /// </summary>
        public void WriteFileGroupChunkStartWithCheckOut(Dictionary<Guid, Guid> fileGroupInfo,
            string assetId, string user, string uncPath,
            string checkForAssetImageDataVersionId,
            out bool assetAlreadyCheckedOut,
            out DateTime checkOutDate, out bool noAssetImageDataForVersion)
        {
            TraceOut("WriteFileGroupChunkStartWithCheckOut", TraceConstants.VERBOSITY_INFO_LOW);

            // These defaults are what the caller receives for result 3: flag true, not checked out
            // until changed below, and DateTime.MinValue as the date.
            noAssetImageDataForVersion = true;
            bool startResult;
            WriteFileGroupChunkStart(fileGroupInfo, null, null, false, out startResult);

            assetAlreadyCheckedOut = false;
            checkOutDate = DateTime.MinValue;

            string TraceMsg;

            SqlCommand cmd = new SqlCommand("arch_WriteBinderChunkStartWithCheckOut");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@FileUncPath", SqlDbType.NVarChar, 1024).Value = uncPath;

            // The version id is sent only when non-empty. A non-empty string that is not a valid
            // GUID makes the Guid constructor throw a FormatException before any call is made.
            if (!string.IsNullOrEmpty(checkForAssetImageDataVersionId))
            {
                cmd.Parameters.Add("@CheckForAssetImageDataVersionId", SqlDbType.UniqueIdentifier).Value = new Guid(checkForAssetImageDataVersionId);
            }

            SqlParameter parResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            parResult.Direction = ParameterDirection.Output;
            SqlParameter parCheckOutDate = cmd.Parameters.Add("@CheckOutDate", SqlDbType.DateTime);
            parCheckOutDate.Direction = ParameterDirection.Output;
            SqlParameter parAssetImageDataForVersion = cmd.Parameters.Add("@AssetImageDataForVersion", SqlDbType.Bit);
            parAssetImageDataForVersion.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            int intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("WriteFileGroupChunkStartWithCheckOut", "RESULT = " + intResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (intResult)
            {
                case 0:
                    checkOutDate = Convert.ToDateTime(cmd.Parameters["@CheckOutDate"].Value);
                    // When a version was asked about, a DBNull output gives false and a bit value
                    // gives its negation; when none was asked about, the flag is true.
                    if (!string.IsNullOrEmpty(checkForAssetImageDataVersionId))
                    {
                        if (cmd.Parameters["@AssetImageDataForVersion"].Value == DBNull.Value)
                        {
                            noAssetImageDataForVersion = false;
                            break;
                        }

                        noAssetImageDataForVersion = !Convert.ToBoolean(cmd.Parameters["@AssetImageDataForVersion"].Value);
                    }
                    else
                    {
                        noAssetImageDataForVersion = true;
                    }
                    break;
                case 3:
                    assetAlreadyCheckedOut = true;
                    TraceMsg = "Asset is checked out.";
                    TraceOut("WriteFileGroupChunkStartWithCheckOut", TraceMsg, TraceConstants.VERBOSITY_INFO_MEDIUM);
                    break;
                default:
                    TraceOut("WriteFileGroupChunkStartWithCheckOut", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Unzips fileGroupBuffer into a map of entry names to bytes with
        /// FileGroupZip.ExtractFilesFromZip, then writes each listed asset's whole content in one
        /// call at offset 0. Assets with no matching entry get an empty array. No transaction is
        /// used, so files written before a failing call stay written.
        /// </summary>
        public void WriteFileGroupChunk(Dictionary<Guid, Guid> fileGroupInfo, byte[] fileGroupBuffer)
        {
            TraceOut("WriteFileGroupChunk", TraceConstants.VERBOSITY_INFO_LOW);
            byte[] buffer = null;

            // extract the files from fileGroupBuffer
            Dictionary<string, byte[]> dicOfFilesFromFileGroupBuffer = FileGroupZip.ExtractFilesFromZip(fileGroupBuffer);

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                SqlCommand cmd = new SqlCommand("arch_WriteFileChunk", conn);
                cmd.CommandTimeout = conn.ConnectionTimeout;
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier);
                cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier);
                // The offset is fixed at 0 for every file because each file's full content is sent
                // in a single call.
                cmd.Parameters.Add("@Offset", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@Buffer", SqlDbType.Image);
                SqlParameter parResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
                parResult.Direction = ParameterDirection.Output;

                conn.Open();

                foreach (Guid assetId in fileGroupInfo.Keys)
                {
                    // Entries are looked up by assetId.ToString(), which is the lowercase
                    // hyphenated form of the GUID.
                    if (dicOfFilesFromFileGroupBuffer.ContainsKey(assetId.ToString()))
                    {
                        buffer = dicOfFilesFromFileGroupBuffer[assetId.ToString()];
                    }
                    else
                    {
                        buffer = new byte[0];
                    }

                    cmd.Parameters["@AssetId"].Value = assetId;
                    cmd.Parameters["@VersionId"].Value = fileGroupInfo[assetId];
                    cmd.Parameters["@Buffer"].Value = buffer;
                    cmd.ExecuteNonQuery();

                    int intResult = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    TraceOut("WriteFileGroupChunk:", "RESULT = " + intResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                    switch (intResult)
                    {
                        case 0:
                            break;
                        // Result 99 is reported with its own chunk-write message; every other
                        // nonzero value is a general database problem.
                        case 99:
                            TraceOut("WriteFileGroupChunk:", "There was a problem writing a file chunk.", TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.ProblemWritingFileChunk);
                        default:
                            TraceOut("WriteFileGroupChunk:", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                }
            }
        }

        /// <summary>
        /// Calls arch_WriteFileChunkCancel once for each asset and version pair. A CommandTimeout
        /// of 0 lets each call wait without limit. The version id is sent as 36-character text, and
        /// no result is checked, so only exceptions signal failure.
        /// </summary>
        public void WriteFileGroupChunkCancel(Dictionary<Guid, Guid> fileGroupInfo)
        {
            TraceOut("WriteFileGroupChunkCancel", TraceConstants.VERBOSITY_INFO_LOW);

            // establish the connection to the database
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString);
            // The connection string is passed through SqlConnectionStringBuilder before use,
            // unlike the other methods, which use it directly.
            using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCancel", conn);
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier);
                cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36);

                // open db connection
                conn.Open();

                // cancel the chunk for each file
                foreach (KeyValuePair<Guid, Guid> entry in fileGroupInfo)
                {
                    cmd.Parameters["@AssetId"].Value = entry.Key;
                    cmd.Parameters["@VersionId"].Value = entry.Value.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same per-entry loop as WriteFileGroupChunkCancel, but it calls
        /// arch_WriteFileChunkCancelAndUndoCheckOut. It also has no timeout limit and no result
        /// check.
        /// </summary>
        public void WriteFileGroupChunkCancelAndUndoCheckOut(Dictionary<Guid, Guid> fileGroupInfo)
        {
            TraceOut("WriteFileGroupChunkCancelAndUndoCheckOut", TraceConstants.VERBOSITY_INFO_LOW);

            // establish the connection to the database
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString);
            using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCancelAndUndoCheckOut", conn);
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier);
                cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36);

                // open db connection
                conn.Open();

                // cancel the chunk and undo the check out for each file
                foreach (KeyValuePair<Guid, Guid> entry in fileGroupInfo)
                {
                    cmd.Parameters["@AssetId"].Value = entry.Key;
                    cmd.Parameters["@VersionId"].Value = entry.Value.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion
    }
}
