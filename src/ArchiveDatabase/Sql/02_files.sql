-- Adding and reading files, and adding folders.

DELIMITER //

-- Starts an upload: an empty pending image under (AssetId, VersionId), never over a stored one.
-- 1 = a stored image has those ids, 2 = the parent already holds an asset of that name (checked when asked).
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkStart(p_AssetId CHAR(36), p_VersionId CHAR(36), p_ParentId VARCHAR(64),
    p_AssetName VARCHAR(512), p_CheckIfAssetNameAlreadyExists TINYINT, OUT p_Result INT)
BEGIN
    IF p_CheckIfAssetNameAlreadyExists AND EXISTS (SELECT 1 FROM arch_Assets
            WHERE ParentId = arch_TrimId(p_ParentId) AND AssetName = p_AssetName) THEN
        SET p_Result = 2;
    ELSEIF arch_HasData(p_AssetId, p_VersionId) THEN
        SET p_Result = 1;
    ELSE
        REPLACE INTO arch_AssetImages (AssetId, VersionId, ImageData, Pending, ParentId, AssetName, DateCreated)
        VALUES (p_AssetId, p_VersionId, '', 1, arch_TrimId(p_ParentId), p_AssetName, UTC_TIMESTAMP());
        SET p_Result = 0;
    END IF;
END//

-- Appends a chunk to a pending image. 99 = no pending image, or the offset is not where it ends.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunk(p_AssetId CHAR(36), p_VersionId CHAR(36), p_Offset INT,
    p_Buffer LONGBLOB, OUT p_Result INT)
BEGIN
    UPDATE arch_AssetImages SET ImageData = CONCAT(ImageData, p_Buffer)
        WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 1 AND LENGTH(ImageData) = p_Offset;
    SET p_Result = IF(ROW_COUNT() = 1, 0, 99);
END//

CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCancel(p_AssetId CHAR(36), p_VersionId CHAR(36))
BEGIN
    DELETE FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 1;
END//

-- Makes a pending image the first version of a new file.
-- 1 = length or SHA1 differ, 2 = name exists, 3 = no pending image.
CREATE OR REPLACE PROCEDURE arch_WriteFileChunkCompleteAdd(p_AssetPath TEXT, p_ParentAssetPath TEXT,
    p_AssetPathChecksum BIGINT, p_ParentAssetPathChecksum BIGINT, p_AssetId CHAR(36), p_VersionId CHAR(36),
    p_ParentId VARCHAR(64), p_AssetName VARCHAR(512), p_AssetDesc VARCHAR(260), p_FileLength BIGINT,
    p_ChecksumSHA1 CHAR(40), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    DECLARE v_Length BIGINT DEFAULT NULL;
    DECLARE v_SHA1 CHAR(40);
    DECLARE v_CRC32 BIGINT;
    SELECT LENGTH(ImageData), SHA1(ImageData), CRC32(ImageData) INTO v_Length, v_SHA1, v_CRC32
        FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 1;
    IF v_Length IS NULL THEN
        SET p_Result = 3;
    ELSEIF EXISTS (SELECT 1 FROM arch_Assets WHERE ParentId = arch_TrimId(p_ParentId) AND AssetName = p_AssetName) THEN
        SET p_Result = 2;
    ELSEIF v_Length <> p_FileLength OR v_SHA1 <> p_ChecksumSHA1 THEN
        SET p_Result = 1;
    ELSE
        START TRANSACTION;
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        VALUES (p_AssetId, arch_TrimId(p_ParentId), 1, p_AssetName, p_AssetDesc,
            arch_AssetPathId(p_AssetPath, p_AssetPathChecksum), UTC_TIMESTAMP());
        INSERT INTO arch_Versions (VersionId, AssetId, VersionNumber, FileLength, ChecksumSHA1, ChecksumCRC32,
            CreateDate, User, UserComments)
        VALUES (p_VersionId, p_AssetId, 1, v_Length, v_SHA1, v_CRC32, UTC_TIMESTAMP(), p_User, p_UserComments);
        UPDATE arch_AssetImages SET Pending = 0, ParentId = NULL, AssetName = NULL
            WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, 1, p_User, 0, NULL,
            p_UserComments, NULL);
        COMMIT;
        SET p_Result = 0;
    END IF;
END//

-- Whether a version has its data: a file version its image, a binder version its undeleted state.
CREATE OR REPLACE FUNCTION arch_HasData(p_AssetId CHAR(36), p_VersionId CHAR(36)) RETURNS TINYINT READS SQL DATA
    RETURN EXISTS (SELECT 1 FROM arch_AssetImages WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 0)
        OR EXISTS (SELECT 1 FROM arch_Versions v JOIN arch_Assets a ON a.AssetId = v.AssetId
            WHERE v.AssetId = p_AssetId AND v.VersionId = p_VersionId AND a.Type = 3 AND v.State = 0)//

-- The version a read without a version id means: the labelled one, else the pinned one, else the latest.
-- NULL = asset (or label) not found; '' = that version has no data.
CREATE OR REPLACE PROCEDURE arch_ResolveVersionId(p_AssetId CHAR(36), p_Label VARCHAR(40), OUT p_VersionId VARCHAR(36))
BEGIN
    DECLARE v_VersionId CHAR(36) DEFAULT NULL;
    IF p_Label IS NOT NULL THEN
        SELECT VersionId INTO v_VersionId FROM arch_Labels WHERE AssetId = p_AssetId AND Label = p_Label;
    ELSE
        SELECT IFNULL(a.PinnedVersionId, (SELECT VersionId FROM arch_Versions v WHERE v.AssetId = a.AssetId
                ORDER BY VersionNumber DESC LIMIT 1)) INTO v_VersionId
            FROM arch_Assets a WHERE a.AssetId = p_AssetId;
    END IF;
    SET p_VersionId = IF(v_VersionId IS NULL OR arch_HasData(p_AssetId, v_VersionId), v_VersionId, '');
END//

-- A version's details for reading it. 1 = asset or version not found, 2 = no file data.
CREATE OR REPLACE PROCEDURE arch_ReadFileChunkStart(p_AssetId CHAR(36), p_VersionId CHAR(36), OUT p_VersionNumber INT,
    OUT p_ChecksumCRC32 BIGINT, OUT p_ChecksumSHA1 VARCHAR(40), OUT p_FileLength BIGINT, OUT p_InUse TINYINT,
    OUT p_InUseUncPath VARCHAR(1024), OUT p_Result INT)
BEGIN
    SET p_VersionNumber = NULL;
    SELECT VersionNumber, ChecksumCRC32, ChecksumSHA1, FileLength
        INTO p_VersionNumber, p_ChecksumCRC32, p_ChecksumSHA1, p_FileLength
        FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    SET p_InUse = EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId);
    SELECT IFNULL(MAX(InUseUncPath), '') INTO p_InUseUncPath FROM arch_InUseStatus WHERE AssetId = p_AssetId;
    SET p_Result = IF(p_VersionNumber IS NULL, 1, IF(arch_HasData(p_AssetId, p_VersionId), 0, 2));
END//

-- One chunk of a stored image, as the first column of one row.
CREATE OR REPLACE PROCEDURE arch_ReadFileChunk(p_AssetId CHAR(36), p_VersionId CHAR(36), p_Offset INT, p_Size INT)
BEGIN
    SELECT SUBSTRING(ImageData, p_Offset + 1, p_Size) FROM arch_AssetImages
        WHERE AssetId = p_AssetId AND VersionId = p_VersionId AND Pending = 0;
END//

-- Ends a read; logs a Get when asked. 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_ReadChunkCompleteGet(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_VersionId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, p_WriteActionLogEntry TINYINT, OUT p_Result INT)
BEGIN
    DECLARE v_VersionNumber INT DEFAULT NULL;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSE
        IF p_WriteActionLogEntry THEN
            SELECT VersionNumber INTO v_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
            CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, v_VersionNumber, p_User, 1,
                NULL, p_UserComments, NULL);
        END IF;
        SET p_Result = 0;
    END IF;
END//

-- The checksums of a file version or of a binder's file item; NULL where there are none.
CREATE OR REPLACE PROCEDURE arch_GetAssetChecksums(p_AssetId CHAR(36), p_VersionId CHAR(36), OUT p_ChecksumCRC32 BIGINT,
    OUT p_ChecksumSHA1 VARCHAR(40))
BEGIN
    SET p_ChecksumCRC32 = NULL, p_ChecksumSHA1 = NULL;
    SELECT ChecksumCRC32, ChecksumSHA1 INTO p_ChecksumCRC32, p_ChecksumSHA1
        FROM arch_Versions WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    IF p_ChecksumSHA1 IS NULL THEN
        SELECT FileChecksumSHA1 INTO p_ChecksumSHA1 FROM arch_BinderContent
            WHERE ContentItemId = p_AssetId AND ContentItemVersionId = p_VersionId LIMIT 1;
    END IF;
END//

-- Adds a folder. 2 = the parent is not found or already holds that name.
CREATE OR REPLACE PROCEDURE arch_AddFolder(p_FolderAssetPath TEXT, p_ParentAssetPath TEXT, p_FolderAssetPathChecksum BIGINT,
    p_ParentAssetPathChecksum BIGINT, p_FolderId CHAR(36), p_ParentId VARCHAR(64), p_Type TINYINT,
    p_FolderName VARCHAR(512), p_AssetDesc VARCHAR(260), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    IF arch_CannotHold(p_ParentId, p_FolderName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        VALUES (p_FolderId, arch_TrimId(p_ParentId), p_Type, p_FolderName, p_AssetDesc,
            arch_AssetPathId(p_FolderAssetPath, p_FolderAssetPathChecksum), UTC_TIMESTAMP());
        CALL arch_LogActivity(p_FolderId, p_FolderAssetPath, p_FolderAssetPathChecksum, NULL, NULL, p_User, 0, NULL,
            p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Drops the images of an asset that no version or binder item refers to (an add that did not complete);
-- the full form also sweeps such stored images of every asset.
CREATE OR REPLACE PROCEDURE arch_AssetImageOrphanCleanupLite(p_AssetId CHAR(36))
BEGIN
    DELETE i FROM arch_AssetImages i
        WHERE i.AssetId = p_AssetId
        AND NOT EXISTS (SELECT 1 FROM arch_Versions v WHERE v.AssetId = i.AssetId AND v.VersionId = i.VersionId)
        AND NOT EXISTS (SELECT 1 FROM arch_BinderContent c
            WHERE c.ContentItemId = i.AssetId AND c.ContentItemVersionId = i.VersionId);
END//

CREATE OR REPLACE PROCEDURE arch_AssetImageOrphanCleanup(p_AssetId CHAR(36))
BEGIN
    CALL arch_AssetImageOrphanCleanupLite(p_AssetId);
    DELETE i FROM arch_AssetImages i
        WHERE i.Pending = 0
        AND NOT EXISTS (SELECT 1 FROM arch_Versions v WHERE v.AssetId = i.AssetId AND v.VersionId = i.VersionId)
        AND NOT EXISTS (SELECT 1 FROM arch_BinderContent c
            WHERE c.ContentItemId = i.AssetId AND c.ContentItemVersionId = i.VersionId);
END//

DELIMITER ;
