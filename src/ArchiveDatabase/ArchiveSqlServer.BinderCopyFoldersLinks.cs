/*
 * Writes asset, folder and link records to the archive's SQL Server database through stored
 * procedures, and reads back link targets and binder version details. The two private helpers at
 * the top restore a set of versioned properties onto an asset's current properties and compare a
 * versioned file path property with its current value. WriteBinderChunkCompleteCopy and
 * WriteVersionedPropertiesBackToAssetProperties open their own connection and wrap every write in
 * one SqlTransaction, rolling back and rethrowing a wrapped exception on failure. The folder, link
 * and read methods build a command with no connection and pass it to the ExecuteNonQuery helper.
 * Every stored procedure reports an @Result code that is mapped to success, an out flag or an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FactoryTalk.ExceptionManagement;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    partial class ArchiveSqlServer : IArchiveDB
    {
        #region Unlock

        #region New Version

        #region Set Properties (private)

        /// <summary>
        /// Deletes the copies the Versioned properties back to Asset Properties and deletes all copies of these properties (latest) for this asset.
        /// </summary>

        private void WriteVersionedPropertiesBackToAssetProperties(string assetId, Guid versionedId)
        {
            // Only these four property ids are deleted for the asset below, one delete call each.
            // The rows saved afterwards are whatever GetAssetVersionedProperties returns for the
            // version, so the sets need not match.
            Guid Image = new Guid("{86F4D436-D1BC-4fa0-937F-9178B35FA27D}");
            Guid ProjectPath = new Guid("{03CAD5B0-5DA9-451b-83D0-5BFFC720A8E3}");
            Guid State = new Guid("{208B6B0D-CA0C-4455-9517-F9F05E57F195}");
            Guid UNCPath = new Guid("{8B82EA7D-1061-4d3b-9DF0-248D5DCFBFDA}");

            // The table only serves as a list of ids to loop over; it is never written to the
            // database.
            DataTable propertyTable = new DataTable();
            propertyTable.TableName = "binderVersionProperties";

            propertyTable.Columns.Add("PropertyId", typeof(Guid));

            propertyTable.Rows.Add(new object[] { Image });
            propertyTable.Rows.Add(new object[] { ProjectPath });
            propertyTable.Rows.Add(new object[] { State });
            propertyTable.Rows.Add(new object[] { UNCPath });
            propertyTable.AcceptChanges();

            // The using block disposes the connection on every exit path, including the throws
            // from both catch blocks.
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {

                // Opening is kept out of the transactional try because no transaction exists yet,
                // so there is nothing to roll back; a failure here surfaces as a connection
                // failure rather than a database problem.
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    TraceOut("WriteVersionedPropertiesBackToAssetProperties", "Error opening connection: " + e.Message, (int)TracePoint.ArchiveDatabase.GeneralDBInformation);
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, e);
                }

                // Every command below is given this transaction, so the deletes and the save
                // either commit together or are all undone.
                SqlTransaction transaction = conn.BeginTransaction();

                try
                {
                    // This read is passed only the ids, not conn or transaction. It therefore runs
                    // apart from the open transaction and sees the rows as they were before any
                    // delete here.
                    DataTable versionedPropertyTable = GetAssetVersionedProperties(assetId, versionedId);

                    // One command object is reused for all deletes; only the @PropertyId value
                    // changes between executions.
                    SqlCommand deleteListCommand = new SqlCommand("arch_DeleteAssetProperty", conn, transaction);
                    deleteListCommand.CommandType = CommandType.StoredProcedure;
                    deleteListCommand.CommandTimeout = conn.ConnectionTimeout;
                    deleteListCommand.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = new Guid(assetId);

                    // The parameter is kept in a variable so the loop can reassign its value
                    // instead of rebuilding the collection. With the four ids above the procedure
                    // runs exactly four times for the same @AssetId.
                    SqlParameter propertyId = deleteListCommand.Parameters.Add("@PropertyId", SqlDbType.UniqueIdentifier);
                    foreach (DataRow tableRow in propertyTable.Rows)
                    {
                        propertyId.Value = tableRow["PropertyId"];                        
                        deleteListCommand.ExecuteNonQuery();
                    }

                    // Remove throws ArgumentException if the returned table has no VersionId
                    // column. The catch below then rolls back the deletes already made. Without
                    // the column the table has the shape WriteBinderChunkCompleteCopy passes for
                    // its asset-property save.
                    versionedPropertyTable.Columns.Remove("VersionId");
                    versionedPropertyTable.AcceptChanges();

                    // The versioned rows are inserted after the deletes and inside the same
                    // transaction, so a failed save also restores the deleted properties.
                    SaveAssetPropertiesCommand(conn, transaction, versionedPropertyTable);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Reached for failures in the read, any delete, the column removal, the save
                    // or the commit.
                    TraceOut("WriteVersionedPropertiesBackToAssetProperties", e.Message, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // A rollback failure is only traced, so the original exception is still the one
                    // wrapped and thrown.
                    RollbackAfterError(transaction, "WriteVersionedPropertiesBackToAssetProperties");

                    // CheckConnectionState sees the original exception first. Only when it does
                    // not throw does the generic database-problem wrapper below get thrown.
                    CheckConnectionState(conn, e);
                    ExceptionManager.SwallowException(e);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, e);
                }
            }
        }

        /// <summary>
        /// Tests the version properties.
        /// </summary>

        private bool BinderKeyFilePathCompare(Guid assetId, Guid sourceVersionId)
        {
            // Stays false unless the two decoded paths differ, so a missing property on both sides
            // counts as equal.
            bool result = false;

            // Both tables are read with the asset id in string form and without any transaction of
            // this class.
            DataTable versionedPropertyTable = GetAssetVersionedProperties(assetId.ToString(), sourceVersionId);
            DataTable propertyTable = GetAssetProperties(assetId.ToString());

            string versionedFilePath = string.Empty;
            string latestFilePath = string.Empty;
            // This is the same GUID text as the UNCPath id in
            // WriteVersionedPropertiesBackToAssetProperties. Guid.ToString yields lowercase hex,
            // which is why the comparisons below ignore case.
            string PROP_FILEPATHID = "8B82EA7D-1061-4d3b-9DF0-248D5DCFBFDA";

            Byte[] AnsiBuffer;
            // A default UnicodeEncoding decodes the stored bytes as little-endian UTF-16.
            UnicodeEncoding UnicodeEnc = new UnicodeEncoding();

            // Should several rows carry this id, the last one wins. If none do, versionedFilePath
            // stays empty.
            foreach (DataRow versionedRow in versionedPropertyTable.Rows)
            {
                if (string.Compare(versionedRow["PropertyId"].ToString(), PROP_FILEPATHID, true) == 0)
                {
                    // The cast needs a byte array. A DBNull value throws InvalidCastException,
                    // which this method does not catch.
                    AnsiBuffer = (Byte[])versionedRow["PropertyValue"];

                    // Convert properties back to their native data types.
                    // Send path name as they are.
                    versionedFilePath = UnicodeEnc.GetString(AnsiBuffer);
                }
            }

            // Same scan over the current properties. An absent row leaves latestFilePath empty, so
            // one side present and non-empty returns true.
            foreach (DataRow propertyRow in propertyTable.Rows)
            {
                if (string.Compare(propertyRow["PropertyId"].ToString(), PROP_FILEPATHID, true) == 0)
                {
                    AnsiBuffer = (Byte[])propertyRow["PropertyValue"];
                    latestFilePath = UnicodeEnc.GetString(AnsiBuffer);
                }
            }

            // The comparison ignores case, so "Line1\\A" against "LINE1\\a" gives 0 and the method
            // returns false. "Line1\\A" against "Line2\\A" returns true.
            if (string.Compare(versionedFilePath, latestFilePath, true) != 0)
                result = true;

            return result;
        }

        #endregion

        #endregion

        #endregion

        #region New Binder

        public void WriteBinderChunkCompleteCopy(string sourceAssetPath, 
                                                 string destinationAssetPath, 
                                                 string sourceBinderName, 
                                                 string destinationBinderName, 
                                                 Guid sourceBinderId,
                                                 Guid sourceVersionId, 
                                                 Guid destinationBinderId, 
                                                 Guid destinationVersionId, 
                                                 string destinationParentId, DataSet dsBinderInfo,
                                                 string user, 
                                                 string userComments, 
                                                 out bool assetNameAlreadyExists)
        {
            TraceOut("WriteBinderChunkCompleteCopy", (int)TracePoint.ArchiveDatabase.MethodEntry);
            // The destination path text is the parent path plus "/" plus the new name. Both the
            // text and its checksum are sent to the procedure.
            string destinationBinderAssetPath = destinationAssetPath + "/" + destinationBinderName;

            assetNameAlreadyExists = false;

            // Time zone adjustment happens before the dataset is read for file ids or written, so
            // every later use sees the adjusted values.
            if (dsBinderInfo != null)
            {
                DataSetHelper.AdjustDataSetTimeZone(dsBinderInfo);
            }

            // Create a list of files to be due to be added to archive for later cleanup when asset write fails
            List<string> fileIds = new List<string>();
            // When dsBinderInfo is not null it must hold a "Files" table with a FileId column. A
            // missing table makes Tables["Files"] null and throws here, before any connection is
            // opened. The ids are collected up front because CleanupOrphanedAssetImages(fileIds)
            // runs after the try block. It is reached after a commit or after the already-exists
            // rollback, never after an exception.
            if (dsBinderInfo != null)
            {
                foreach(DataRow row in dsBinderInfo.Tables["Files"].Rows)
                {
                    fileIds.Add(row["FileId"].ToString());
                }
            }

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                // Open the connection here.
                // All the stuff to write the database goes on in this new function.
                // It's inside a try..catch, so if anything goes wrong, throw an exception.

                try
                {
                    // A failure to open is reported as a connection failure, outside the
                    // transactional try, since no transaction exists yet.
                    conn.Open();
                }
                catch (Exception ex)
                {
                    TraceOut("WriteBinderChunkCompleteCopy", "Error opening connection: " + ex.Message, (int)TracePoint.ArchiveDatabase.GeneralDBInformation);
                    throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, ex);
                }

                // Start a transaction for the whole thing, so if per chance something goes wrong we can start over.
                SqlTransaction transaction = conn.BeginTransaction();

                // use this date for all entries in database - FT144506
                DateTime fixedDateTimeStamp = DateTime.UtcNow;

                // Exceptions thrown by the switch's default branch are caught by this same try's
                // catch. They are therefore rolled back and rewrapped as the inner exception of a
                // second AosDatabaseProblemException.
                try {                

                    #region New binder data

                    // Content goes in first, stamped with the same fixedDateTimeStamp as the
                    // property rows and the procedure call. Both it and the later steps share one
                    // transaction.
                    WriteBinderChunkContentComplete(conn, 
                                                    transaction, 
                                                    destinationBinderId, 
                                                    destinationVersionId,
                                                    fixedDateTimeStamp, 
                                                    dsBinderInfo, 
                                                    WriteBinderDataType.ContentAndRelationship, 
                                                    1);

                    #endregion

                    #region Properties

                    // Write properties of the asset.
                    DataTable properties = GetAssetProperties(sourceBinderId.ToString());

                    // The properties are read from the source binder. VersionId and DateAddEdit
                    // are added to that in-memory table so it can be saved as versioned rows.
                    properties.Columns.Add("VersionId", typeof(Guid));
                    properties.Columns.Add("DateAddEdit", typeof(DateTime));

                    foreach (DataRow row in properties.Rows)
                    {
                        // Each row is re-pointed at the destination binder and version, so the
                        // source binder's properties are left untouched.
                        row["AssetId"] = destinationBinderId;

                        row["VersionId"] = destinationVersionId;
                        row["DateAddEdit"] = fixedDateTimeStamp;                         // FT144506
                    }
                    // AcceptChanges marks the edited rows as unchanged before they are handed to
                    // the save.
                    properties.AcceptChanges();

                    // Save the versioned properties to database.
                    SaveAssetPropertiesCommand(conn, transaction, properties);

                    // remove the version from the versioned properties table
                    properties.Columns.Remove("VersionId");
                    // The same rows, now without VersionId, feed the second save. Both saves run
                    // in the same transaction, so both are undone if a later step fails.
                    properties.AcceptChanges();

                    // save the versioned properties as asset properties
                    SaveAssetPropertiesCommand(conn, transaction, properties);

                    #endregion

                    #region Save result to database
                    // The procedure runs on the same connection and transaction, so its own writes
                    // commit or roll back with the content and properties above.
                    SqlCommand cmd = new SqlCommand("arch_WriteBinderChunkCompleteCopy", conn, transaction);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = conn.ConnectionTimeout;

                    cmd.Parameters.Add("@SourceAssetPath", SqlDbType.NText).Value = sourceAssetPath;
                    cmd.Parameters.Add("@DestinationAssetPath", SqlDbType.NText).Value = destinationAssetPath;
                    cmd.Parameters.Add("@DestinationBinderAssetPath", SqlDbType.NText).Value = destinationBinderAssetPath;

                    // Each path is sent twice, as NText and as a BigInt checksum from
                    // GetAssetPathCRC. The checksum must be computed from exactly the same string
                    // as the text beside it.
                    cmd.Parameters.Add("@SourceAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(sourceAssetPath);
                    cmd.Parameters.Add("@DestinationAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationAssetPath);
                    cmd.Parameters.Add("@DestinationBinderAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationBinderAssetPath);

                    cmd.Parameters.Add("@SourceAssetName", SqlDbType.NVarChar).Value = sourceBinderName;
                    cmd.Parameters.Add("@DestinationAssetName", SqlDbType.NVarChar).Value = destinationBinderName;
                    cmd.Parameters.Add("@SourceAssetId", SqlDbType.UniqueIdentifier).Value = sourceBinderId;
                    cmd.Parameters.Add("@SourceVersionId", SqlDbType.UniqueIdentifier).Value = sourceVersionId;
                    cmd.Parameters.Add("@DestinationAssetId", SqlDbType.UniqueIdentifier).Value = destinationBinderId;
                    cmd.Parameters.Add("@DestinationVersionId", SqlDbType.UniqueIdentifier).Value = destinationVersionId;
                    cmd.Parameters.Add("@DestinationParentId", SqlDbType.NVarChar, 64).Value = destinationParentId;

                    cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
                    cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

                    // One timestamp taken before the try is used for content, both property saves
                    // and this call, so all rows of the copy carry the same time.
                    cmd.Parameters.Add("@DateTimeStamp", SqlDbType.DateTime).Value = fixedDateTimeStamp;


                    // Return Parameter.
                    SqlParameter outParam;
                    // @Result is the only outcome the procedure reports. Convert.ToInt32 below
                    // throws if it comes back as DBNull, and that exception is rolled back and
                    // wrapped by the catch.
                    outParam = cmd.Parameters.Add("@Result", SqlDbType.Int);
                    outParam.Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();

                    // Look at the stored procedure's Result and do things based on it.
                    int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
                    TraceOut("WriteBinderChunkCompleteCopy", "RESULT = " + result.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

                    // Codes are read through AssetDbResult. Only Success commits, and only
                    // ParentNotFound returns normally without committing.
                    switch ((AssetDbResult)result)
                    {
                        case AssetDbResult.Success:
                            // Commit the transaction.
                            transaction.Commit();
                            break;

                        // This path does not throw. It sets assetNameAlreadyExists, rolls back the
                        // content and both property saves, and falls through to the cleanup call,
                        // so callers must test the out flag.
                        case AssetDbResult.ParentNotFound:
                            // Roll back the transaction.
                            assetNameAlreadyExists = true;
                            transaction.Rollback();
                            TraceOut("WriteBinderChunkCompleteCopy", "Asset with that name already exists.", (int)TracePoint.ArchiveDatabase.GeneralInformation);

                            break;

                        // Any other code throws inside the try, so the catch below rolls back the
                        // still-open transaction.
                        default:
                            TraceOut("WriteBinderChunkCompleteCopy", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                            // Some other error.  (Usually 1 = AD_E_FAIL)
                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // RollbackAfterError is called first so the transaction is undone before the
                    // trace and the exception mapping.
                    RollbackAfterError(transaction, "WriteBinderChunkCompleteCopy");

                    TraceOut("WriteBinderChunkCompleteCopy", e.Message, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Did the database crap out?  If so, throw a more helpful exception.
                    CheckConnectionState(conn, e);
                    // After the swallow call the original exception is still carried as the inner
                    // exception of the one thrown next.
                    ExceptionManager.SwallowException(e);
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, e);
                }
                finally
                {
                    // Close connection.
                    if(conn != null)
                        conn.Dispose();
                }
                // Database changes are now complete - cleanup 
                CleanupOrphanedAssetImages(fileIds);
            }
        }

        #endregion

        #region New Folder
        /// <summary>
        /// Adds one folder record under a parent by calling arch_AddFolder. It returns normally on
        /// success or when the procedure reports ParentNotFound, which sets folderAlreadyExists.
        /// Every other result throws.
        /// </summary>
        public void AddFolder(string parentAssetPath, string folderId, string parentId, string folderName, string assetDesc, string user, string userComments, out bool folderAlreadyExists)
        {
            TraceOut("AddFolder", (int)TracePoint.ArchiveDatabase.MethodEntry);

            folderAlreadyExists = false;

            // Example: parentAssetPath "/Plant/Area1" and folderName "Line1" give
            // "/Plant/Area1/Line1". An empty parent gives "/Line1".
            string folderAssetPath = parentAssetPath + "/" + folderName;

            // The command is created without a connection or transaction and handed to the
            // ExecuteNonQuery(SqlCommand) helper. It does not join any transaction opened by the
            // other methods here.
            SqlCommand cmd = new SqlCommand("arch_AddFolder");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@FolderAssetPath", SqlDbType.NText).Value = folderAssetPath;
            cmd.Parameters.Add("@ParentAssetPath", SqlDbType.NText).Value = parentAssetPath;
            // Both checksums come from the same strings sent as text above, so path text and
            // checksum always agree.
            cmd.Parameters.Add("@FolderAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(folderAssetPath);
            cmd.Parameters.Add("@ParentAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(parentAssetPath);
            cmd.Parameters.Add("@FolderId", SqlDbType.NVarChar, 36).Value = folderId;
            cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
            // The asset type is fixed to Folder here. AddLink sends Link through the same
            // parameter name.
            cmd.Parameters.Add("@Type", SqlDbType.TinyInt).Value = ArchiveAssetType.Folder;
            cmd.Parameters.Add("@FolderName", SqlDbType.NVarChar, 512).Value = folderName;
            cmd.Parameters.Add("@AssetDesc", SqlDbType.NVarChar, 260).Value = assetDesc;

            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            // Return Parameter.
            SqlParameter outParam;
            outParam = cmd.Parameters.Add("@Result", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;

            // The output @Result is only populated once this call has executed the procedure.
            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("AddFolder", "RESULT = " + result.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            // A DBNull @Result makes Convert.ToInt32 above throw InvalidCastException, which
            // propagates uncaught from this method.
            switch ((AssetDbResult)result)
            {
                case AssetDbResult.Success:
                    // All good.
                    break;

                // Not an exception. The flag is the only signal, so a caller that ignores it
                // cannot tell this case from success.
                case AssetDbResult.ParentNotFound:
                    // Flag for the client.
                    folderAlreadyExists = true;
                    TraceOut("AddFolder", "Asset with that name already exists.", (int)TracePoint.ArchiveDatabase.MethodData);

                    break;

                // Covers every code not listed, including AssetNotFound, which this procedure's
                // caller does not distinguish.
                default:
                    TraceOut("AddFolder", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Copies a folder record to a destination under a new name and id through arch_CopyFolder.
        /// Compared with AddFolder it adds a source path, a destination folder path and their
        /// checksums, and it maps AssetNotFound to its own exception.
        /// </summary>
        public void CopyFolder(string sourceAssetPath, string destinationAssetPath, string sourceFolderName, string destinationFolderName, string sourceFolderId, string destinationFolderId, string destinationParentId, string user, string userComments, out bool folderAlreadyExists)
        {
            TraceOut("CopyFolder", (int)TracePoint.ArchiveDatabase.MethodEntry);

            folderAlreadyExists = false;

            // Built the same way as the other asset paths: destination parent path, "/", new
            // folder name.
            string destinationFolderAssetPath = destinationAssetPath + "/" + destinationFolderName;

            SqlCommand cmd = new SqlCommand("arch_CopyFolder");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@SourceAssetPath", SqlDbType.NText).Value = sourceAssetPath;
            cmd.Parameters.Add("@DestinationAssetPath", SqlDbType.NText).Value = destinationAssetPath;
            cmd.Parameters.Add("@DestinationFolderAssetPath", SqlDbType.NText).Value = destinationFolderAssetPath;
            cmd.Parameters.Add("@SourceAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(sourceAssetPath);
            cmd.Parameters.Add("@DestinationAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationAssetPath);
            cmd.Parameters.Add("@DestinationFolderAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationFolderAssetPath);
            // These two names have no explicit size, unlike the NVarChar id and user parameters,
            // which carry fixed sizes.
            cmd.Parameters.Add("@SourceFolderName", SqlDbType.NVarChar).Value = sourceFolderName;
            cmd.Parameters.Add("@DestinationFolderName", SqlDbType.NVarChar).Value = destinationFolderName;
            cmd.Parameters.Add("@SourceFolderId", SqlDbType.NVarChar, 36).Value = sourceFolderId;
            cmd.Parameters.Add("@DestinationFolderId", SqlDbType.NVarChar, 36).Value = destinationFolderId;
            cmd.Parameters.Add("@DestinationParentId", SqlDbType.NVarChar, 64).Value = destinationParentId;

            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            // Return Parameter.
            SqlParameter outParam;
            outParam = cmd.Parameters.Add("@Result", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("CopyFolder", "RESULT = " + result.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            switch ((AssetDbResult)result)
            {
                case AssetDbResult.Success:
                    // All good.
                    break;

                // Unlike AddFolder, a missing asset is reported with its own exception type rather
                // than the generic database problem.
                case AssetDbResult.AssetNotFound:
                    // The asset with the given ID was not found.  Perhaps it was deleted?
                    TraceOut("CopyFolder", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                // Same non-throwing outcome as in AddFolder: only the out flag is set.
                case AssetDbResult.ParentNotFound:
                    // Flag for the client.
                    folderAlreadyExists = true;
                    TraceOut("CopyFolder", "Asset with that name already exists.", (int)TracePoint.ArchiveDatabase.MethodData);

                    break;

                default:
                    TraceOut("CopyFolder", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }
        #endregion

        #region New Link

        /// <summary>
        /// Adds one link record under a parent through arch_AddLink. The result mapping matches
        /// AddFolder, and the link's target id is passed as text.
        /// </summary>
        public void AddLink(string parentAssetPath, string linkId, string parentId, string linkName, string assetDesc, string targetAssetId, string user, string userComments, out bool linkAlreadyExists)
        {
            TraceOut("AddLink", (int)TracePoint.ArchiveDatabase.MethodEntry);

            linkAlreadyExists = false;

            // Example: parentAssetPath "/Plant" and linkName "ToLine1" give "/Plant/ToLine1".
            string linkAssetPath = parentAssetPath + "/" + linkName;

            SqlCommand cmd = new SqlCommand("arch_AddLink");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@LinkAssetPath", SqlDbType.NText).Value = linkAssetPath;
            cmd.Parameters.Add("@ParentAssetPath", SqlDbType.NText).Value = parentAssetPath;
            cmd.Parameters.Add("@LinkAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(linkAssetPath);
            cmd.Parameters.Add("@ParentAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(parentAssetPath);
            cmd.Parameters.Add("@LinkId", SqlDbType.NVarChar, 36).Value = linkId;
            cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
            cmd.Parameters.Add("@Type", SqlDbType.TinyInt).Value = ArchiveAssetType.Link;
            cmd.Parameters.Add("@LinkName", SqlDbType.NVarChar, 512).Value = linkName;
            cmd.Parameters.Add("@AssetDesc", SqlDbType.NVarChar, 260).Value = assetDesc;
            // The target is passed as text with room for 36 characters, the length of a GUID in
            // its hyphenated form.
            cmd.Parameters.Add("@TargetAssetId", SqlDbType.NVarChar, 36).Value = targetAssetId;

            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            // Return Parameter.
            SqlParameter outParam;
            outParam = cmd.Parameters.Add("@Result", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("AddLink", "RESULT = " + result.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            switch ((AssetDbResult)result)
            {
                case AssetDbResult.Success:
                    // All good.
                    break;

                // Not an exception: only linkAlreadyExists is set and the method returns.
                case AssetDbResult.ParentNotFound:
                    // Flag for the client.
                    linkAlreadyExists = true;
                    TraceOut("AddLink", "Asset with that name already exists.", (int)TracePoint.ArchiveDatabase.MethodData);

                    break;

                default:
                    TraceOut("AddLink", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Copies a link record to a destination path, name and id through arch_CopyLink. Its
        /// result mapping matches CopyFolder.
        /// </summary>
        public void CopyLink(string sourceAssetPath, string destinationAssetPath, string sourceLinkName, string destinationLinkName, string sourceLinkId, string destinationLinkId, string destinationParentId, string user, string userComments, out bool linkAlreadyExists)
        {
            TraceOut("CopyLink", (int)TracePoint.ArchiveDatabase.MethodEntry);

            linkAlreadyExists = false;

            // Destination link path is the destination parent path, "/" and the new link name. Its
            // checksum below comes from this same string.
            string destinationLinkAssetPath = destinationAssetPath + "/" + destinationLinkName;

            SqlCommand cmd = new SqlCommand("arch_CopyLink");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@SourceAssetPath", SqlDbType.NText).Value = sourceAssetPath;
            cmd.Parameters.Add("@DestinationAssetPath", SqlDbType.NText).Value = destinationAssetPath;
            cmd.Parameters.Add("@DestinationLinkAssetPath", SqlDbType.NText).Value = destinationLinkAssetPath;
            cmd.Parameters.Add("@SourceAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(sourceAssetPath);
            cmd.Parameters.Add("@DestinationAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationAssetPath);
            cmd.Parameters.Add("@DestinationLinkAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationLinkAssetPath);
            cmd.Parameters.Add("@SourceLinkName", SqlDbType.NVarChar).Value = sourceLinkName;
            cmd.Parameters.Add("@DestinationLinkName", SqlDbType.NVarChar).Value = destinationLinkName;
            cmd.Parameters.Add("@SourceLinkId", SqlDbType.NVarChar, 36).Value = sourceLinkId;
            cmd.Parameters.Add("@DestinationLinkId", SqlDbType.NVarChar, 36).Value = destinationLinkId;
            cmd.Parameters.Add("@DestinationParentId", SqlDbType.NVarChar, 64).Value = destinationParentId;

            cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
            cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

            // Return Parameter.
            SqlParameter outParam;
            outParam = cmd.Parameters.Add("@Result", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("CopyLink", "RESULT = " + result.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            switch ((AssetDbResult)result)
            {
                case AssetDbResult.Success:
                    // All good.
                    break;

                // A missing source asset throws AssetNotFoundInDatabaseException instead of
                // setting the out flag.
                case AssetDbResult.AssetNotFound:
                    // The asset with the given ID was not found.  Perhaps it was deleted?
                    TraceOut("CopyLink", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                // Only linkAlreadyExists is set and the method returns normally.
                case AssetDbResult.ParentNotFound:
                    // Flag for the client.
                    linkAlreadyExists = true;
                    TraceOut("CopyLink", "Asset with that name already exists.", (int)TracePoint.ArchiveDatabase.MethodException);

                    break;

                default:
                    TraceOut("CopyLink", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        public string GetTargetAssetId(string linkAssetId)
        {
            TraceOut("GetTargetAssetId", (int)TracePoint.ArchiveDatabase.MethodEntry);

            // Stays empty unless the Success branch overwrites it. Every other branch throws, so
            // an empty return can only come from the database value itself.
            string targetAssetId = string.Empty;

            SqlCommand cmd = new SqlCommand("arch_GetTargetAssetId");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@LinkAssetId", SqlDbType.NVarChar, 36).Value = linkAssetId;

            // Return Parameter.
            SqlParameter outParam;
            // The output parameter needs an explicit size of 36 so SqlClient can return the full
            // hyphenated GUID text.
            outParam = cmd.Parameters.Add("@TargetAssetId", SqlDbType.NVarChar, 36);
            outParam.Direction = ParameterDirection.Output;

            SqlParameter result;
            result = cmd.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int resultValue = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("GetTargetAssetId", "RESULT = " + resultValue.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            switch ((AssetDbResult)resultValue)
            {
                // If the procedure leaves @TargetAssetId as DBNull, ToString yields an empty
                // string, so the method returns "" rather than throwing.
                case AssetDbResult.Success:
                    // All good.
                    targetAssetId = cmd.Parameters["@TargetAssetId"].Value.ToString();
                    break;

                // A link id the procedure cannot find throws AssetNotFoundInDatabaseException
                // instead of returning an empty id.
                case AssetDbResult.AssetNotFound:
                    // The asset with the given ID was not found.  Perhaps it was deleted?
                    TraceOut("GetTargetAssetId", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("GetTargetAssetId", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
            // Only reached through the Success branch.
            return targetAssetId;
        }

        /// <summary>
        /// Stores a new target id for a link through arch_SetTargetAssetId. It returns nothing on
        /// success and throws for a missing link or any other result.
        /// </summary>
        public void SetTargetAssetId(string linkAssetId, string targetAssetId)
        {
            TraceOut("SetTargetAssetId", (int)TracePoint.ArchiveDatabase.MethodEntry);

            SqlCommand cmd = new SqlCommand("arch_SetTargetAssetId");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@LinkAssetId", SqlDbType.NVarChar, 36).Value = linkAssetId;
            cmd.Parameters.Add("@TargetAssetId", SqlDbType.NVarChar, 36).Value = targetAssetId;

            // Return Parameter.
            SqlParameter result;
            result = cmd.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and do things based on it.
            int resultValue = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("SetTargetAssetId", "RESULT = " + resultValue.ToString(), (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            switch ((AssetDbResult)resultValue)
            {
                case AssetDbResult.Success:
                    // All good.
                    break;

                // Same mapping as GetTargetAssetId: a missing link becomes
                // AssetNotFoundInDatabaseException.
                case AssetDbResult.AssetNotFound:
                    // The asset with the given ID was not found.  Perhaps it was deleted?
                    TraceOut("SetTargetAssetId", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                default:
                    TraceOut("SetTargetAssetId", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }
        
        #endregion

        #region Export Binder/Asset
        /// <summary>
        /// Prepares reading one binder version. It first resolves the version id from a label when
        /// none was given, then calls arch_ReadBinderStart for the version number and in-use state.
        /// When the version has no image data it sets noAssetImageData and skips or ignores those
        /// outputs instead of throwing.
        /// </summary>
        public void ReadBinderStart(string binderId, string label, ref string versionId, out int versionNumber, out bool noAssetImageData, out bool inUse, out string inUseUncPath)
        {
            TraceOut("ReadBinderStart", (int)TracePoint.ArchiveDatabase.MethodEntry);

            // The outputs are given defaults before anything can return early, so every exit
            // leaves them assigned.
            inUse = false;
            inUseUncPath = string.Empty;
            versionNumber = 0;
            // Because versionId is passed by ref, the caller's variable receives the resolved id.
            // A non-empty input comes back unchanged.
            versionId = ResolveVersionId(binderId, label, versionId, out noAssetImageData);

            // Only reached with an empty id after ResolveVersionId has set noAssetImageData. The
            // method then returns with versionNumber 0, inUse false and an empty path.
            if (string.IsNullOrEmpty(versionId)) return;

            SqlCommand cmd = new SqlCommand("arch_ReadBinderStart");
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = binderId;
            cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

            // Return Parameter.
            SqlParameter verNoParam;
            verNoParam = cmd.Parameters.Add("@VersionNumber", SqlDbType.Int);
            verNoParam.Direction = ParameterDirection.Output;

            SqlParameter inUseParam;
            inUseParam = cmd.Parameters.Add("@InUse", SqlDbType.Bit);
            inUseParam.Direction = ParameterDirection.Output;

            SqlParameter pathParam;
            // Up to 1024 characters of path can come back; the output parameter size sets that
            // limit.
            pathParam = cmd.Parameters.Add("@InUseUncPath", SqlDbType.NVarChar, 1024);
            pathParam.Direction = ParameterDirection.Output;

            SqlParameter result;
            result = cmd.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            ExecuteNonQuery(cmd);

            // Look at the stored procedure's Result and throw an exception if something went wrong.
            int resultValue = Convert.ToInt32(cmd.Parameters["@Result"].Value);
            TraceOut("ReadBinderStart", "RESULT = " + resultValue, (int)TracePoint.ArchiveDatabase.PossibleMethodExitData);

            // Only the listed AssetDbResultEx values are handled. Any other result is a database problem.
            switch ((AssetDbResultEx)resultValue)
            {
                case AssetDbResultEx.Success:
                    // Outputs are converted only on Success. A DBNull here would make
                    // Convert.ToInt32 or Convert.ToBoolean throw, while Convert.ToString returns
                    // an empty string.
                    versionNumber = Convert.ToInt32(cmd.Parameters["@VersionNumber"].Value);
                    inUse = Convert.ToBoolean(cmd.Parameters["@InUse"].Value);
                    inUseUncPath = Convert.ToString(cmd.Parameters["@InUseUncPath"].Value);
                    break;

                case AssetDbResultEx.AssetNotFound:
                    TraceOut("ReadBinderStart", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

                // Both codes end the same way: noAssetImageData is set and the other outputs keep
                // their defaults of 0, false and empty.
                case AssetDbResultEx.NoVersionedFileName:
                case AssetDbResultEx.NoFileData:
                    // Not an error condition.
                    noAssetImageData = true;
                    TraceOut("ReadBinderStart", "There is no binder data for this version.", (int)TracePoint.ArchiveDatabase.MethodData);
                    break;

                default:
                    TraceOut("ReadBinderStart", _databaseProblemTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    // Some other error.  (Usually 1 = AD_E_FAIL)
                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
            }
        }

        /// <summary>
        /// Return version from database given label if version Id was not specified,
        /// </summary>
        /// <param name="assetId"> The version's asset id</param>
        /// <param name="label"> The version's label</param>
        /// <param name="versionId">The version id</param>
        /// <param name="noAssetImageData"> Whether the version has no asset image (and thus exported as data only package) </param>
        /// <returns>The versionId</returns>
        private string ResolveVersionId(string assetId, string label, string versionId, out bool noAssetImageData)
        {
            // Defaults to false so a caller-supplied id always reports that image data is
            // expected.
            noAssetImageData = false;
            // A non-empty versionId is returned as is, with no database call.
            if (string.IsNullOrEmpty(versionId))
            {
                // Only the asset ID and label are known.  We need to get the version ID before
                // continuing.
                SqlCommand cmd = new SqlCommand("arch_ResolveVersionId");
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;

                // An empty or null label leaves @Label out of the command entirely, so the
                // procedure uses its own handling for a missing label.
                if (!string.IsNullOrEmpty(label))
                {
                    cmd.Parameters.Add("@Label", SqlDbType.NVarChar, 40).Value = label;
                }

                // Return Parameter.                
                SqlParameter verIdParam;
                // The resolved id comes back as up to 36 characters of text.
                verIdParam = cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36);
                verIdParam.Direction = ParameterDirection.Output;

                ExecuteNonQuery(cmd);

                // DBNull means no version could be resolved for the asset and label, so it is
                // treated as a missing asset.
                if (verIdParam.Value == DBNull.Value)
                {
                    TraceOut("ResolveVersionId", _assetNotFoundInDatabaseTraceMessage, (int)TracePoint.ArchiveDatabase.ArchiveDBDatabaseProblem);

                    throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);
                }

                versionId = verIdParam.Value.ToString();
                // An empty string is distinct from DBNull. It marks a version with no asset data,
                // and ReadBinderStart returns early for it.
                if (versionId.Length == 0)
                {
                    noAssetImageData = true;
                    TraceOut("ResolveVersionId", "There is no asset data for this version.", (int)TracePoint.ArchiveDatabase.MethodData);
                }
            }
            // The result is either the caller's non-empty id, the resolved id, or the empty string
            // that goes with noAssetImageData set to true.
            return versionId;
        }

        #endregion
    }
}
