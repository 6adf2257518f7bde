/*
 * Declares the archive database operations: chunked reading and writing of file and binder images,
 * folder and link creation, and general asset handling. It also covers labels, versions,
 * properties, activity history, working folders, file associations, security descriptors, ad hoc
 * queries and version cleanup. ArchiveSqlServer implements it, and DatabaseManager exposes that
 * instance through its Methods field, which is assigned only when the configured platform is SQL
 * Server and is otherwise left null. Reads and writes are split into start, chunk and
 * complete-or-cancel members that share file or binder and version IDs, so a caller carries the
 * same IDs from the start member through each chunk to the final call. Asset and version IDs
 * appear as Guid in some members and as String in others, so callers convert per member.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TorvaZa.FTAssetCentre.ArchiveCommon; // Need for data structures

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    #region DATABASE METHOD DEFINITIONS

    // This interface is implemented in SqlServer

    public interface IArchiveDB
    {
        #region MS SQL DATABASE METHODS

        // FILE
        void ReadFileChunkStart(String fileId, String label, ref String versionId,
            out Int32 versionNumber, out UInt32 checksumCRC32, out Byte[] checksumSHA1,
            out Int64 fileLength, out Boolean noFileImageData, out Boolean inUse, out String inUseUncPath);

        /// <summary>
        /// ReadFileChunkStart takes a label and returns versionId by ref, together with fileLength,
        /// both checksums and whether image data exists. Its versionId and fileLength drive this
        /// member: each call reads size bytes at offset into the out buffer. For example, a
        /// 100000-byte file read 32768 bytes at a time uses offsets 0, 32768, 65536 and 98304, and
        /// the last piece holds the remaining 1696 bytes. Afterwards, ReadChunkCompleteCheckOut or
        /// ReadChunkCompleteGet takes the same asset and version IDs with the user and comments.
        /// The checkout variant also reports wasAlreadyCheckedOut and checkOutDate.
        /// </summary>
        void ReadFileChunk(String fileId, String versionId, Int32 offset, Int32 size,
            out Byte[] buffer);

        /// <summary>
        /// Unlike ReadFileChunk, this member returns the bytes as its result instead of through an
        /// out parameter. It describes the file group with a DataTable, while WriteFileGroupChunk
        /// and its start and cancel variants describe a group with a Dictionary&lt;Guid, Guid&gt;.
        /// The columns of that table are set by the implementation and its callers, not by this
        /// interface. ReadBinderStart resolves a binder's versionId by ref from a label, in the
        /// same way ReadFileChunkStart does for files.
        /// </summary>
        Byte[] ReadFileGroupChunk(DataTable fileGroupInfo);

        // 11.4	ReadChunkCompleteCheckOut
        void ReadChunkCompleteCheckOut(String assetPath, String assetId, String versionId, String userComments, String user, String fileUncPath, out Boolean wasAlreadyCheckedOut, out DateTime checkOutDate);

        // 11.5	ReadChunkCompleteGet
        void ReadChunkCompleteGet(String assetPath, String assetId, String versionId, String userComments, String user, Boolean writeActionLogEntry);


        #region UNTESTED! (12-16)

        // 12	FILE WRITING
        // 12.1	WriteFileChunkStart
        void WriteFileChunkStart(Guid fileId, Guid versionId, String parentId, String fileName, Boolean checkIfAssetNameAlreadyExists, out Boolean assetNameAlreadyExists);

        // 12.2	WriteFileChunkStartAddNewVersion
        void WriteFileChunkStartAddNewVersion(String fileId, String versionId, String user, String fileUncPath, out Boolean fileAlreadyCheckedOut, out DateTime checkOutDate);

        // 12.3	WriteFileChunkStartPromote
        void WriteFileChunkStartPromote(String fileId, String sourceVersionId, String destinationVersionId, String user, out String fileName, out Byte[] sourceChecksumSHA1, out Int64 sourceFileLength, out String sourceVersionNumber, out Boolean fileAlreadyCheckedOut, out Boolean noFileImageData, out DateTime checkOutDate);

        // 12.5	WriteFileChunk
        void WriteFileChunk(Guid fileId, Guid versionId, Int32 offset, Byte[] buffer);

        // 12.6	WriteFileChunkCancel
        void WriteFileChunkCancel(Guid fileId, String versionId);

		// 12.7	WriteFileChunkCancelAndUndoCheckOut
        void WriteFileChunkCancelAndUndoCheckOut(String fileId, String versionId);
        
		// 13	FILE COMPLETED WRITING METHODS
        // 13.1	WriteFileChunkCompleteAdd
        void WriteFileChunkCompleteAdd(String parentAssetPath, String fileId, String versionId, String parentId, String fileName, String assetDesc, Int64 fileLength, Byte[] fileChecksumSHA1, String user, String userComments, out Boolean assetNameAlreadyExists);

        // 13.2	WriteFileChunkCompleteAddNewVersion
        void WriteFileChunkCompleteAddNewVersion(String assetPath, String fileId, String versionId, Int64 fileLength, Byte[] fileChecksumSHA1, String user, String userComments, out int versionNumber);

        // 13.3	WriteFileChunkCompleteCheckIn
        void WriteFileChunkCompleteCheckIn(String assetPath, String fileId, String versionId, Int64 fileLength, Byte[] fileChecksumSHA1, String user, String userComments, Boolean keepCheckedOut, out int versionNumber);

        // 13.4	WriteFileChunkCompleteCopy
        void WriteFileChunkCompleteCopy(String sourceAssetPath, String destinationAssetPath, String sourceFileName, String destinationFileName, String sourceFileId, String sourceVersionId, String destinationFileId, String destinationVersionId, String destinationParentId, Int64 fileLength, Byte[] fileChecksumSHA1, String user, String userComments, out Boolean assetNameAlreadyExists);

        // 13.5	WriteFileChunkCompletePromote
        void WriteFileChunkCompletePromote(String assetPath, String fileId, String sourceVersionId, String destinationVersionId, Int64 fileLength, Byte[] fileChecksumSHA1, String user, String userComments, out String destinationVersionNumber);

        // 14 BINDER METHODS

        // 14.1	WriteFileGroupChunkStart
        void WriteFileGroupChunkStart(Dictionary<Guid, Guid> fileGroupInfo, String parentId, String binderName, Boolean checkIfAssetNameAlreadyExists, out Boolean assetNameAlreadyExists);
        
		// 14.2	WriteFileGroupChunkStartWithCheckOut
        void WriteFileGroupChunkStartWithCheckOut(Dictionary<Guid, Guid> fileGroupInfo, String assetId, String user, String uncPath, String checkForAssetImageDataVersionId, out Boolean assetAlreadyCheckedOut, out DateTime checkOutDate, out Boolean noAssetImageDataForVersion);
		
        // 14.3	WriteFileGroupChunk
        void WriteFileGroupChunk(Dictionary<Guid, Guid> fileGroupInfo, Byte[] fileGroupBuffer);
        
		// 14.4	WriteFileGroupChunkCancel
        void WriteFileGroupChunkCancel(Dictionary<Guid, Guid> fileGroupInfo);

		// 14.5	WriteFileGroupChunkCancelAndUndoCheckOut
        void WriteFileGroupChunkCancelAndUndoCheckOut(Dictionary<Guid, Guid> fileGroupInfo);
		
        // 15	BINDER COMPLETED WRITING METHODS
        // 15.1	WriteBinderChunkCompleteAdd
        void WriteBinderChunkCompleteAdd(String parentAssetPath, Guid binderId, Guid versionId, String parentId, String binderAssetName, String assetDesc, DataSet dsBinderInfo, String user, String userComments, out Boolean assetNameAlreadyExists);

        // 15.2	WriteBinderChunkCompleteAddNewVersionCheckInPromote
        void WriteBinderChunkCompleteAddNewVersionCheckInPromote(WriteBinderChunkCompleteOperationType operationType, String assetPath, Guid assetId, Guid sourceVersionId, Guid destinationVersionId, DataSet dsBinderInfo, String user, String userComments, Boolean keepCheckedOut, out int promoteSourceVersionNumber, out int versionNumber);

        // 15.3	WriteBinderChunkCompleteCopy
        void WriteBinderChunkCompleteCopy(String sourceAssetPath, String destinationAssetPath, String sourceBinderName, String destinationBinderName, Guid sourceBinderId, Guid sourceVersionId, Guid destinationBinderId, Guid destinationVersionId, String destinationParentId, DataSet dsBinderInfo, String user, String userComments, out Boolean assetNameAlreadyExists);

        #endregion

        // 17	FOLDER ADD, COPY, MOVE METHODS
        // 17.1	AddFolder
        void AddFolder(String parentPath, String folderId, String parentId, String folderName, String assetDesc, String user, String userComments, out Boolean folderAlreadyExists);
        
		// 17.2	CopyFolder
        void CopyFolder(String sourceAssetPath, String destinationAssetPath, String sourceFolderName, String destinationFolderName, String sourceFolderId, String destinationFolderId, String destinationParentId, String user, String userComments, out Boolean folderAlreadyExists);
        
		// 18	LINK ADD, COPY, MOVE METHODS
        // 18.1	AddLink
        void AddLink(String parentPath, String linkId, String parentId, String linkName, String assetDesc, String targetAssetId, String user, String userComments, out Boolean linkAlreadyExists);
        
		// 18.2	CopyLink
        void CopyLink(String sourceAssetPath, String destinationAssetPath, String sourceLinkName, String destinationLinkName, String sourceLinkId, String destinationLinkId, String destinationParentId, String user, String userComments, out Boolean linkAlreadyExists);

        // 18.3	SetTargetAssetId, GetTargetAssetId

        String GetTargetAssetId(String linkAssetId);
        /// <summary>
        /// AddLink takes a targetAssetId when a link is added. This setter and GetTargetAssetId
        /// above are keyed by the link's own asset ID and carry the target as a String, matching
        /// AddLink's parameters rather than a Guid.
        /// </summary>
        void SetTargetAssetId(String linkAssetId, String targetAssetId);

        #region UNTESTED! (19-23)
        // 19	BINDER METHODS
        // 19.1	ReadBinderStart
        void ReadBinderStart(String binderId, String label, ref String versionId, out Int32 versionNumber, out Boolean noAssetImageData, out Boolean inUse, out String inUseUncPath);
        
        // 19.2	GetBinderContent
        DataTable GetBinderContent(String assetId, Guid versionId, Boolean includeExpandedInfo);

        // 20	PROPERTY METHODS
        // 20.2	SaveAssetProperties
        DateTime SaveAssetProperties(DataTable dtAssetPropertyData);



		// 21	CHECKSUM METHODS
        // 21.1	GetFileChecksums
        Boolean GetFileChecksums(String fileId, String versionId, out UInt32 checksumCRC32, out Byte[] checksumSHA1);

        // 22	GENERAL ASSET METHODS
        // 22.1	GetAssetStateInUseInfo
        void GetAssetStateInUseInfo(String assetId, out String currentVersionId, out Int32 currentVersionNumber, out Boolean inUse, out String inUseuser, out String inUseUncPath, out String assetName);
        
		// 22.2	Move
        void Move(String sourceAssetPath, String destinationAssetPath, String assetId, String destinationParentId, String user, String userComments, out Boolean assetNameAlreadyExists);
        
		// 22.3	Rename
        void Rename(String assetId, String assetParentPath, String newAssetName, String user, String userComments, out Guid assetTypeId, out String oldAssetName, out Boolean fileAlreadyCheckedOut, out Boolean assetNameAlreadyExists);
        
		// 22.5	GetAssetDescription
        String GetAssetDescription(String assetId);
        
		// 22.6	SetAssetDescription
        void SetAssetDescription(String assetId, String assetDesc, String user, out String oldDescription);

		// 22.7	DeleteAsset
        void DeleteAsset(Guid assetTypeId, String parentAssetPath, String assetId, String user, String userComments);
		
        // 22.9	UndoCheckOut
        void UndoCheckOut(String assetPath, String assetId, String userComments, String user);
        // Amended for LATEST_ONLY; * Start *
        void StoreLatestVersionOnly(String assetId, String assetPath, Boolean flag, String user);

        // 22.11	Pin
        void Pin(String assetPath, String assetId, String versionId, String user, String userComments, out String versionNumber, out bool noAssetImageData);
        
		// 22.12	UnPin
        void UnPin(String assetPath, String assetId, String user, String userComments, out String versionNumber);
	
		// 23	SECURITY, LABEL AND OTHER METHODS
        // 23.1	AddLabel
        Boolean AddLabel(DataTable assetInfo, String label, String user, String userComments, Boolean replaceSameLabel);
        
		// 23.2	RemoveLabel
        Boolean RemoveLabel(DataTable assetInfo, String label, String user, String userComments);
        
		// 23.3	GetItemLabels
        DataSet GetItemLabels(String assetId);
        
		// 23.4	GetVersions
        DataTable GetVersions(String assetId);
        
		// 23.5	GetAssetActivityLogHistory
        DataTable GetAssetActivityLogHistory(Guid assetTypeId, String assetId, Int32 recordCount, Boolean versionActivitiesOnly, ref Int64 lastId);

        // 23.5b GetAssetActivityLogHistoryFiltered 
        DataTable GetAssetActivityLogHistory(Guid assetTypeId, String assetId, Int32 recordCount, DateTime fromDate, DateTime toDate, Boolean versionActivitiesOnly, ref Int64 lastId);//RTC#125149
        
		// 23.7	GetWorkingFolderInfo
        void GetWorkingFolderInfo(String containerAssetId, String user, String computerName, out String systemWorkingFolder, out String personalWorkingFolder);
        
		// 23.8	SetWorkingFolder
        void SetWorkingFolder(String containerAssetId, String user, String computerName, String workingFolder);
        
		// 23.9	DeleteWorkingFolder
        void DeleteWorkingFolder(String containerAssetId, String user, String computerName, out String workingFolder);
        
		// 23.10	SetFileAssociation
        void SetFileAssociation(String extension, String user, String applicationExe, String applicationName, Boolean autoCheckIn, FileAssociationMonitorTypes monitorType, String commandArgument);
        
		// 23.11	DeleteFileAssociation
        void DeleteFileAssociation(String extension, String user, out String applicationExe, out String applicationName, out Boolean autoCheckIn, out FileAssociationMonitorTypes monitorType, out String commandArgument);

        // 23.12	GetFileAssociation
        void GetFileAssociation(String extension, ref String user, out String applicationExe, out String applicationName, out Boolean autoCheckIn, out FileAssociationMonitorTypes monitorType, out String commandArgument);

        // 23.13	GetFileAssociationList
        DataTable GetFileAssociationList(String user);

        // 23.14 Get/SetMonitorPollRate
        Int32 GetMonitorPollRate();
        /// <summary>
        /// Paired with GetMonitorPollRate above, the rate is a plain Int32. The signature gives no
        /// unit, so the unit and any allowed range are fixed by the implementation, not by this
        /// interface.
        /// </summary>
        void SetMonitorPollRate(Int32 pollRate);

        // 24	GET SECURABLE METHODS
        // 24.1	GetAsset
        DataSet GetAsset(String assetId);
        
		// 24.2	GetAssetChildren
        DataSet GetAssetChildren(String assetId);
        
		// 24.3	GetAllAssetData
        DataSet GetAllAssetData(String user, String computer, Boolean schemaOnly);
            
		// 24.4	Get/Set/DeleteAssetSecurityDescriptor
        Byte[] GetAssetSecurityDescriptor(String assetId);
        /// <summary>
        /// The descriptor goes in as a String, but GetAssetSecurityDescriptor returns it as a
        /// Byte[]. The interface does not state how the two forms correspond, so callers must
        /// convert between them themselves.
        /// </summary>
        void SaveAssetSecurityDescriptor(String assetId, String securityDescriptor);

        // 25	COMPLIANCE METHODS
        // 25.1	GetAssetPropertyValue
        DataTable GetAssetPropertyValue(String assetId, String propertyId);

        // 25.2	GetAssetProperties
        DataTable GetAssetProperties(String assetId);
        
		// 25.3	GetAssetVersionedProperties
        DataTable GetAssetVersionedProperties(String assetId, Guid versionId);

        // 25.5	GetAssetCountTotal
        int GetAssetCountTotal();
        
		// 25.6	GetAssetTypeCounts
        DataTable GetAssetTypeCounts();
        
		// 26	SECURITY, LABEL AND OTHER QUERY METHODS
        // 26.1	GetDistinctLabels
        DataTable GetDistinctLabels();
        
		// 26.2	GetDistinctUsers
        DataTable GetDistinctUsers(String dataSourceTable);
        
		// 26.3	ExecuteCustomSearchQuery
        DataTable ExecuteCustomSearchQuery(String queryString);
        
		// 26.5	GenerateQueryFromDataSet
        String GenerateQueryFromDataSet(DataSet dsQueryData, Boolean isCountQueryType, String dataSourceName, Boolean useRowCountLimit, Int32 maxRowsReturned, Double utcOffsetMinutes);

        // 31	CLEANUP
        // 31.1	GetDatabaseInformationStatistics
        void GetDatabaseInformationStatistics(out String databaseVersion, out Double databaseSize, out Double databaseUnallocatedSpace, out Double fileImageTableSize, out Double activityLogSize);
        
		// 31.2	GetValidCleanupAssetVersionInfo
        DataTable GetValidCleanupAssetVersionInfo(String assetId, Boolean deleteLabels, out Int32 deletableLabels);
        
		// 31.3	GetDeleteAssetVersionsInfo
        DataTable GetDeleteAssetVersionsInfo(String assetId, Int32 beginVersionNumber, Int32 endVersionNumber, Boolean deleteLabels);

        // 31.3b GetDeleteAssetVersionsInfo
        DataTable GetDeleteAssetVersionsInfo(String assetId, DateTime beginCreateDate, DateTime endCreateDate, Int32 minNumberVersionsToKeep, Boolean deleteLabels);

        // 31.4	DeleteAssetVersion
        FileCleanupFailedReason DeleteAssetVersion(String assetId, String versionId);

        #endregion

		// 31.6	DeleteBinderItemVersion
        FileCleanupFailedReason DeleteBinderItemVersion(string contentItemId, string contentItemVersionId);
        /// <summary>
        /// Takes the same content-item and version ID pair as DeleteBinderItemVersion and returns a
        /// DataTable. In the shown implementation, DeleteBinderItemVersion and
        /// UpdateBinderStateToDeleted map a procedure result of 0 to NotFailed and 1 to
        /// FileStillCheckedOut, and throw AosDatabaseProblemException for any other code. Both of
        /// their IDs are sent as 36-character NVarChar values, the length of a hyphenated GUID
        /// string.
        /// </summary>
        DataTable GetContainItemBinders(string contentItemId, string contentItemVersionId);

        // 31.7	UpdateBinderStateToDeleted
        FileCleanupFailedReason UpdateBinderStateToDeleted(string assetId, string versionId);
	
        #endregion
    }

    #endregion
}
