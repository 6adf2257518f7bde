-- File versions: check out and undo, new versions and check-in, promote,
-- copy, pin and latest-only. A check-out is a row in arch_InUseStatus; the latest version is the one
-- with the highest VersionNumber; a read without a version id gets the pinned version when there is one
-- (arch_ResolveVersionId). Pin and UnPin add a version that carries the data of the version they name.

DELIMITER //

-- Checks a pending upload against the length and SHA1 the client sent (no SHA1: not checked).
-- 1 = they differ, 3 = no pending image.
CREATE OR REPLACE PROCEDURE arch_CheckUpload(p_AssetId CHAR(36), p_VersionId CHAR(36), p_FileLength BIGINT,
    p_ChecksumSHA1 VARCHAR(40), OUT p_Result INT)
BEGIN
    DECLARE v_Length BIGINT DEFAULT NULL;
    DECLARE v_SHA1 CHAR(40);
    SELECT LENGTH(ImageData), SHA1(ImageData) INTO v_Length, v_SHA1
        FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 1;
    SET p_Result = IF(v_Length IS NULL, 3,
        IF(v_Length <> p_FileLength OR (p_ChecksumSHA1 IS NOT NULL AND v_SHA1 <> LOWER(p_ChecksumSHA1)), 1, 0));
END//

-- With latest-only on, drops the images of every version but the latest and the pinned one.
CREATE OR REPLACE PROCEDURE arch_DropOlderImages(p_AssetId CHAR(36))
BEGIN
    DELETE i FROM arch_AssetImages i JOIN arch_Assets a ON a.AssetId = i.AssetId
        WHERE i.AssetId = p_AssetId AND a.StoreLatestVersionOnly = 1 AND i.Pending = 0
        AND NOT i.VersionId <=> a.PinnedVersionId
        AND i.VersionId <> (SELECT v.VersionId FROM arch_Versions v WHERE v.AssetId = p_AssetId
            ORDER BY v.VersionNumber DESC LIMIT 1);
END//

-- Makes a checked pending image the asset's next version.
CREATE OR REPLACE PROCEDURE arch_StoreUploadedVersion(p_AssetId CHAR(36), p_VersionId CHAR(36), p_User VARCHAR(260),
    p_UserComments TEXT, OUT p_VersionNumber INT)
BEGIN
    SELECT IFNULL(MAX(VersionNumber), 0) + 1 INTO p_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId;
    INSERT INTO arch_Versions (VersionId, AssetId, VersionNumber, FileLength, ChecksumSHA1, ChecksumCRC32,
        CreateDate, User, UserComments)
    SELECT p_VersionId, p_AssetId, p_VersionNumber, LENGTH(ImageData), SHA1(ImageData), CRC32(ImageData),
        UTC_TIMESTAMP(), p_User, p_UserComments
        FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    UPDATE arch_AssetImages SET Pending = 0, ParentId = NULL, AssetName = NULL
        WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    CALL arch_DropOlderImages(p_AssetId);
END//

-- Adds a version (new id) carrying the data of p_FromVersionId: its image, or a binder's content.
CREATE OR REPLACE PROCEDURE arch_CopyToNewVersion(p_AssetId CHAR(36), p_FromVersionId CHAR(36), p_User VARCHAR(260),
    p_UserComments TEXT, OUT p_VersionId CHAR(36), OUT p_VersionNumber INT)
BEGIN
    SET p_VersionId = UUID();
    SELECT IFNULL(MAX(VersionNumber), 0) + 1 INTO p_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId;
    INSERT INTO arch_Versions (VersionId, AssetId, VersionNumber, FileLength, ChecksumSHA1, ChecksumCRC32,
        CreateDate, User, UserComments, State)
    SELECT p_VersionId, p_AssetId, p_VersionNumber, FileLength, ChecksumSHA1, ChecksumCRC32, UTC_TIMESTAMP(),
        p_User, p_UserComments, State
        FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_FromVersionId;
    INSERT INTO arch_AssetImages (AssetId, VersionId, ImageData, Pending, DateCreated)
    SELECT p_AssetId, p_VersionId, ImageData, 0, UTC_TIMESTAMP()
        FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_FromVersionId AND Pending = 0;
    INSERT INTO arch_BinderContent (BinderAssetId, BinderVersionId, ContentItemId, ContentItemVersionId,
        ContentParentId, ContentItemType, ContentItemName, ContentItemVersionNumber, FileChecksumSHA1, FileLength)
    SELECT BinderAssetId, p_VersionId, ContentItemId, ContentItemVersionId, ContentParentId, ContentItemType,
        ContentItemName, ContentItemVersionNumber, FileChecksumSHA1, FileLength
        FROM arch_BinderContent WHERE BinderVersionId = p_FromVersionId;
    CALL arch_DropOlderImages(p_AssetId);
END//

-- Records a check-out after a read. 1 = asset not found, 3 = already checked out.
CREATE OR REPLACE PROCEDURE arch_ReadChunkCompleteCheckOut(p_AssetPath TEXT, p_AssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_VersionId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, p_FileUncPath VARCHAR(1024),
    OUT p_CheckOutDate DATETIME, OUT p_Result INT)
BEGIN
    DECLARE v_VersionNumber INT DEFAULT NULL;
    SET p_CheckOutDate = UTC_TIMESTAMP();
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSEIF EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId) THEN
        SET p_Result = 3;
    ELSE
        INSERT INTO arch_InUseStatus (AssetId, InUseUser, InUseDate, InUseUncPath, UserComments)
        VALUES (p_AssetId, IFNULL(p_User, ''), p_CheckOutDate, p_FileUncPath, p_UserComments);
        SELECT VersionNumber INTO v_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, v_VersionNumber, p_User, 2,
            NULL, p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Releases a check-out (logged when there was one). 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_UndoCheckOut(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSE
        DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId;
        IF ROW_COUNT() > 0 THEN
            CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, NULL, NULL, p_User, 3, NULL,
                p_UserComments, NULL);
        END IF;
        SET p_Result = 0;
    END IF;
END//

-- The latest version and the check-out state of an asset. 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_GetAssetStateInUseInfo(p_AssetId CHAR(36), OUT p_CurrentVersionId VARCHAR(36),
    OUT p_CurrentVersionNumber INT, OUT p_InUse TINYINT, OUT p_InUseuser VARCHAR(260),
    OUT p_InUseUncPath VARCHAR(1024), OUT p_AssetName VARCHAR(512), OUT p_Result INT)
BEGIN
    SET p_AssetName = NULL, p_CurrentVersionId = NULL, p_CurrentVersionNumber = NULL;
    SET p_InUse = 0, p_InUseuser = NULL, p_InUseUncPath = NULL;
    SELECT AssetName INTO p_AssetName FROM arch_Assets WHERE AssetId = p_AssetId;
    SELECT VersionId, VersionNumber INTO p_CurrentVersionId, p_CurrentVersionNumber
        FROM arch_Versions WHERE AssetId = p_AssetId ORDER BY VersionNumber DESC LIMIT 1;
    SELECT 1, InUseUser, InUseUncPath INTO p_InUse, p_InUseuser, p_InUseUncPath
        FROM arch_InUseStatus WHERE AssetId = p_AssetId;
    SET p_Result = IF(p_AssetName IS NULL, 1, 0);
END//

-- Checks a file out and starts the upload of its new version. 1 = asset not found, 3 = already checked out,
-- 99 = a stored image has those ids.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkStartAddNewVersion(p_AssetId CHAR(36), p_VersionId CHAR(36),
    p_User VARCHAR(260), p_FileUncPath VARCHAR(1024), OUT p_Result INT, OUT p_CheckOutDate DATETIME)
BEGIN
    SET p_CheckOutDate = UTC_TIMESTAMP();
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSEIF EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId) THEN
        SET p_Result = 3;
    ELSEIF arch_HasData(p_AssetId, p_VersionId) THEN
        SET p_Result = 99;
    ELSE
        INSERT INTO arch_InUseStatus (AssetId, InUseUser, InUseDate, InUseUncPath)
        VALUES (p_AssetId, IFNULL(p_User, ''), p_CheckOutDate, p_FileUncPath);
        REPLACE INTO arch_AssetImages (AssetId, VersionId, ImageData, Pending, ParentId, AssetName, DateCreated)
        SELECT p_AssetId, p_VersionId, '', 1, ParentId, AssetName, UTC_TIMESTAMP()
            FROM arch_Assets WHERE AssetId = p_AssetId;
        SET p_Result = 0;
    END IF;
END//

-- Drops a pending upload and releases the check-out of the file, or of the binders that hold it as an item
-- (the binder form passes each item's id).
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCancelAndUndoCheckOut(p_AssetId CHAR(36), p_VersionId CHAR(36),
    OUT p_Result INT)
BEGIN
    DELETE FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 1;
    DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId
        OR AssetId IN (SELECT BinderAssetId FROM arch_BinderContent WHERE ContentItemId = p_AssetId);
    SET p_Result = 0;
END//

-- Makes the upload the next version and releases the check-out. 1 = length or SHA1 differ, 3 = no upload.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCompleteAddNewVersion(p_AssetPath TEXT, p_AssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_VersionId CHAR(36), p_FileLength BIGINT, p_ChecksumSHA1 VARCHAR(40), p_User VARCHAR(260),
    p_UserComments TEXT, OUT p_VersionNumber INT, OUT p_Result INT)
BEGIN
    SET p_VersionNumber = 0;
    CALL arch_CheckUpload(p_AssetId, p_VersionId, p_FileLength, p_ChecksumSHA1, p_Result);
    IF p_Result = 0 THEN
        START TRANSACTION;
        CALL arch_StoreUploadedVersion(p_AssetId, p_VersionId, p_User, p_UserComments, p_VersionNumber);
        DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, p_VersionNumber, p_User, 5,
            NULL, p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Checks in the upload as the next version; the check-out stays when p_KeepCheckedOut.
-- 1 = length or SHA1 differ, 3 = no upload. p_VersionNumber: the new number, else the latest (0: none).
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCompleteCheckIn(p_AssetPath TEXT, p_AssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_VersionId CHAR(36), p_FileLength BIGINT, p_ChecksumSHA1 VARCHAR(40), p_User VARCHAR(260),
    p_UserComments TEXT, p_KeepCheckedOut TINYINT, OUT p_VersionNumber INT, OUT p_Result INT)
BEGIN
    SELECT IFNULL(MAX(VersionNumber), 0) INTO p_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId;
    CALL arch_CheckUpload(p_AssetId, p_VersionId, p_FileLength, p_ChecksumSHA1, p_Result);
    IF p_Result = 0 THEN
        START TRANSACTION;
        CALL arch_StoreUploadedVersion(p_AssetId, p_VersionId, p_User, p_UserComments, p_VersionNumber);
        IF NOT IFNULL(p_KeepCheckedOut, 0) THEN
            DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId;
        END IF;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, p_VersionNumber, p_User, 4,
            NULL, p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Checks a file out and starts the upload of an old version's content as a new version.
-- 1 = asset or source version not found, 2 = the source version has no file data, 3 = already checked out,
-- 99 = a stored image has the destination's ids.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkStartPromote(p_AssetId CHAR(36), p_SourceVersionId CHAR(36),
    p_DestinationVersionId CHAR(36), p_User VARCHAR(260), OUT p_AssetName VARCHAR(512),
    OUT p_SourceChecksumSHA1 VARCHAR(40), OUT p_SourceFileLength BIGINT, OUT p_SourceVersionNumber INT,
    OUT p_CheckOutDate DATETIME, OUT p_Result INT)
BEGIN
    SET p_AssetName = NULL, p_SourceChecksumSHA1 = NULL, p_SourceFileLength = NULL, p_SourceVersionNumber = NULL;
    SET p_CheckOutDate = UTC_TIMESTAMP();
    SELECT a.AssetName, v.ChecksumSHA1, v.FileLength, v.VersionNumber
        INTO p_AssetName, p_SourceChecksumSHA1, p_SourceFileLength, p_SourceVersionNumber
        FROM arch_Assets a JOIN arch_Versions v ON v.AssetId = a.AssetId
        WHERE a.AssetId = p_AssetId AND v.VersionId = p_SourceVersionId;
    IF p_SourceVersionNumber IS NULL THEN
        SET p_Result = 1;
    ELSEIF NOT arch_HasData(p_AssetId, p_SourceVersionId) THEN
        SET p_Result = 2;
    ELSEIF EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId) THEN
        SET p_Result = 3;
    ELSEIF arch_HasData(p_AssetId, p_DestinationVersionId) THEN
        SET p_Result = 99;
    ELSE
        INSERT INTO arch_InUseStatus (AssetId, InUseUser, InUseDate) VALUES (p_AssetId, IFNULL(p_User, ''), p_CheckOutDate);
        REPLACE INTO arch_AssetImages (AssetId, VersionId, ImageData, Pending, ParentId, AssetName, DateCreated)
        SELECT p_AssetId, p_DestinationVersionId, '', 1, ParentId, AssetName, UTC_TIMESTAMP()
            FROM arch_Assets WHERE AssetId = p_AssetId;
        SET p_Result = 0;
    END IF;
END//

-- Makes the uploaded copy of the source version the next (latest) version and releases the check-out.
-- 1 = length or SHA1 differ, 3 = no upload.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCompletePromote(p_AssetPath TEXT, p_AssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_SourceVersionId CHAR(36), p_DestinationVersionId CHAR(36), p_FileLength BIGINT,
    p_ChecksumSHA1 VARCHAR(40), p_User VARCHAR(260), p_UserComments TEXT, OUT p_DestinationVersionNumber INT,
    OUT p_Result INT)
BEGIN
    DECLARE v_SourceNumber INT DEFAULT NULL;
    SET p_DestinationVersionNumber = 0;
    CALL arch_CheckUpload(p_AssetId, p_DestinationVersionId, p_FileLength, p_ChecksumSHA1, p_Result);
    IF p_Result = 0 THEN
        SELECT VersionNumber INTO v_SourceNumber FROM arch_Versions
            WHERE AssetId = p_AssetId AND VersionId = p_SourceVersionId;
        START TRANSACTION;
        CALL arch_StoreUploadedVersion(p_AssetId, p_DestinationVersionId, p_User, p_UserComments,
            p_DestinationVersionNumber);
        DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_DestinationVersionId,
            p_DestinationVersionNumber, p_User, 6, v_SourceNumber, p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Makes the upload (started under the destination parent and name) a new file copied from the source.
-- 1 = length or SHA1 differ, 2 = the destination parent already holds that name, 3 = no upload.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCompleteCopy(p_SourceAssetPath TEXT, p_DestinationAssetPath TEXT,
    p_DestinationFileAssetPath TEXT, p_SourceAssetPathChecksum BIGINT, p_DestinationAssetPathChecksum BIGINT,
    p_DestinationFileAssetPathChecksum BIGINT, p_SourceAssetName VARCHAR(512), p_DestinationAssetName VARCHAR(512),
    p_SourceAssetId CHAR(36), p_SourceVersionId CHAR(36), p_DestinationAssetId CHAR(36),
    p_DestinationVersionId CHAR(36), p_DestinationParentId VARCHAR(64), p_FileLength BIGINT,
    p_ChecksumSHA1 VARCHAR(40), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    DECLARE v_VersionNumber INT;
    CALL arch_CheckUpload(p_DestinationAssetId, p_DestinationVersionId, p_FileLength, p_ChecksumSHA1, p_Result);
    IF p_Result <> 3 AND EXISTS (SELECT 1 FROM arch_Assets
            WHERE ParentId = arch_TrimId(p_DestinationParentId) AND AssetName = p_DestinationAssetName) THEN
        SET p_Result = 2;
    END IF;
    IF p_Result = 0 THEN
        START TRANSACTION;
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        VALUES (p_DestinationAssetId, arch_TrimId(p_DestinationParentId), 1, p_DestinationAssetName,
            (SELECT AssetDesc FROM arch_Assets WHERE AssetId = p_SourceAssetId),
            arch_AssetPathId(p_DestinationFileAssetPath, p_DestinationFileAssetPathChecksum), UTC_TIMESTAMP());
        CALL arch_StoreUploadedVersion(p_DestinationAssetId, p_DestinationVersionId, p_User, p_UserComments,
            v_VersionNumber);
        CALL arch_LogActivity(p_DestinationAssetId, p_DestinationFileAssetPath, p_DestinationFileAssetPathChecksum,
            p_DestinationVersionId, v_VersionNumber, p_User, 7, CONCAT(p_SourceAssetPath, '/', p_SourceAssetName),
            p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Pins a version (reads without a version id get it) and adds a version carrying its data.
-- 1 = asset not found, 2 = pinned, but the version has no data, 3 = the version is not the asset's.
CREATE OR REPLACE PROCEDURE arch_Pin(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_VersionId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, OUT p_VersionNumber INT, OUT p_Result INT)
BEGIN
    DECLARE v_PinnedNumber INT DEFAULT NULL;
    DECLARE v_NewVersionId CHAR(36);
    SET p_VersionNumber = NULL;
    SELECT VersionNumber INTO v_PinnedNumber FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSEIF v_PinnedNumber IS NULL THEN
        SET p_Result = 3;
    ELSE
        SET p_Result = IF(arch_HasData(p_AssetId, p_VersionId), 0, 2);
        START TRANSACTION;
        UPDATE arch_Assets SET PinnedVersionId = p_VersionId WHERE AssetId = p_AssetId;
        CALL arch_CopyToNewVersion(p_AssetId, p_VersionId, p_User, p_UserComments, v_NewVersionId, p_VersionNumber);
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, v_NewVersionId, p_VersionNumber, p_User, 11,
            v_PinnedNumber, p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Removes the pin and adds a version carrying the latest version's data (nothing to do when not pinned:
-- p_VersionNumber is then the latest). 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_UnPin(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_User VARCHAR(260), p_UserComments TEXT, OUT p_VersionNumber INT, OUT p_Result INT)
BEGIN
    DECLARE v_Pinned CHAR(36) DEFAULT NULL;
    DECLARE v_LatestId CHAR(36) DEFAULT NULL;
    DECLARE v_NewVersionId CHAR(36);
    SET p_Result = 1, p_VersionNumber = NULL;
    SELECT PinnedVersionId, 0 INTO v_Pinned, p_Result FROM arch_Assets WHERE AssetId = p_AssetId;
    SELECT VersionId, VersionNumber INTO v_LatestId, p_VersionNumber
        FROM arch_Versions WHERE AssetId = p_AssetId ORDER BY VersionNumber DESC LIMIT 1;
    IF p_Result = 0 AND v_Pinned IS NOT NULL THEN
        START TRANSACTION;
        UPDATE arch_Assets SET PinnedVersionId = NULL WHERE AssetId = p_AssetId;
        CALL arch_CopyToNewVersion(p_AssetId, v_LatestId, p_User, p_UserComments, v_NewVersionId, p_VersionNumber);
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, v_NewVersionId, p_VersionNumber, p_User, 12,
            NULL, p_UserComments, NULL);
        COMMIT;
    END IF;
END//

-- Sets or clears latest-only: turning it on, and adding a version while on, drops the older versions' images.
-- Only an on is logged (the action has no text for an off). 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_StoreLatestVersionOnly(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_Flag TINYINT, p_User VARCHAR(260), OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSE
        UPDATE arch_Assets SET StoreLatestVersionOnly = IFNULL(p_Flag, 0) WHERE AssetId = p_AssetId;
        CALL arch_DropOlderImages(p_AssetId);
        IF p_Flag THEN
            CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, NULL, NULL, p_User, 16, NULL, NULL, NULL);
        END IF;
        SET p_Result = 0;
    END IF;
END//

DELIMITER ;
