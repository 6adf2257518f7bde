-- Archive database schema (MariaDB), shared by every arch_* procedure.
-- Ids are CHAR(36) in the database's case-insensitive collation. Dates are UTC.
-- Procedure parameter p_X receives the caller's @X. Every file here can be loaded again over itself.
-- Action numbers (ActionTypes) in arch_ActivityLog, with the arguments kept in ActionComments:
--   0 Add, 1 Get, 2 CheckOut, 3 UndoCheckOut, 4 CheckIn, 5 AddNewVersion, 6 Promote ("{0}" source
--   version number), 7 Copy ("{0}" source path), 8 Move ("{0}|{1}" from, to), 9 Rename ("{0}|{1}" old,
--   new name), 10 Delete, 11 Pin ("{0}" version number), 12 UnPin, 13 AddLabel ("{0}" label),
--   14 RemoveLabel ("{0}" label), 15 SetDescription, 16 StoreLatestVersionOnly, 17 DeleteVersion
--   ("{0}" version number).

CREATE TABLE IF NOT EXISTS arch_Assets (
    AssetId CHAR(36) NOT NULL PRIMARY KEY,
    ParentId CHAR(36) NULL,                       -- NULL for the root
    Type TINYINT NOT NULL,                        -- 0 folder, 1 file, 2 link, 3 binder
    AssetName VARCHAR(512) NOT NULL,
    AssetDesc VARCHAR(260) NULL,
    AssetPathId BIGINT NULL,                      -- arch_ActivityLogAssetPath row of its path
    TargetAssetId CHAR(36) NULL,                  -- links
    PinnedVersionId CHAR(36) NULL,
    StoreLatestVersionOnly TINYINT(1) NOT NULL DEFAULT 0,
    SecurityDescriptor LONGBLOB NULL,
    DateCreated DATETIME NOT NULL,
    KEY (ParentId, AssetName)
);

-- Versions of files and binders.
CREATE TABLE IF NOT EXISTS arch_Versions (
    VersionId CHAR(36) NOT NULL PRIMARY KEY,
    AssetId CHAR(36) NOT NULL,
    VersionNumber INT NOT NULL,
    FileLength BIGINT NOT NULL DEFAULT 0,
    ChecksumSHA1 CHAR(40) NULL,
    ChecksumCRC32 BIGINT NULL,                    -- unsigned CRC-32, may be NULL
    CreateDate DATETIME NOT NULL,
    User VARCHAR(260) NULL,
    UserComments TEXT NULL,
    State TINYINT NOT NULL DEFAULT 0,             -- binders: 1 once marked deleted
    UNIQUE KEY (AssetId, VersionNumber)
);

-- File images, keyed by (AssetId, VersionId): a file version's content, or a binder content item's.
-- Pending = 1 while an upload is in progress (Start .. Complete/Cancel).
CREATE TABLE IF NOT EXISTS arch_AssetImages (
    AssetId CHAR(36) NOT NULL,
    VersionId CHAR(36) NOT NULL,
    ImageData LONGBLOB NOT NULL,
    Pending TINYINT(1) NOT NULL DEFAULT 1,
    ParentId CHAR(36) NULL,                       -- pending add: destination parent
    AssetName VARCHAR(512) NULL,                  -- pending add: name
    DateCreated DATETIME NOT NULL,
    PRIMARY KEY (AssetId, VersionId)
);

-- Check-out (in use) state of a file or binder.
CREATE TABLE IF NOT EXISTS arch_InUseStatus (
    AssetId CHAR(36) NOT NULL PRIMARY KEY,
    InUseUser VARCHAR(260) NOT NULL,
    InUseDate DATETIME NOT NULL,
    InUseUncPath VARCHAR(1024) NULL,
    UserComments TEXT NULL
);

CREATE TABLE IF NOT EXISTS arch_ActivityLogAssetPath (
    AssetPathId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    AssetPathChecksum BIGINT NOT NULL,
    AssetPath TEXT NOT NULL,
    KEY (AssetPathChecksum)
);

-- Action numbers are ArchiveCommon.ActionTypes; ActionComments holds its "{0}|{1}" arguments.
CREATE TABLE IF NOT EXISTS arch_ActivityLog (
    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    AssetId CHAR(36) NOT NULL,
    AssetPathId BIGINT NULL,
    VersionId CHAR(36) NULL,
    VersionNumber INT NULL,
    ActivityDate DATETIME NOT NULL,
    User VARCHAR(260) NULL,
    Action TINYINT NOT NULL,
    ActionComments TEXT NULL,
    UserComments TEXT NULL,
    Label VARCHAR(40) NULL,
    KEY (AssetId, Id)
);

CREATE TABLE IF NOT EXISTS arch_Labels (
    AssetId CHAR(36) NOT NULL,
    VersionId CHAR(36) NOT NULL,
    Label VARCHAR(40) NOT NULL,
    User VARCHAR(260) NULL,
    DateAdded DATETIME NOT NULL,
    PRIMARY KEY (AssetId, Label)
);

-- PropertyValue is UTF-16LE text.
CREATE TABLE IF NOT EXISTS arch_AssetProperties (
    AssetId CHAR(36) NOT NULL,
    PropertyId CHAR(36) NOT NULL,
    PropertyValue LONGBLOB NULL,
    DateAddEdit DATETIME NOT NULL,
    PRIMARY KEY (AssetId, PropertyId)
);

CREATE TABLE IF NOT EXISTS arch_AssetVersionedProperties (
    AssetId CHAR(36) NOT NULL,
    VersionId CHAR(36) NOT NULL,
    PropertyId CHAR(36) NOT NULL,
    PropertyValue LONGBLOB NULL,
    DateAddEdit DATETIME NOT NULL,
    PRIMARY KEY (AssetId, VersionId, PropertyId)
);

-- The items (files and folders) of each binder version. File items keep their image in
-- arch_AssetImages under (ContentItemId, ContentItemVersionId).
CREATE TABLE IF NOT EXISTS arch_BinderContent (
    BinderAssetId CHAR(36) NOT NULL,
    BinderVersionId CHAR(36) NOT NULL,
    ContentItemId CHAR(36) NOT NULL,
    ContentItemVersionId CHAR(36) NULL,
    ContentParentId CHAR(36) NULL,
    ContentItemType TINYINT NOT NULL,
    ContentItemName VARCHAR(512) NOT NULL,
    ContentItemVersionNumber INT NULL,
    FileChecksumSHA1 CHAR(40) NULL,
    FileLength BIGINT NULL,
    PRIMARY KEY (BinderVersionId, ContentItemId)
);

-- The root container: every tree starts under it.
INSERT IGNORE INTO arch_Assets (AssetId, ParentId, Type, AssetName, DateCreated)
VALUES ('00000000-0000-0000-0000-000000000000', NULL, 0, '', UTC_TIMESTAMP());

DELIMITER //

-- Strips the "ASSETCENTRE_ARCHIVE:" prefix that parent and container ids may carry.
CREATE OR REPLACE FUNCTION arch_TrimId(p_Id VARCHAR(64)) RETURNS VARCHAR(64) DETERMINISTIC
    RETURN IF(p_Id LIKE 'ASSETCENTRE\_ARCHIVE:%', SUBSTRING(p_Id, 21), p_Id)//

-- Whether a new asset of that name can't go under the parent: the parent is missing or holds the name.
CREATE OR REPLACE FUNCTION arch_CannotHold(p_ParentId VARCHAR(64), p_Name VARCHAR(512)) RETURNS TINYINT READS SQL DATA
    RETURN NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_ParentId))
        OR EXISTS (SELECT 1 FROM arch_Assets WHERE ParentId = arch_TrimId(p_ParentId) AND AssetName = p_Name)//

-- The arch_ActivityLogAssetPath row for a path and its CRC, made when there is none.
CREATE OR REPLACE FUNCTION arch_AssetPathId(p_AssetPath TEXT, p_AssetPathChecksum BIGINT) RETURNS BIGINT
    MODIFIES SQL DATA
BEGIN
    DECLARE v_Id BIGINT DEFAULT NULL;
    IF p_AssetPath IS NULL THEN
        RETURN NULL;
    END IF;
    SELECT AssetPathId INTO v_Id FROM arch_ActivityLogAssetPath
        WHERE AssetPathChecksum = p_AssetPathChecksum AND BINARY AssetPath = BINARY p_AssetPath LIMIT 1;
    IF v_Id IS NULL THEN
        INSERT INTO arch_ActivityLogAssetPath (AssetPathChecksum, AssetPath) VALUES (p_AssetPathChecksum, p_AssetPath);
        SET v_Id = LAST_INSERT_ID();
    END IF;
    RETURN v_Id;
END//

-- Writes one activity-log entry (p_Action: ActionTypes; p_ActionComments: "{0}|{1}" arguments).
CREATE OR REPLACE PROCEDURE arch_LogActivity(p_AssetId CHAR(36), p_AssetPath TEXT, p_AssetPathChecksum BIGINT,
    p_VersionId CHAR(36), p_VersionNumber INT, p_User VARCHAR(260), p_Action TINYINT,
    p_ActionComments TEXT, p_UserComments TEXT, p_Label VARCHAR(40))
BEGIN
    INSERT INTO arch_ActivityLog (AssetId, AssetPathId, VersionId, VersionNumber, ActivityDate, User,
        Action, ActionComments, UserComments, Label)
    VALUES (p_AssetId, arch_AssetPathId(p_AssetPath, p_AssetPathChecksum), p_VersionId, p_VersionNumber,
        UTC_TIMESTAMP(), p_User, p_Action, p_ActionComments, p_UserComments, p_Label);
END//

DELIMITER ;
