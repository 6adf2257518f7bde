-- Binders and asset properties.
-- A binder version is a row of arch_Versions; its items are rows of arch_BinderContent; a file item's
-- image is the arch_AssetImages row (ContentItemId, ContentItemVersionId), uploaded through
-- arch_WriteFileChunkStart / arch_WriteFileChunk (02_files.sql) and made stored here.

DELIMITER //

-- One item of a binder version, in the caller's transaction. p_WriteDataType is a set of flags:
-- 1 (Content) makes a file item's pending image stored and tells, in p_ContentChange, whether the
-- item differs from the binder's latest version; 2 (Relationship) lists the item in the version.
-- 1 = a file's length or SHA1 differ, 3 = a file item has no image.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkContentComplete(p_BinderAssetId CHAR(36), p_BinderVersionId CHAR(36),
    p_DateTimeStamp DATETIME, p_ContentItemId CHAR(36), p_ContentItemVersionId CHAR(36), p_ContentParentId CHAR(36),
    p_ContentItemType TINYINT, p_ContentItemName VARCHAR(512), p_ContentItemVersionNumber INT,
    p_FileChecksumSHA1 VARCHAR(40), p_FileLength BIGINT, p_WriteDataType TINYINT,
    OUT p_ContentChange TINYINT, OUT p_Result INT)
proc: BEGIN
    DECLARE v_Length BIGINT DEFAULT NULL;
    DECLARE v_SHA1 CHAR(40);
    DECLARE v_LatestId CHAR(36) DEFAULT NULL;
    DECLARE v_Number INT DEFAULT NULL;
    SET p_ContentChange = 0, p_Result = 0;
    -- A folder item has no image; the checksum and length parameters then hold another item's values.
    IF p_ContentItemType <> 1 THEN
        SET p_FileChecksumSHA1 = NULL, p_FileLength = NULL;
    END IF;
    IF p_WriteDataType & 1 THEN
        IF p_ContentItemType = 1 THEN
            SELECT LENGTH(ImageData), SHA1(ImageData) INTO v_Length, v_SHA1 FROM arch_AssetImages
                WHERE AssetId = p_ContentItemId AND VersionId = p_ContentItemVersionId AND Pending = 1;
            IF v_Length IS NOT NULL THEN
                IF v_Length <> p_FileLength OR v_SHA1 <> p_FileChecksumSHA1 THEN
                    SET p_Result = 1;
                    LEAVE proc;
                END IF;
                UPDATE arch_AssetImages SET Pending = 0, ParentId = NULL, AssetName = NULL
                    WHERE AssetId = p_ContentItemId AND VersionId = p_ContentItemVersionId;
            ELSEIF NOT EXISTS (SELECT 1 FROM arch_AssetImages
                    WHERE AssetId = p_ContentItemId AND VersionId = p_ContentItemVersionId) THEN
                SET p_Result = 3;
                LEAVE proc;
            END IF;
        END IF;
        SELECT VersionId INTO v_LatestId FROM arch_Versions WHERE AssetId = p_BinderAssetId
            ORDER BY VersionNumber DESC LIMIT 1;
        SET p_ContentChange = NOT EXISTS (SELECT 1 FROM arch_BinderContent
            WHERE BinderVersionId = v_LatestId AND ContentItemId = p_ContentItemId
                AND ContentItemVersionId <=> p_ContentItemVersionId AND ContentParentId <=> p_ContentParentId
                AND BINARY ContentItemName = BINARY p_ContentItemName);
    END IF;
    IF p_WriteDataType & 2 THEN
        -- An item version keeps its number; a new one takes the caller's number, or (0) the next one.
        SELECT MAX(ContentItemVersionNumber) INTO v_Number FROM arch_BinderContent
            WHERE ContentItemId = p_ContentItemId AND ContentItemVersionId <=> p_ContentItemVersionId;
        IF v_Number IS NULL THEN
            SELECT IF(p_ContentItemVersionNumber > 0, p_ContentItemVersionNumber, IFNULL(MAX(ContentItemVersionNumber), 0) + 1)
                INTO v_Number FROM arch_BinderContent WHERE ContentItemId = p_ContentItemId;
        END IF;
        REPLACE INTO arch_BinderContent (BinderAssetId, BinderVersionId, ContentItemId, ContentItemVersionId,
            ContentParentId, ContentItemType, ContentItemName, ContentItemVersionNumber, FileChecksumSHA1, FileLength)
        VALUES (p_BinderAssetId, p_BinderVersionId, p_ContentItemId, p_ContentItemVersionId, p_ContentParentId,
            p_ContentItemType, p_ContentItemName, v_Number, LOWER(p_FileChecksumSHA1), p_FileLength);
    END IF;
END//

-- The number of items in the binder's latest version.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkContentChangeComplete(p_AssetId CHAR(36), OUT p_Count INT)
BEGIN
    SELECT COUNT(*) INTO p_Count FROM arch_BinderContent
        WHERE BinderVersionId = (SELECT VersionId FROM arch_Versions WHERE AssetId = p_AssetId
            ORDER BY VersionNumber DESC LIMIT 1);
END//

-- Copies the items of one binder version into another that has none yet (items keep their images).
CREATE OR REPLACE PROCEDURE arch_CopyBinderContent(p_FromVersionId CHAR(36), p_ToAssetId CHAR(36), p_ToVersionId CHAR(36))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_BinderContent WHERE BinderVersionId = p_ToVersionId) THEN
        INSERT INTO arch_BinderContent (BinderAssetId, BinderVersionId, ContentItemId, ContentItemVersionId,
            ContentParentId, ContentItemType, ContentItemName, ContentItemVersionNumber, FileChecksumSHA1, FileLength)
        SELECT p_ToAssetId, p_ToVersionId, ContentItemId, ContentItemVersionId,
                IF(ContentParentId = BinderAssetId, p_ToAssetId, ContentParentId), ContentItemType, ContentItemName,
                ContentItemVersionNumber, FileChecksumSHA1, FileLength
            FROM arch_BinderContent WHERE BinderVersionId = p_FromVersionId;
    END IF;
END//

-- Adds a binder version row, its length the sum of its file items.
CREATE OR REPLACE PROCEDURE arch_AddBinderVersion(p_AssetId CHAR(36), p_VersionId CHAR(36), p_VersionNumber INT,
    p_DateTimeStamp DATETIME, p_User VARCHAR(260), p_UserComments TEXT)
BEGIN
    INSERT INTO arch_Versions (VersionId, AssetId, VersionNumber, FileLength, CreateDate, User, UserComments)
    SELECT p_VersionId, p_AssetId, p_VersionNumber, IFNULL(SUM(FileLength), 0), IFNULL(p_DateTimeStamp, UTC_TIMESTAMP()),
            p_User, p_UserComments
        FROM arch_BinderContent WHERE BinderVersionId = p_VersionId;
END//

-- Makes a new binder (version 1) from the items written before, in the caller's transaction.
-- 2 = the parent already holds that name.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkCompleteAdd(p_AssetPath TEXT, p_ParentAssetPath TEXT,
    p_AssetPathChecksum BIGINT, p_ParentAssetPathChecksum BIGINT, p_AssetId CHAR(36), p_VersionId CHAR(36),
    p_ParentId VARCHAR(64), p_AssetName VARCHAR(512), p_AssetDesc VARCHAR(260), p_User VARCHAR(260),
    p_UserComments TEXT, p_DateTimeStamp DATETIME, OUT p_Result INT)
BEGIN
    IF EXISTS (SELECT 1 FROM arch_Assets WHERE ParentId = arch_TrimId(p_ParentId) AND AssetName = p_AssetName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        VALUES (p_AssetId, arch_TrimId(p_ParentId), 3, p_AssetName, p_AssetDesc,
            arch_AssetPathId(p_AssetPath, p_AssetPathChecksum), IFNULL(p_DateTimeStamp, UTC_TIMESTAMP()));
        CALL arch_AddBinderVersion(p_AssetId, p_VersionId, 1, p_DateTimeStamp, p_User, p_UserComments);
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, p_VersionId, 1, p_User, 0, NULL,
            p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Checks a binder out for a new version (its items' uploads are started by the caller). A check-out by
-- the same user is kept. p_AssetImageDataForVersion: whether p_CheckForAssetImageDataVersionId has data.
-- 1 = binder not found, 3 = checked out by another user.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkStartWithCheckOut(p_AssetId CHAR(36), p_User VARCHAR(260),
    p_FileUncPath VARCHAR(1024), p_CheckForAssetImageDataVersionId CHAR(36), OUT p_Result INT,
    OUT p_CheckOutDate DATETIME, OUT p_AssetImageDataForVersion TINYINT)
BEGIN
    DECLARE v_User VARCHAR(260) DEFAULT NULL;
    SET p_CheckOutDate = NULL, p_AssetImageDataForVersion = NULL;
    SELECT InUseUser, InUseDate INTO v_User, p_CheckOutDate FROM arch_InUseStatus WHERE AssetId = p_AssetId;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId AND Type = 3) THEN
        SET p_Result = 1;
    ELSEIF v_User IS NOT NULL AND v_User <> p_User THEN
        SET p_Result = 3;
    ELSE
        IF v_User IS NULL THEN
            SET p_CheckOutDate = UTC_TIMESTAMP();
            INSERT INTO arch_InUseStatus (AssetId, InUseUser, InUseDate, InUseUncPath)
            VALUES (p_AssetId, p_User, p_CheckOutDate, p_FileUncPath);
        END IF;
        IF p_CheckForAssetImageDataVersionId IS NOT NULL THEN
            SET p_AssetImageDataForVersion = arch_HasData(p_AssetId, p_CheckForAssetImageDataVersionId);
        END IF;
        SET p_Result = 0;
    END IF;
END//

-- Ends a new version (p_OperationType 0), a check-in (1) or a promote of p_SourceVersionId (2), in the
-- caller's transaction. A new version is made on a content change and on every promote; it lists the
-- items written for it, or the latest version's when none were. The check-out ends unless kept.
-- 1 = binder not found.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkCompleteAddNewVersionCheckInPromote(p_AssetPath TEXT,
    p_AssetPathChecksum BIGINT, p_AssetId CHAR(36), p_SourceVersionId CHAR(36), p_DestinationVersionId CHAR(36),
    p_User VARCHAR(260), p_UserComments TEXT, p_KeepCheckedOut TINYINT, p_ContentChange TINYINT,
    p_DateTimeStamp DATETIME, p_OperationType TINYINT, OUT p_SourceVersionNumber INT, OUT p_VersionNumber INT,
    OUT p_Result INT)
BEGIN
    DECLARE v_LatestId CHAR(36) DEFAULT NULL;
    DECLARE v_VersionId CHAR(36);
    SET p_SourceVersionNumber = NULL, p_VersionNumber = 0;
    SELECT VersionId, VersionNumber INTO v_LatestId, p_VersionNumber FROM arch_Versions WHERE AssetId = p_AssetId
        ORDER BY VersionNumber DESC LIMIT 1;
    SELECT VersionNumber INTO p_SourceVersionNumber FROM arch_Versions
        WHERE AssetId = p_AssetId AND VersionId = p_SourceVersionId;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId AND Type = 3) THEN
        SET p_Result = 1;
    ELSE
        SET v_VersionId = v_LatestId;
        IF p_ContentChange OR p_OperationType = 2 THEN
            CALL arch_CopyBinderContent(v_LatestId, p_AssetId, p_DestinationVersionId);
            SET p_VersionNumber = p_VersionNumber + 1, v_VersionId = p_DestinationVersionId;
            CALL arch_AddBinderVersion(p_AssetId, p_DestinationVersionId, p_VersionNumber, p_DateTimeStamp, p_User,
                p_UserComments);
        END IF;
        IF NOT p_KeepCheckedOut THEN
            DELETE FROM arch_InUseStatus WHERE AssetId = p_AssetId;
        END IF;
        CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, v_VersionId, p_VersionNumber, p_User,
            ELT(p_OperationType + 1, 5, 4, 6), IF(p_OperationType = 2, p_SourceVersionNumber, NULL), p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Copies a binder version as version 1 of a new binder, in the caller's transaction. Its items are the
-- ones written for it, or the source version's when none were.
-- 1 = source version not found, 2 = the destination parent is not found or already holds that name.
CREATE OR REPLACE PROCEDURE arch_WriteBinderChunkCompleteCopy(p_SourceAssetPath TEXT, p_DestinationAssetPath TEXT,
    p_DestinationBinderAssetPath TEXT, p_SourceAssetPathChecksum BIGINT, p_DestinationAssetPathChecksum BIGINT,
    p_DestinationBinderAssetPathChecksum BIGINT, p_SourceAssetName VARCHAR(512), p_DestinationAssetName VARCHAR(512),
    p_SourceAssetId CHAR(36), p_SourceVersionId CHAR(36), p_DestinationAssetId CHAR(36),
    p_DestinationVersionId CHAR(36), p_DestinationParentId VARCHAR(64), p_User VARCHAR(260), p_UserComments TEXT,
    p_DateTimeStamp DATETIME, OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Versions WHERE AssetId = p_SourceAssetId AND VersionId = p_SourceVersionId) THEN
        SET p_Result = 1;
    ELSEIF arch_CannotHold(p_DestinationParentId, p_DestinationAssetName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        SELECT p_DestinationAssetId, arch_TrimId(p_DestinationParentId), 3, p_DestinationAssetName, AssetDesc,
                arch_AssetPathId(p_DestinationBinderAssetPath, p_DestinationBinderAssetPathChecksum),
                IFNULL(p_DateTimeStamp, UTC_TIMESTAMP())
            FROM arch_Assets WHERE AssetId = p_SourceAssetId;
        CALL arch_CopyBinderContent(p_SourceVersionId, p_DestinationAssetId, p_DestinationVersionId);
        CALL arch_AddBinderVersion(p_DestinationAssetId, p_DestinationVersionId, 1, p_DateTimeStamp, p_User,
            p_UserComments);
        CALL arch_LogActivity(p_DestinationAssetId, p_DestinationBinderAssetPath, p_DestinationBinderAssetPathChecksum,
            p_DestinationVersionId, 1, p_User, 7, CONCAT(p_SourceAssetPath, '/', p_SourceAssetName), p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- A binder version's details for reading it. 1 = binder version not found, 3 = its data is deleted.
CREATE OR REPLACE PROCEDURE arch_ReadBinderStart(p_AssetId CHAR(36), p_VersionId CHAR(36), OUT p_VersionNumber INT,
    OUT p_InUse TINYINT, OUT p_InUseUncPath VARCHAR(1024), OUT p_Result INT)
BEGIN
    DECLARE v_State TINYINT DEFAULT NULL;
    SET p_VersionNumber = NULL;
    SELECT VersionNumber, State INTO p_VersionNumber, v_State FROM arch_Versions
        WHERE AssetId = p_AssetId AND VersionId = p_VersionId;
    SET p_InUse = EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId);
    SELECT IFNULL(MAX(InUseUncPath), '') INTO p_InUseUncPath FROM arch_InUseStatus WHERE AssetId = p_AssetId;
    SET p_Result = IF(p_VersionNumber IS NULL, 1, IF(v_State = 0, 0, 3));
END//

-- The items of a binder version (ContentItemId unique); with expanded info also their version numbers
-- and checksums.
CREATE OR REPLACE PROCEDURE arch_GetBinderContent(p_AssetId CHAR(36), p_VersionId CHAR(36), p_IncludeExpandedInfo TINYINT)
BEGIN
    IF p_IncludeExpandedInfo THEN
        SELECT ContentItemId, ContentItemVersionId, ContentParentId, ContentItemType, ContentItemName, FileLength,
                ContentItemVersionNumber, FileChecksumSHA1
            FROM arch_BinderContent WHERE BinderAssetId = p_AssetId AND BinderVersionId = p_VersionId
            ORDER BY ContentItemType, ContentItemName;
    ELSE
        SELECT ContentItemId, ContentItemVersionId, ContentParentId, ContentItemType, ContentItemName, FileLength
            FROM arch_BinderContent WHERE BinderAssetId = p_AssetId AND BinderVersionId = p_VersionId
            ORDER BY ContentItemType, ContentItemName;
    END IF;
END//

-- Property upserts and delete, in the caller's transaction. PropertyValue is UTF-16LE text.
CREATE OR REPLACE PROCEDURE arch_SaveAssetProperty(p_PropertyId CHAR(36), p_AssetId CHAR(36), p_PropertyValue LONGBLOB,
    p_AddEditDate DATETIME)
BEGIN
    INSERT INTO arch_AssetProperties (AssetId, PropertyId, PropertyValue, DateAddEdit)
    VALUES (p_AssetId, p_PropertyId, p_PropertyValue, IFNULL(p_AddEditDate, UTC_TIMESTAMP()))
    ON DUPLICATE KEY UPDATE PropertyValue = VALUES(PropertyValue), DateAddEdit = VALUES(DateAddEdit);
END//

CREATE OR REPLACE PROCEDURE arch_SaveAssetVersionedProperty(p_PropertyId CHAR(36), p_AssetId CHAR(36),
    p_VersionId CHAR(36), p_PropertyValue LONGBLOB, p_AddEditDate DATETIME)
BEGIN
    INSERT INTO arch_AssetVersionedProperties (AssetId, VersionId, PropertyId, PropertyValue, DateAddEdit)
    VALUES (p_AssetId, p_VersionId, p_PropertyId, p_PropertyValue, IFNULL(p_AddEditDate, UTC_TIMESTAMP()))
    ON DUPLICATE KEY UPDATE PropertyValue = VALUES(PropertyValue), DateAddEdit = VALUES(DateAddEdit);
END//

CREATE OR REPLACE PROCEDURE arch_DeleteAssetProperty(p_AssetId CHAR(36), p_PropertyId CHAR(36))
BEGIN
    DELETE FROM arch_AssetProperties WHERE AssetId = p_AssetId AND PropertyId = p_PropertyId;
END//

CREATE OR REPLACE PROCEDURE arch_GetAssetProperties(p_AssetId CHAR(36))
BEGIN
    SELECT PropertyId, AssetId, PropertyValue FROM arch_AssetProperties WHERE AssetId = p_AssetId ORDER BY PropertyId;
END//

CREATE OR REPLACE PROCEDURE arch_GetAssetVersionedProperties(p_AssetId CHAR(36), p_VersionId CHAR(36))
BEGIN
    SELECT PropertyId, AssetId, VersionId, PropertyValue FROM arch_AssetVersionedProperties
        WHERE AssetId = p_AssetId AND VersionId = p_VersionId ORDER BY PropertyId;
END//

CREATE OR REPLACE PROCEDURE arch_GetAssetPropertyValue(p_AssetId CHAR(36), p_PropertyId CHAR(36))
BEGIN
    SELECT PropertyId, AssetId, PropertyValue, DateAddEdit FROM arch_AssetProperties
        WHERE AssetId = p_AssetId AND PropertyId = p_PropertyId;
END//

DELIMITER ;
