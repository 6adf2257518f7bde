namespace TorvaZa.FTAssetCentre.ArchiveService
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using TorvaZa.FTAssetCentre.ArchiveCommon;
    using TorvaZa.FTAssetCentre.ArchiveDatabase;
    using TorvaZa.FactoryTalk.TraceDiagnostics;
    using TorvaZa.FTAssetCentre.Common;

    // Override MarshalByRefObject so that the administration tool can gain access to the ArchiveService class 
    // remotely at runtime.
    [Serializable]
    public class ArchService : MarshalByRefObject, IArchiveService
    {
        /// <summary>
        /// Every public member forwards to this one object. Only the constructor sets it, and
        /// nothing here replaces it. The class holds no other state, so nothing about a transfer in
        /// progress is kept here between a Start, a chunk and a Complete call; any such state lives
        /// behind this reference. The class derives from MarshalByRefObject without overriding
        /// InitializeLifetimeService, so a remote proxy to it follows the default remoting lease.
        /// </summary>
        private IArchiveDB _archiveDatabase;

        /// <summary>
        /// Constructor to create database connection or get singleton database connection.
        /// </summary>
        public ArchService()
        {
            // Each construction builds a new DatabaseManager, and only its Methods value is kept.
            // The manager itself is not stored, so nothing here holds it beyond this constructor.
            DatabaseManager dm = new DatabaseManager();
            // An exception thrown while building the manager or reading Methods leaves the
            // constructor, so no instance is handed out without a database object. If Methods
            // yields null, the constructor still succeeds and every later call throws
            // NullReferenceException.
            this._archiveDatabase = dm.Methods;      
        }

        /// <summary>
        /// Gets the file checksums for the specified file and version id.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="checksumCRC32">The checksum CRC32.</param>
        /// <param name="checksumSHA1">The checksum SHA1.</param>
        /// <returns>Return true if found, otherwise false.</returns>
        public bool GetFileChecksums(string fileId, string versionId, out uint checksumCRC32, out byte[] checksumSHA1)
        {            
            // The bool and both out values come back exactly as the database call sets them.
            // Because the callee's parameters are out, they are always assigned on a normal
            // return. If the call throws, the caller receives neither checksum.
            return this._archiveDatabase.GetFileChecksums(fileId, versionId, out checksumCRC32, out checksumSHA1);
        }        

        /// <summary>
        /// Readfiles the chunk start.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="label">The label.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="versionNumber">The version number.</param>
        /// <param name="checksumCRC32">The checksum CRC32.</param>
        /// <param name="checksumSHA1">The checksum SHA1.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="noFileImageData">if set to <c>true</c> [no file image data].</param>
        /// <param name="inUse">if set to <c>true</c> [in use].</param>
        /// <param name="inUseUncPath">The in use unc path.</param>
        public void ReadFileChunkStart(string fileId, string label, ref string versionId, out int versionNumber, out uint checksumCRC32, out byte[] checksumSHA1, out long fileLength, out bool noFileImageData, out bool inUse, out string inUseUncPath)
        {            
            // versionId is ref, not out. The caller's value together with label goes into the
            // database call, and whatever that call leaves in versionId is what the caller sees
            // afterwards. The remaining eight values are out and are assigned only on a normal
            // return.
            this._archiveDatabase.ReadFileChunkStart(fileId, label, ref versionId, out versionNumber, out checksumCRC32, out checksumSHA1, out fileLength, out noFileImageData, out inUse, out inUseUncPath);
        }

        /// <summary>
        /// Readfiles the chunk.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="buffer">The buffer.</param>
        public void ReadFileChunk(string fileId, string versionId, int offset, int size, out byte[] buffer)
        {            
            // offset and size are int, while ReadFileChunkStart reports fileLength as long. A
            // chunked read through this method can therefore start no further in than offset
            // 2,147,483,647, and buffer is whatever the database call hands back for that range.
            this._archiveDatabase.ReadFileChunk(fileId, versionId, offset, size, out buffer);
        }

        /// <summary>
        /// Send ArchiveDatabaseService to read the chunk completion.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="user">The user.</param>
        /// <param name="writeActionLogEntry">if set to <c>true</c> [write action log entry].</param>
        public void ReadChunkCompleteGet(string assetPath, string assetId, string versionId, string userComments, string user, bool writeActionLogEntry)
        {           
            // This is the closing call of a read sequence. The class does not check that a Start
            // or chunk call came before it, because no per-transfer state is held here.
            this._archiveDatabase.ReadChunkCompleteGet(assetPath, assetId, versionId, userComments, user, writeActionLogEntry);
        }

        /// <summary>
        /// ArchiveService read method for the whole file group, per currently 3 parts (DSN file, FTAView app file and FTAView package file).
        /// </summary>
        /// <param name="fileGroupInfo">It is used to store the assetpath and versionid of each asset (3 in total).</param>
        /// <returns>Return the file group buffer used for sending to Client.</returns>
        public byte[] ReadFileGroupChunk(DataTable fileGroupInfo)
        {
            // Load the file group data.
            return this._archiveDatabase.ReadFileGroupChunk(fileGroupInfo);
        }

        /// <summary>
        /// Writes the file chunk start.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="checkIfAssetNameAlreadyExists">if set to <c>true</c> [check if asset name already exists].</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteFileChunkStart(Guid fileId, Guid versionId, string parentId, string fileName, bool checkIfAssetNameAlreadyExists, out bool assetNameAlreadyExists)
        {            
            // fileId and versionId are Guid here, but the Complete and cancel-with-undo calls take
            // the same ids as strings. A caller moving through one upload converts between the two
            // forms.
            this._archiveDatabase.WriteFileChunkStart(fileId, versionId, parentId, fileName, checkIfAssetNameAlreadyExists, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Writes the file chunk.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="buffer">The buffer.</param>
        public void WriteFileChunk(Guid fileId, Guid versionId, int offset, byte[] buffer)
        {            
            // There is no range check on offset or buffer at this level. With an int offset, the
            // highest start position one chunk can name is 2,147,483,647.
            this._archiveDatabase.WriteFileChunk(fileId, versionId, offset, buffer);
        }

        /// <summary>
        /// Writes the file chunk cancel.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        public void WriteFileChunkCancel(Guid fileId, string versionId)
        {            
            // The parameter types are mixed: fileId is Guid, while versionId is a string.
            this._archiveDatabase.WriteFileChunkCancel(fileId, versionId);
        }

        /// <summary>
        /// Writes the file chunk cancel and undo checkout.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        public void WriteFileChunkCancelAndUndoCheckOut(string fileId, string versionId)
        {           
            // Both ids are strings here, unlike the Guid ids taken by WriteFileChunkStart.
            this._archiveDatabase.WriteFileChunkCancelAndUndoCheckOut(fileId, versionId);
        }

        /// <summary>
        /// Writes the file chunk complete add.
        /// </summary>
        /// <param name="parentAssetPath">The parent asset path.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="assetDesc">The asset desc.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="fileChecksumSHA1">The file checksum SHA1.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteFileChunkCompleteAdd(string parentAssetPath, string fileId, string versionId, string parentId, string fileName, string assetDesc, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out bool assetNameAlreadyExists)
        {            
            // Nothing is computed from the written chunks in this class. fileLength and
            // fileChecksumSHA1 reach the database exactly as the caller supplied them.
            // assetNameAlreadyExists is assigned on a normal return.
            this._archiveDatabase.WriteFileChunkCompleteAdd(parentAssetPath, fileId, versionId, parentId, fileName, assetDesc, fileLength, fileChecksumSHA1, user, userComments, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Writes the file chunk complete copy.
        /// </summary>
        /// <param name="sourceAssetPath">The source asset path.</param>
        /// <param name="destinationAssetPath">The destination asset path.</param>
        /// <param name="sourceFileName">Name of the source file.</param>
        /// <param name="destinationFileName">Name of the destination file.</param>
        /// <param name="sourceFileId">The source file id.</param>
        /// <param name="sourceVersionId">The source version id.</param>
        /// <param name="destinationFileId">The destination file id.</param>
        /// <param name="destinationVersionId">The destination version id.</param>
        /// <param name="destinationParentId">The destination parent id.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="fileChecksumSHA1">The file checksum SHA1.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteFileChunkCompleteCopy(string sourceAssetPath, string destinationAssetPath, string sourceFileName, string destinationFileName, string sourceFileId, string sourceVersionId, string destinationFileId, string destinationVersionId, string destinationParentId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out bool assetNameAlreadyExists)
        {            
            // All fourteen arguments pass through unchanged. Source and destination ids are
            // strings here, while the binder copy takes Guid ids.
            this._archiveDatabase.WriteFileChunkCompleteCopy(sourceAssetPath, destinationAssetPath, sourceFileName, destinationFileName, sourceFileId, sourceVersionId, destinationFileId, destinationVersionId, destinationParentId, fileLength, fileChecksumSHA1, user, userComments, out assetNameAlreadyExists);
        }

        /// <summary>
        /// ArchiveService method to writes an entire FTAView group by its parts (includes: DSN file, FTAView app file and FTAView package file).
        /// </summary>
        /// <param name="fileGroupInfo">The binder asset file group info.</param>
        /// <param name="parentId">The parent Guid used by database add methods.</param>
        /// <param name="binderName">The binder name that the file are to contains.</param>
        /// <param name="checkIfAssetNameAlreadyExists">if set to <c>true</c> [check if asset name already exists].</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteFileGroupChunkStart(Dictionary<Guid, Guid> fileGroupInfo, string parentId, string binderName, bool checkIfAssetNameAlreadyExists, out bool assetNameAlreadyExists)
        {            
            // fileGroupInfo is a Dictionary, so each key Guid can appear only once. On the
            // caller's side, Add throws ArgumentException for a repeated key, while the indexer
            // silently overwrites the earlier value.
            this._archiveDatabase.WriteFileGroupChunkStart(fileGroupInfo, parentId, binderName, checkIfAssetNameAlreadyExists, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Writes the file group chunk start with check out.
        /// </summary>
        /// <param name="fileGroupInfo">The file group info.</param>
        /// <param name="assetId">The parent (binder) asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="uncPath">The UNC path.</param>
        /// <param name="checkForAssetImageDataVersionId">The check for asset image data version id (each binder can store in 1 version only, but versions count using support is unlimited. 
        /// So this is the main version that should checkout if this is specified).</param>
        /// <param name="assetAlreadyCheckedOut">if set to <c>true</c> [asset already checked out].</param>
        /// <param name="checkOutDate">The check out date.</param>
        /// <param name="noAssetImageDataForVersion">if set to <c>true</c> [no asset image data for version] .</param>
        public void WriteFileGroupChunkStartWithCheckOut(Dictionary<Guid, Guid> fileGroupInfo, string assetId, string user, string uncPath, string checkForAssetImageDataVersionId, out bool assetAlreadyCheckedOut, out DateTime checkOutDate, out bool noAssetImageDataForVersion)
        {           
            // This call returns three out values. If it throws, the caller gets no checkOutDate or
            // flags.
            this._archiveDatabase.WriteFileGroupChunkStartWithCheckOut(fileGroupInfo, assetId, user, uncPath, checkForAssetImageDataVersionId, out assetAlreadyCheckedOut, out checkOutDate, out noAssetImageDataForVersion);
        }

        /// <summary>
        /// Writes the file group chunk.
        /// </summary>
        /// <param name="fileGroupInfo">The file group info.</param>
        /// <param name="fileGroupBuffer">The file group buffer.</param>
        public void WriteFileGroupChunk(Dictionary<Guid, Guid> fileGroupInfo, byte[] fileGroupBuffer)
        {            
            // Unlike WriteFileChunk, this call takes no offset. Each call passes one buffer
            // together with the group dictionary, and nothing here splits or positions it.
            this._archiveDatabase.WriteFileGroupChunk(fileGroupInfo, fileGroupBuffer);
        }

        /// <summary>
        /// Writes the file group chunk cancel.
        /// </summary>
        /// <param name="fileGroupInfo">The file group info.</param>
        public void WriteFileGroupChunkCancel(Dictionary<Guid, Guid> fileGroupInfo)
        {
            // Only the dictionary identifies what is cancelled, so the caller passes the same
            // key/value pairs it started with.
            this._archiveDatabase.WriteFileGroupChunkCancel(fileGroupInfo);
        }

        /// <summary>
        /// Writes the file group chunk cancel and undo check out.
        /// </summary>
        /// <param name="fileGroupInfo">The file group info.</param>
        public void WriteFileGroupChunkCancelAndUndoCheckOut(Dictionary<Guid, Guid> fileGroupInfo)
        {          
            // This takes the same single argument as WriteFileGroupChunkCancel. The two differ
            // only in which database method receives it.
            this._archiveDatabase.WriteFileGroupChunkCancelAndUndoCheckOut(fileGroupInfo);
        }

        /// <summary>
        /// Writes the binder chunk complete add.
        /// </summary>
        /// <param name="parentAssetPath">The parent asset path.</param>
        /// <param name="binderId">The binder id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="binderAssetName">Name of the binder asset.</param>
        /// <param name="assetDesc">The asset desc.</param>
        /// <param name="dsBinderInfo">The ds binder info.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteBinderChunkCompleteAdd(string parentAssetPath, Guid binderId, Guid versionId, string parentId, string binderAssetName, string assetDesc, DataSet dsBinderInfo, string user, string userComments, out bool assetNameAlreadyExists)
        {
           // dsBinderInfo is passed through as the caller built it. Nothing here reads or
           // validates the DataSet.
           this._archiveDatabase.WriteBinderChunkCompleteAdd(parentAssetPath, binderId, versionId, parentId, binderAssetName, assetDesc, dsBinderInfo, user, userComments, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Writes the binder chunk complete add new version check in promote.
        /// </summary>
        /// <param name="operationType">The promotion operation type.</param>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="sourceVersionId">The source version id.</param>
        /// <param name="destinationVersionId">The destination version id.</param>
        /// <param name="dsBinderInfo">The dataset of binder content info.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="keepCheckedOut">if set to <c>true</c> [keep checked out].</param>
        /// <param name="promoteSourceVersionNumber">The promote source version number.</param>
        /// <param name="versionNumber">The destination new version number when adding new version check in.</param>
        public void WriteBinderChunkCompleteAddNewVersionCheckInPromote(
            WriteBinderChunkCompleteOperationType operationType, 
            string assetPath, 
            Guid assetId, 
            Guid sourceVersionId, 
            Guid destinationVersionId,
            DataSet dsBinderInfo,
            string user,
            string userComments,
            bool keepCheckedOut,
            out int promoteSourceVersionNumber,
            out int versionNumber)
        {
            // One entry point serves several kinds of completion. operationType is forwarded
            // unchanged. Both version numbers are out, so they are assigned on every normal
            // return, even for operation types where one of them carries no meaning to the caller.
            this._archiveDatabase.WriteBinderChunkCompleteAddNewVersionCheckInPromote(operationType, assetPath, assetId, sourceVersionId, destinationVersionId, dsBinderInfo, user, userComments, keepCheckedOut, out promoteSourceVersionNumber, out versionNumber);
        }

        /// <summary>
        /// Writes the binder chunk complete copy.
        /// </summary>
        /// <param name="sourceAssetPath">The source asset path.</param>
        /// <param name="destinationAssetPath">The destination asset path.</param>
        /// <param name="sourceBinderName">Name of the source binder.</param>
        /// <param name="destinationBinderName">Name of the destination binder.</param>
        /// <param name="sourceBinderId">The source binder id.</param>
        /// <param name="sourceVersionId">The source version id.</param>
        /// <param name="destinationBinderId">The destination binder id.</param>
        /// <param name="destinationVersionId">The destination version id.</param>
        /// <param name="destinationParentId">The destination parent id.</param>
        /// <param name="dsBinderInfo">The ds binder info.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void WriteBinderChunkCompleteCopy(string sourceAssetPath, string destinationAssetPath, string sourceBinderName, string destinationBinderName, Guid sourceBinderId, Guid sourceVersionId, Guid destinationBinderId, Guid destinationVersionId, string destinationParentId, DataSet dsBinderInfo, string user, string userComments, out bool assetNameAlreadyExists)
        {            
            this._archiveDatabase.WriteBinderChunkCompleteCopy(sourceAssetPath, destinationAssetPath, sourceBinderName, destinationBinderName, sourceBinderId, sourceVersionId, destinationBinderId, destinationVersionId, destinationParentId, dsBinderInfo, user, userComments, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Renames the specified asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="assetParentPath">The asset parent path.</param>
        /// <param name="newAssetName">The new name of the asset.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetTypeId">The asset type id.</param>
        /// <param name="oldAssetName">The old name.</param>
        /// <param name="fileAlreadyCheckedOut">if set to <c>true</c> [file already checked out].</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void Rename(string assetId, string assetParentPath, string newAssetName, string user, string userComments, out Guid assetTypeId, out string oldAssetName, out bool fileAlreadyCheckedOut, out bool assetNameAlreadyExists)
        {
            // All four results are out and come from the database call. The two flags and
            // oldAssetName are the caller's only signal of what happened.
            this._archiveDatabase.Rename(assetId, assetParentPath, newAssetName, user, userComments, out assetTypeId, out oldAssetName, out fileAlreadyCheckedOut, out assetNameAlreadyExists);    
        }

        /// <summary>
        /// Gets the description of the specified asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>The description of the specified asset.</returns>
        public string GetAssetDescription(string assetId)
        {
            return this._archiveDatabase.GetAssetDescription(assetId);
        }

        /// <summary>
        /// Sets the description for the specified asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="assetDesc">The asset description.</param>
        /// <param name="user">The user.</param>
        /// <param name="oldDescription">The old description.</param>
        public void SetAssetDescription(string assetId, string assetDesc, string user, out string oldDescription)
        {
            // The description before the change is returned through oldDescription on a normal
            // return.
            this._archiveDatabase.SetAssetDescription(assetId, assetDesc, user, out oldDescription);
        }

        /// <summary>
        /// Forces the specified asset to store only its latest version if the value is true.
        /// </summary>
        /// <param name="assetId">The asset Id.</param>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="isStoreLatestOnly">If the specified asset only stores its latest version the value is true, otherwise it is false.</param>
        /// <param name="user">The user</param>
        public void StoreLatestVersionOnly(string assetId, string assetPath, bool isStoreLatestOnly, string user)
        {
            // isStoreLatestOnly is forwarded unchanged, whether it is true or false.
            this._archiveDatabase.StoreLatestVersionOnly(assetId, assetPath, isStoreLatestOnly, user);
        }

        /// <summary>
        /// Adds a new folder.
        /// </summary>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <param name="assetDesc">The asset desc.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="folderAlreadyExists">if set to <c>true</c> [folder already exists].</param>
        public void AddFolder(string parentPath, string folderId, string parentId, string folderName, string assetDesc, string user, string userComments, out bool folderAlreadyExists)
        {
            // All ids here are strings. folderAlreadyExists is the caller's only report of a name
            // clash.
            this._archiveDatabase.AddFolder(parentPath, folderId, parentId, folderName, assetDesc, user, userComments, out folderAlreadyExists);
        }

        /// <summary>
        /// Copies the folder.
        /// </summary>
        /// <param name="sourceAssetPath">The source asset path.</param>
        /// <param name="destinationAssetPath">The destination asset path.</param>
        /// <param name="sourceFolderName">Name of the source folder.</param>
        /// <param name="destinationFolderName">Name of the destination folder.</param>
        /// <param name="sourceFolderId">The source folder id.</param>
        /// <param name="destinationFolderId">The destination folder id.</param>
        /// <param name="destinationParentId">The destination parent id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="folderAlreadyExists">if set to <c>true</c> [folder already exists].</param>
        public void CopyFolder(string sourceAssetPath, string destinationAssetPath, string sourceFolderName, string destinationFolderName, string sourceFolderId, string destinationFolderId, string destinationParentId, string user, string userComments, out bool folderAlreadyExists)
        {
            // Source and destination folder ids, names and paths are passed separately. Nothing
            // here derives one from another.
            this._archiveDatabase.CopyFolder(sourceAssetPath, destinationAssetPath, sourceFolderName, destinationFolderName, sourceFolderId, destinationFolderId, destinationParentId, user, userComments, out folderAlreadyExists);
        }

        /// <summary>
        /// Adds a new link.
        /// </summary>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="linkId">The link id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="linkName">Name of the link.</param>
        /// <param name="assetDesc">The asset desc.</param>
        /// <param name="targetAssetId">The target asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="linkAlreadyExists">if set to <c>true</c> [link already exists].</param>
        public void AddLink(string parentPath, string linkId, string parentId, string linkName, string assetDesc, string targetAssetId, string user, string userComments, out bool linkAlreadyExists)
        {
            // targetAssetId is stored as given. Nothing here checks that it names an existing
            // asset.
            this._archiveDatabase.AddLink(parentPath, linkId, parentId, linkName, assetDesc, targetAssetId, user, userComments, out linkAlreadyExists);
        }

        /// <summary>
        /// Copies the link.
        /// </summary>
        /// <param name="sourceAssetPath">The source asset path.</param>
        /// <param name="destinationAssetPath">The destination asset path.</param>
        /// <param name="sourceLinkName">Name of the source link.</param>
        /// <param name="destinationLinkName">Name of the destination link.</param>
        /// <param name="sourceLinkId">The source link id.</param>
        /// <param name="destinationLinkId">The destination link id.</param>
        /// <param name="destinationParentId">The destination parent id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="linkAlreadyExists">if set to <c>true</c> [link already exists].</param>
        public void CopyLink(string sourceAssetPath, string destinationAssetPath, string sourceLinkName, string destinationLinkName, string sourceLinkId, string destinationLinkId, string destinationParentId, string user, string userComments, out bool linkAlreadyExists)
        {
             // These arguments follow the same shape as CopyFolder, with link ids in place of
             // folder ids.
             this._archiveDatabase.CopyLink(sourceAssetPath, destinationAssetPath, sourceLinkName, destinationLinkName, sourceLinkId, destinationLinkId, destinationParentId, user, userComments, out linkAlreadyExists);
        }

        /// <summary>
        /// Gets the target asset id.
        /// </summary>
        /// <param name="linkAssetId">The link asset id.</param>
        /// <returns>The target asset id associated with the specified link id.</returns>
        public string GetTargetAssetId(string linkAssetId)
        {
            return this._archiveDatabase.GetTargetAssetId(linkAssetId);
        }

        /// <summary>
        /// Sets the target asset id.
        /// </summary>
        /// <param name="linkAssetId">The link asset id.</param>
        /// <param name="targetAssetId">The target asset id.</param>
        public void SetTargetAssetId(string linkAssetId, string targetAssetId)
        {
            // The new target is passed through unchecked, in the same way AddLink passes its
            // target.
            this._archiveDatabase.SetTargetAssetId(linkAssetId, targetAssetId);
        }

        /// <summary>
        /// Readbinders the start.
        /// </summary>
        /// <param name="binderId">The binder id.</param>
        /// <param name="label">The label.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="versionNumber">The version number.</param>
        /// <param name="noAssetImageData">if set to <c>true</c> [no asset image data].</param>
        /// <param name="inUse">if set to <c>true</c> [in use].</param>
        /// <param name="inUseUncPath">The in use unc path.</param>
        public void ReadBinderStart(string binderId, string label, ref string versionId, out int versionNumber, out bool noAssetImageData, out bool inUse, out string inUseUncPath)
        {            
            // versionId is ref, as in ReadFileChunkStart. The caller's value and label go in, and
            // the value left by the database call comes back.
            this._archiveDatabase.ReadBinderStart(binderId, label, ref versionId, out versionNumber, out noAssetImageData, out inUse, out inUseUncPath);            
        }

        /// <summary>
        /// Gets the contents of the specified binder version.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="includeExpandedInfo">if set to <c>true</c> [include expanded info].</param>
        /// <returns>
        /// Binder version information.
        /// </returns>
        public DataTable GetBinderContent(string assetId, Guid versionId, bool includeExpandedInfo)
        {
            // assetId is a string while versionId is a Guid, so the caller supplies the version in
            // Guid form.
            return this._archiveDatabase.GetBinderContent(assetId, versionId, includeExpandedInfo);
        }

        /// <summary>
        /// Saves the asset properties.
        /// </summary>
        /// <param name="dtAssetPropertyData">The DT asset property data.</param>
        /// <returns></returns>
        public DateTime SaveAssetProperties(DataTable dtAssetPropertyData)
        {
            // The DateTime returned is whatever the database call produces. This class does not
            // create or adjust it.
            return this._archiveDatabase.SaveAssetProperties(dtAssetPropertyData);
        }

        /// <summary>
        /// Moves the specified source asset path.
        /// </summary>
        /// <param name="sourceAssetPath">The source asset path.</param>
        /// <param name="destinationAssetPath">The destination asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="destinationParentId">The destination parent id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="assetNameAlreadyExists">if set to <c>true</c> [asset name already exists].</param>
        public void Move(string sourceAssetPath, string destinationAssetPath, string assetId, string destinationParentId, string user, string userComments, out bool assetNameAlreadyExists)
        {
            // A destination name clash is reported through assetNameAlreadyExists, not as an
            // exception from this class.
            this._archiveDatabase.Move(sourceAssetPath, destinationAssetPath, assetId, destinationParentId, user, userComments, out assetNameAlreadyExists);
        }

        /// <summary>
        /// Pins the specified asset version.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="versionNumber">The version number.</param>
        /// <param name="noFileImageData">if set to <c>true</c> [no file image data].</param>
        public void Pin(string assetPath, string assetId, string versionId, string user, string userComments, out string versionNumber, out bool noFileImageData)
        {
            // versionNumber is a string here, although ReadFileChunkStart and
            // GetAssetStateInUseInfo report version numbers as int.
            this._archiveDatabase.Pin(assetPath, assetId, versionId, user, userComments, out versionNumber, out noFileImageData);
        }

        /// <summary>
        /// Unpins the specified asset version.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="versionNumber">The version number.</param>
        public void UnPin(string assetPath, string assetId, string user, string userComments, out string versionNumber)
        {
            // No version id is passed in. The only version information is the versionNumber string
            // that comes back.
            this._archiveDatabase.UnPin(assetPath, assetId, user, userComments, out versionNumber);
        }

        /// <summary>
        /// Deletes the specified asset.
        /// </summary>
        /// <param name="assetTypeId">The asset type id.</param>
        /// <param name="parentAssetPath">The parent asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        public void DeleteAsset(Guid assetTypeId, string parentAssetPath, string assetId, string user, string userComments)
        {
            // assetTypeId is passed alongside assetId. Both reach the database call unchanged.
            this._archiveDatabase.DeleteAsset(assetTypeId, parentAssetPath, assetId, user, userComments);
        }

        /// <summary>
        /// Gets the state of the asset, contains available the in use, version id, version number, in use user and in use unc path.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="currentVersionId">The current version id.</param>
        /// <param name="currentVersionNumber">The current version number.</param>
        /// <param name="inUse">if set to <c>true</c> [in use].</param>
        /// <param name="inUseuser">The in useuser.</param>
        /// <param name="inUseUncPath">The in use unc path.</param>
        /// <param name="assetName">Name of the asset.</param>
        public void GetAssetStateInUseInfo(string assetId, out string currentVersionId, out int currentVersionNumber, out bool inUse, out string inUseuser, out string inUseUncPath, out string assetName)
        {
            // All six results are out and are assigned on a normal return. currentVersionNumber is
            // an int.
            this._archiveDatabase.GetAssetStateInUseInfo(assetId, out currentVersionId, out currentVersionNumber, out inUse, out inUseuser, out inUseUncPath, out assetName);
        }


        /// <summary>
        /// Send ArchiveDatabaseService to read the chunk completion check out use, this is used when user double-clicks to run the app,
        /// so we don't have to read chunk compelete for it, because first time programmer design or check out the asset then Write Chunk Complete
        /// call function to update this file image. It's only suitable for one file getting, not work for group file per currently design means
        /// the binder asset.
        /// </summary>
        /// <param name="assetPath">Asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="user">The user.</param>
        /// <param name="fileUncPath">The UNC path of the file.</param>
        /// <param name="wasAlreadyCheckedOut">if set to <c>true</c> [was already checked out].</param>
        /// <param name="checkOutDate">The check out date.</param>
        public void ReadChunkCompleteCheckOut(string assetPath, string assetId, string versionId, string userComments, string user, string fileUncPath, out bool wasAlreadyCheckedOut, out DateTime checkOutDate)
        {
            // wasAlreadyCheckedOut and checkOutDate come only from the database call. This class
            // applies no check-out rule of its own.
            this._archiveDatabase.ReadChunkCompleteCheckOut(assetPath, assetId, versionId, userComments, user, fileUncPath, out wasAlreadyCheckedOut, out checkOutDate);
        }


        /// <summary>
        /// Undoes the check out.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="userComments">The user comments for this operation.</param>
        /// <param name="user">The user.</param>
        public void UndoCheckOut(string assetPath, string assetId, string userComments, string user)
        {
            this._archiveDatabase.UndoCheckOut(assetPath, assetId, userComments, user);
        }

        /// <summary>
        /// Writes the file chunk complete check in.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="fileChecksumSHA1">The file checksum SHA1.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="keepCheckedOut">if set to <c>true</c> [keep checked out].</param>
        /// <param name="versionNumber">The version number.</param>
        public void WriteFileChunkCompleteCheckIn(string assetPath, string fileId, string versionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, bool keepCheckedOut, out int versionNumber)
        {
            // versionNumber is an int here, unlike the string version numbers returned by Pin and
            // the promote calls.
            this._archiveDatabase.WriteFileChunkCompleteCheckIn(assetPath, fileId, versionId, fileLength, fileChecksumSHA1, user, userComments, keepCheckedOut, out versionNumber);
        }

        /// <summary>
        /// Writes the file chunk start promote.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="sourceVersionId">The source version id.</param>
        /// <param name="destinationVersionId">The destination version id.</param>
        /// <param name="user">The user.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="sourceChecksumSHA1">The source checksum SHA1.</param>
        /// <param name="sourceFileLength">Length of the source file.</param>
        /// <param name="sourceVersionNumber">The source version number.</param>
        /// <param name="fileAlreadyCheckedOut">if set to <c>true</c> [file already checked out].</param>
        /// <param name="noFileImageData">if set to <c>true</c> [no file image data].</param>
        /// <param name="checkOutDate">The check out date.</param>
        public void WriteFileChunkStartPromote(string fileId, string sourceVersionId, string destinationVersionId, string user, out string fileName, out byte[] sourceChecksumSHA1, out long sourceFileLength, out string sourceVersionNumber, out bool fileAlreadyCheckedOut, out bool noFileImageData, out DateTime checkOutDate)
        {
            // The source version number comes back as a string. The checksum and length come back
            // as byte[] and long.
            this._archiveDatabase.WriteFileChunkStartPromote(fileId, sourceVersionId, destinationVersionId, user, out fileName, out sourceChecksumSHA1, out sourceFileLength, out sourceVersionNumber, out fileAlreadyCheckedOut, out noFileImageData, out checkOutDate);
        }

        /// <summary>
        /// Writes the file chunk complete promote.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="sourceVersionId">The source version id.</param>
        /// <param name="destinationVersionId">The destination version id.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="fileChecksumSHA1">The file checksum SHA1.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="destinationVersionNumber">The destination version number.</param>
        public void WriteFileChunkCompletePromote(string assetPath, string fileId, string sourceVersionId, string destinationVersionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out string destinationVersionNumber)
        {
            // destinationVersionNumber is a string, so it matches the type of sourceVersionNumber
            // from WriteFileChunkStartPromote.
            this._archiveDatabase.WriteFileChunkCompletePromote(assetPath, fileId, sourceVersionId, destinationVersionId, fileLength, fileChecksumSHA1, user, userComments, out destinationVersionNumber);
        }

        /// <summary>
        /// Writes the file chunk start add new version.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="user">The user.</param>
        /// <param name="fileUncPath">The file unc path.</param>
        /// <param name="fileAlreadyCheckedOut">if set to <c>true</c> [file already checked out].</param>
        /// <param name="checkOutDate">The check out date.</param>
        public void WriteFileChunkStartAddNewVersion(string fileId, string versionId, string user, string fileUncPath, out bool fileAlreadyCheckedOut, out DateTime checkOutDate)
        {
            // fileUncPath is passed through as given. Both results are out.
            this._archiveDatabase.WriteFileChunkStartAddNewVersion(fileId, versionId, user, fileUncPath, out fileAlreadyCheckedOut, out checkOutDate);
        }

        /// <summary>
        /// Writes the file chunk complete add new version.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="versionId">The version id.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <param name="fileChecksumSHA1">The file checksum SHA1.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="versionNumber">The version number.</param>
        public void WriteFileChunkCompleteAddNewVersion(string assetPath, string fileId, string versionId, long fileLength, byte[] fileChecksumSHA1, string user, string userComments, out int versionNumber)
        {
            // This has the same argument shape as WriteFileChunkCompleteCheckIn, without
            // keepCheckedOut.
            this._archiveDatabase.WriteFileChunkCompleteAddNewVersion(assetPath, fileId, versionId, fileLength, fileChecksumSHA1, user, userComments, out versionNumber);
        }

        /// <summary>
        /// Adds the label.
        /// </summary>
        /// <param name="assetInfo">The asset info.</param>
        /// <param name="label">The label.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <param name="replaceSameLabel">if set to <c>true</c> [replace same label].</param>
        /// <returns>
        /// The result of adding label, true or false.
        /// </returns>
        public bool AddLabel(DataTable assetInfo, string label, string user, string userComments, bool replaceSameLabel)
        {
            // The bool is returned unchanged. assetInfo is a DataTable, so one call can carry
            // several rows.
            return this._archiveDatabase.AddLabel(assetInfo, label, user, userComments, replaceSameLabel);
        }

        /// <summary>
        /// Removes the label.
        /// </summary>
        /// <param name="assetInfo">The asset info.</param>
        /// <param name="label">The label.</param>
        /// <param name="user">The user.</param>
        /// <param name="userComments">The user comments.</param>
        /// <returns>The result of removing label, true or false.</returns>
        public bool RemoveLabel(DataTable assetInfo, string label, string user, string userComments)
        {
            // The result is the database call's bool, unchanged.
            return this._archiveDatabase.RemoveLabel(assetInfo, label, user, userComments);
        }

        /// <summary>
        /// Gets the item labels.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>Item labels.</returns>
        public DataSet GetItemLabels(string assetId)
        {
            return this._archiveDatabase.GetItemLabels(assetId);
        }

        /// <summary>
        /// Gets the asset versions.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>
        /// The asset versions.
        /// </returns>
        public DataTable GetVersions(string assetId)
        {
            return this._archiveDatabase.GetVersions(assetId); 
        }

        /// <summary>
        /// Gets the asset activity log history.
        /// </summary>
        /// <param name="assetTypeId">The asset type id.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="recordCount">The record count.</param>
        /// <param name="versionActivitiesOnly">if set to <c>true</c> [version activities only].</param>
        /// <param name="lastId">The last id.</param>
        /// <returns>
        /// Activity log history.
        /// </returns>
        public DataTable GetAssetActivityLogHistory(Guid assetTypeId, string assetId, int recordCount, bool versionActivitiesOnly, ref long lastId)
        {
            // lastId is ref. Its incoming value goes into the query, and whatever the database
            // call leaves in it is what the caller reads afterwards.
            return this._archiveDatabase.GetAssetActivityLogHistory(assetTypeId, assetId, recordCount, versionActivitiesOnly, ref lastId);
        }

        /// <summary>
        /// Gets the asset activity log history.
        /// </summary>
        /// <param name="assetTypeId">The asset type id.</param>
        /// <param name="assetId">The asset id.</param>
        /// <param name="recordCount">The record count.</param>
        /// <param name="fromDate">From date.</param>
        /// <param name="toDate">To date.</param>
        /// <param name="versionActivitiesOnly">if set to <c>true</c> [version activities only].</param>
        /// <param name="lastId">The last id.</param>
        /// <returns>Activity log history.</returns>
        public DataTable GetAssetActivityLogHistory(Guid assetTypeId, string assetId, int recordCount, DateTime fromDate, DateTime toDate, bool versionActivitiesOnly, ref long lastId)
        {
            // This overload adds a date range and otherwise passes the same arguments, including
            // ref lastId, as the one above. fromDate and toDate are forwarded without any
            // time-zone conversion here.
            return this._archiveDatabase.GetAssetActivityLogHistory(assetTypeId, assetId, recordCount, fromDate, toDate, versionActivitiesOnly, ref lastId);
        }

        /// <summary>
        /// Sets the working folder.
        /// </summary>
        /// <param name="containerAssetId">The container asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="computerName">Name of the computer.</param>
        /// <param name="workingFolder">The working folder.</param>
        public void SetWorkingFolder(string containerAssetId, string user, string computerName, string workingFolder)
        {
            this._archiveDatabase.SetWorkingFolder(containerAssetId, user, computerName, workingFolder);
        }

        /// <summary>
        /// Deletes the working folder.
        /// </summary>
        /// <param name="containerAssetId">The container asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="computerName">Name of the computer.</param>
        /// <param name="workingFolder">The working folder.</param>
        public void DeleteWorkingFolder(string containerAssetId, string user, string computerName, out string workingFolder)
        {
            // The folder being deleted is returned through workingFolder, not passed in.
            this._archiveDatabase.DeleteWorkingFolder(containerAssetId, user, computerName, out workingFolder);
        }                

        /// <summary>
        /// Gets the working folder info.
        /// </summary>
        /// <param name="containerAssetId">The container asset id.</param>
        /// <param name="user">The user.</param>
        /// <param name="computerName">Name of the computer.</param>
        /// <param name="systemWorkingFolder">The system working folder.</param>
        /// <param name="personalWorkingFolder">The personal working folder.</param>
        public void GetWorkingFolderInfo(string containerAssetId, string user, string computerName, out string systemWorkingFolder, out string personalWorkingFolder)
        {
            // Both folder values are out and come from a single database call.
            this._archiveDatabase.GetWorkingFolderInfo(containerAssetId, user, computerName, out systemWorkingFolder, out personalWorkingFolder);
        }        

        /// <summary>
        /// Sets the file association.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <param name="user">The user.</param>
        /// <param name="applicationExe">The application exe.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="autoCheckIn">if set to <c>true</c> [auto check in].</param>
        /// <param name="monitorType">Type of the monitor.</param>
        /// <param name="commandArgument">The command argument.</param>
        public void SetFileAssociation(string extension, string user, string applicationExe, string applicationName, bool autoCheckIn, FileAssociationMonitorTypes monitorType, string commandArgument)
        {
            this._archiveDatabase.SetFileAssociation(extension, user, applicationExe, applicationName, autoCheckIn, monitorType, commandArgument);
        }

        /// <summary>
        /// Deletes the file association.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <param name="user">The user.</param>
        /// <param name="applicationExe">The application exe.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="autoCheckIn">if set to <c>true</c> [auto check in].</param>
        /// <param name="monitorType">Type of the monitor.</param>
        /// <param name="commandArgument">The command argument.</param>
        public void DeleteFileAssociation(string extension, string user, out string applicationExe, out string applicationName, out bool autoCheckIn, out FileAssociationMonitorTypes monitorType, out string commandArgument)
        {
            // The settings removed are returned through the out values, so this method takes only
            // extension and user as input.
            this._archiveDatabase.DeleteFileAssociation(extension, user, out applicationExe, out applicationName, out autoCheckIn, out monitorType, out commandArgument);
        }

        /// <summary>
        /// Gets the file association.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <param name="user">The user.</param>
        /// <param name="applicationExe">The application exe.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="autoCheckIn">if set to <c>true</c> [auto check in].</param>
        /// <param name="monitorType">Type of the monitor.</param>
        /// <param name="commandArgument">The command argument.</param>
        public void GetFileAssociation(string extension, ref string user, out string applicationExe, out string applicationName, out bool autoCheckIn, out FileAssociationMonitorTypes monitorType, out string commandArgument)
        {
            // user is ref, so the value the caller reads afterwards may differ from the one it
            // passed in.
            this._archiveDatabase.GetFileAssociation(extension, ref user, out applicationExe, out applicationName, out autoCheckIn, out monitorType, out commandArgument);
        }        

        /// <summary>
        /// Gets the file association list.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The file association list.</returns>
        public DataTable GetFileAssociationList(string user)
        {
            return this._archiveDatabase.GetFileAssociationList(user);
        }

        /// <summary>
        /// Gets the monitor poll rate.
        /// </summary>
        /// <returns>The monitor poll rate.</returns>
        public int GetMonitorPollRate()
        {
            return this._archiveDatabase.GetMonitorPollRate();
        }

        /// <summary>
        /// Sets the monitor poll rate.
        /// </summary>
        /// <param name="pollRate">The poll rate.</param>
        public void SetMonitorPollRate(int pollRate)
        {
            // pollRate is forwarded without a range check.
            this._archiveDatabase.SetMonitorPollRate(pollRate);
        }

        /// <summary>
        /// Gets the asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>The asset content.</returns>
        public DataSet GetAsset(string assetId)
        {
            return this._archiveDatabase.GetAsset(assetId);
        }

        /// <summary>
        /// Gets the children of the specified asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>The children data of the asset.</returns>
        public DataSet GetAssetChildren(string assetId)
        {
            return this._archiveDatabase.GetAssetChildren(assetId);
        }

        /// <summary>
        /// Create a dataset with all assets in and then compress it to byte array with GZIPStream.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="computer">The computer.</param>
        /// <param name="schemaOnly">if set to <c>true</c> [schema only].</param>
        /// <returns>
        /// Compressed byte array data.
        /// </returns>
        public byte[] GetAllAssetData(string user, string computer, bool schemaOnly)
        {
            // GetAllAssetData is the only method here that changes a result before returning it.
            // The DataSet fetched here never leaves this method as a DataSet.
            DataSet ds = this._archiveDatabase.GetAllAssetData(user, computer, schemaOnly);
            // The caller receives the compressed bytes. It has to reverse this step with the
            // matching decompression before it can read the tables. This still applies when
            // schemaOnly is true.
            byte[] dataCompressed = DataSetCompression.CompressDataSet(ds);

            return dataCompressed;
        }

        /// <summary>
        /// Gets the security descriptor of the specified asset.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>The byte array of this security descriptor, null if no security descriptor exist.</returns>
        public byte[] GetAssetSecurityDescriptor(string assetId)
        {
            // The descriptor is read back as a byte array. SaveAssetSecurityDescriptor takes it as
            // a string, so callers convert between the two forms.
            return this._archiveDatabase.GetAssetSecurityDescriptor(assetId);
        }

        /// <summary>
        /// Saves the asset security descriptor.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="securityDescriptor">The security descriptor.</param>
        public void SaveAssetSecurityDescriptor(string assetId, string securityDescriptor)
        {
            // securityDescriptor is passed through as a string, with no parsing here.
            this._archiveDatabase.SaveAssetSecurityDescriptor(assetId, securityDescriptor);
        }

        /// <summary>
        /// Gets the asset count total.
        /// </summary>
        /// <returns>The total amount of assets number.</returns>
        public int GetAssetCountTotal()
        {
            return this._archiveDatabase.GetAssetCountTotal();
        }

        /// <summary>
        /// Gets the asset type counts.
        /// </summary>
        /// <returns>The count of each asset type.</returns>
        public DataTable GetAssetTypeCounts()
        {
            return this._archiveDatabase.GetAssetTypeCounts();
        }

        /// <summary>
        /// Gets the asset property value.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="propertyId">The property id.</param>
        /// <returns>The asset property value.</returns>
        public DataTable GetAssetPropertyValue(string assetId, string propertyId)
        {
            // propertyId is a string, and the result is a DataTable, not a single value.
            return this._archiveDatabase.GetAssetPropertyValue(assetId, propertyId);
        }

        /// <summary>
        /// Gets the asset properties.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <returns>The all asset properties.</returns>
        public DataTable GetAssetProperties(string assetId)
        {
            return this._archiveDatabase.GetAssetProperties(assetId);
        }

        /// <summary>
        /// Gets the asset version properties.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <returns>The versioned properties info of the asset.</returns>
        public DataTable GetAssetVersionedProperties(string assetId, Guid versionId)
        {
            // versionId is a Guid here, as in GetBinderContent.
            return this._archiveDatabase.GetAssetVersionedProperties(assetId, versionId);
        }

        /// <summary>
        /// Gets the distinct labels.
        /// </summary>
        /// <returns>The distince labels.</returns>
        public DataTable GetDistinctLabels()
        {
            return this._archiveDatabase.GetDistinctLabels();
        }

        /// <summary>
        /// Gets the distinct users.
        /// </summary>
        /// <param name="dataSourceTable">The data source table.</param>
        /// <returns>The distinct users.</returns>
        public DataTable GetDistinctUsers(string dataSourceTable)
        {
            // dataSourceTable is forwarded as given.
            return this._archiveDatabase.GetDistinctUsers(dataSourceTable);
        }

        /// <summary>
        /// Executes the custom search query with the specified query string.
        /// </summary>
        /// <param name="queryString">The query string.</param>
        /// <returns>The result of the query string.</returns>
        public DataTable ExecuteCustomSearchQuery(string queryString)
        {
            return this._archiveDatabase.ExecuteCustomSearchQuery(queryString);
        }

        /// <summary>
        /// Generates the SQL query from data set.
        /// </summary>
        /// <param name="dsQueryData">The ds query data.</param>
        /// <param name="isCountQueryType">if set to <c>true</c> [is count query type].</param>
        /// <param name="dataSourceName">Name of the data source.</param>
        /// <param name="useRowCountLimit">if set to <c>true</c> [use row count limit].</param>
        /// <param name="maxRowsReturned">The max rows returned.</param>
        /// <param name="utcOffsetMinutes">The UTC offset minutes.</param>
        /// <returns>
        /// The query string to use to perform a query for items.
        /// </returns>
        public string GenerateQueryFromDataSet(DataSet dsQueryData, bool isCountQueryType, string dataSourceName, bool useRowCountLimit, int maxRowsReturned, double utcOffsetMinutes)
        {
            // maxRowsReturned is forwarded even when useRowCountLimit is false. utcOffsetMinutes
            // is a double, so offsets that are not whole hours can be passed.
            return this._archiveDatabase.GenerateQueryFromDataSet(dsQueryData, isCountQueryType, dataSourceName, useRowCountLimit, maxRowsReturned, utcOffsetMinutes);
        }

        /// <summary>
        /// Gets the database information statistics.
        /// </summary>
        /// <param name="databaseVersion">The database version.</param>
        /// <param name="databaseSize">Size of the database.</param>
        /// <param name="databaseUnallocatedSpace">The database unallocated space.</param>
        /// <param name="fileImageTableSize">Size of the file image table.</param>
        /// <param name="activityLogSize">Size of the activity log.</param>
        public void GetDatabaseInformationStatistics(out string databaseVersion, out double databaseSize, out double databaseUnallocatedSpace, out double fileImageTableSize, out double activityLogSize)
        {
            // All five statistics are out and are assigned on a normal return. The four sizes are
            // doubles.
            this._archiveDatabase.GetDatabaseInformationStatistics(out databaseVersion, out databaseSize, out databaseUnallocatedSpace, out fileImageTableSize, out activityLogSize);
        }

        /// <summary>
        /// Gets the valid cleanup asset version info.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="deleteLabels">if set to <c>true</c> [delete labels].</param>
        /// <param name="deletableLabels">The deletable labels.</param>
        /// <returns>The valid cleanup asset version info.</returns>
        public DataTable GetValidCleanupAssetVersionInfo(string assetId, bool deleteLabels, out int deletableLabels)
        {
           // deletableLabels is out and comes from the same database call as the returned table.
           return this._archiveDatabase.GetValidCleanupAssetVersionInfo(assetId, deleteLabels, out deletableLabels);
        }

        /// <summary>
        /// Gets the delete asset versions info.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="beginVersionNumber">The begin version number.</param>
        /// <param name="endVersionNumber">The end version number.</param>
        /// <param name="deleteLabels">if set to <c>true</c> [delete labels].</param>
        /// <returns>
        /// The delete asset versions info.
        /// </returns>
        public DataTable GetDeleteAssetVersionsInfo(string assetId, int beginVersionNumber, int endVersionNumber, bool deleteLabels)
        {
            // The version range arrives as two ints and is forwarded unchanged, with no ordering
            // check between begin and end.
            return this._archiveDatabase.GetDeleteAssetVersionsInfo(assetId, beginVersionNumber, endVersionNumber, deleteLabels);
        }

        /// <summary>
        /// Gets the delete asset versions info.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="beginCreateDate">The begin create date.</param>
        /// <param name="endCreateDate">The end create date.</param>
        /// <param name="minNumberVersionsToKeep">The min number versions to keep.</param>
        /// <param name="deleteLabels">if set to <c>true</c> [delete labels].</param>
        /// <returns>
        /// The delete asset versions info.
        /// </returns>
        public DataTable GetDeleteAssetVersionsInfo(string assetId, DateTime beginCreateDate, DateTime endCreateDate, int minNumberVersionsToKeep, bool deleteLabels)
        {
            // This overload selects by creation date instead of version number.
            // minNumberVersionsToKeep is forwarded without a range check.
            return this._archiveDatabase.GetDeleteAssetVersionsInfo(assetId, beginCreateDate, endCreateDate, minNumberVersionsToKeep, deleteLabels);
        }

        /// <summary>
        /// Deletes the asset version.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <returns>If success no return value, otherwise return the reason why delete failed.</returns>
        public FileCleanupFailedReason DeleteAssetVersion(string assetId, string versionId)
        {
            // The FileCleanupFailedReason value is returned unchanged. This class raises no error
            // of its own for a failed delete.
            return this._archiveDatabase.DeleteAssetVersion(assetId, versionId);
        }

        /// <summary>
        /// Deletes the binder item version.
        /// </summary>
        /// <param name="contentItemId">The content item id.</param>
        /// <param name="contentItemVersionId">The content item version id.</param>
        /// <returns>If success no return value, otherwise return the reason why delete failed.</returns>
        public FileCleanupFailedReason DeleteBinderItemVersion(string contentItemId, string contentItemVersionId)
        {
            // This has the same return contract as DeleteAssetVersion, for an item inside a
            // binder.
            return this._archiveDatabase.DeleteBinderItemVersion(contentItemId, contentItemVersionId);
        }

        /// <summary>
        /// Gets the contain item binders.
        /// </summary>
        /// <param name="contentItemId">The content item id.</param>
        /// <param name="contentItemVersionId">The content item version id.</param>
        /// <returns>The contain item binders info.</returns>
        public DataTable GetContainItemBinders(string contentItemId, string contentItemVersionId)
        {
            // Both ids are strings and pass straight through.
            return this._archiveDatabase.GetContainItemBinders(contentItemId, contentItemVersionId);
        }

        /// <summary>
        /// Updates the binder state to deleted.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="versionId">The version id.</param>
        /// <returns>If success no return value, otherwise return the reason why delete failed.</returns>
        public FileCleanupFailedReason UpdateBinderStateToDeleted(string assetId, string versionId)
        {
            // The enum result comes back as the database call sets it.
            return this._archiveDatabase.UpdateBinderStateToDeleted(assetId, versionId);
        }
    }
}
