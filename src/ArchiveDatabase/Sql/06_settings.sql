-- Working folders, file associations, monitor poll rate, security descriptors
-- and statistics.
-- A working folder or file association with User '' (and ComputerName '') is the system one, set for
-- everybody; a personal one belongs to a user (on a computer). A NULL user or computer means ''.

CREATE TABLE IF NOT EXISTS arch_WorkingFolders (
    ContainerAssetId CHAR(36) NOT NULL,
    User VARCHAR(260) NOT NULL DEFAULT '',
    ComputerName VARCHAR(128) NOT NULL DEFAULT '',
    WorkingFolder VARCHAR(1024) NOT NULL,
    PRIMARY KEY (ContainerAssetId, User, ComputerName)
);

-- Extension is kept upper case without leading dots, as GetFileAssociation asks for it.
-- MonitorType is ArchiveCommon.FileAssociationMonitorTypes.
CREATE TABLE IF NOT EXISTS arch_FileAssociations (
    User VARCHAR(260) NOT NULL DEFAULT '',
    Extension VARCHAR(40) NOT NULL,
    ApplicationExe VARCHAR(256) NULL,
    ApplicationName VARCHAR(256) NULL,
    AutoCheckIn TINYINT(1) NOT NULL DEFAULT 0,
    MonitorType TINYINT UNSIGNED NOT NULL DEFAULT 0,
    CommandArgument VARCHAR(256) NULL,
    PRIMARY KEY (User, Extension)
);

-- Server-wide settings by name; 'MonitorPollRate' holds UTF-16LE text.
CREATE TABLE IF NOT EXISTS arch_Settings (
    SettingName VARCHAR(64) NOT NULL PRIMARY KEY,
    SettingValue LONGBLOB NULL
);

DELIMITER //

-- 1 = the container is not an asset.
CREATE OR REPLACE PROCEDURE arch_SetWorkingFolder(p_ContainerAssetId VARCHAR(64), p_WorkingFolder VARCHAR(1024),
    p_User VARCHAR(260), p_ComputerName VARCHAR(128), OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_ContainerAssetId)) THEN
        SET p_Result = 1;
    ELSE
        REPLACE INTO arch_WorkingFolders (ContainerAssetId, User, ComputerName, WorkingFolder)
        VALUES (arch_TrimId(p_ContainerAssetId), IFNULL(p_User, ''), IFNULL(p_ComputerName, ''), p_WorkingFolder);
        SET p_Result = 0;
    END IF;
END//

-- The container's system working folder and the user's own on that computer (NULL when none).
CREATE OR REPLACE PROCEDURE arch_GetWorkingFolderInfo(p_AssetId VARCHAR(64), p_User VARCHAR(260),
    p_ComputerName VARCHAR(128), OUT p_SystemWorkingFolder VARCHAR(1024), OUT p_PersonalWorkingFolder VARCHAR(1024))
BEGIN
    SET p_SystemWorkingFolder = (SELECT WorkingFolder FROM arch_WorkingFolders
        WHERE ContainerAssetId = arch_TrimId(p_AssetId) AND User = '' AND ComputerName = '');
    SET p_PersonalWorkingFolder = (SELECT WorkingFolder FROM arch_WorkingFolders
        WHERE ContainerAssetId = arch_TrimId(p_AssetId) AND User = IFNULL(p_User, '')
            AND ComputerName = IFNULL(p_ComputerName, '') AND User <> '');
END//

-- Hands back the folder it deletes. 1 = there is none.
CREATE OR REPLACE PROCEDURE arch_DeleteWorkingFolder(p_ContainerAssetId VARCHAR(64), p_User VARCHAR(260),
    p_ComputerName VARCHAR(128), OUT p_WorkingFolder VARCHAR(1024), OUT p_Result INT)
BEGIN
    SET p_WorkingFolder = (SELECT WorkingFolder FROM arch_WorkingFolders
        WHERE ContainerAssetId = arch_TrimId(p_ContainerAssetId) AND User = IFNULL(p_User, '')
            AND ComputerName = IFNULL(p_ComputerName, ''));
    IF p_WorkingFolder IS NULL THEN
        SET p_Result = 1;
    ELSE
        DELETE FROM arch_WorkingFolders WHERE ContainerAssetId = arch_TrimId(p_ContainerAssetId)
            AND User = IFNULL(p_User, '') AND ComputerName = IFNULL(p_ComputerName, '');
        SET p_Result = 0;
    END IF;
END//

-- The extension as stored: upper case, no leading dots.
CREATE OR REPLACE FUNCTION arch_FileExtension(p_Extension VARCHAR(260)) RETURNS VARCHAR(260) DETERMINISTIC
    RETURN UPPER(TRIM(LEADING '.' FROM p_Extension))//

-- 1 = no extension.
CREATE OR REPLACE PROCEDURE arch_SetFileAssociation(p_Extension VARCHAR(40), p_User VARCHAR(260),
    p_ApplicationExe VARCHAR(256), p_ApplicationName VARCHAR(256), p_AutoCheckIn TINYINT,
    p_MonitorType TINYINT UNSIGNED, p_CommandArgument VARCHAR(256), OUT p_Result INT)
BEGIN
    IF IFNULL(arch_FileExtension(p_Extension), '') = '' THEN
        SET p_Result = 1;
    ELSE
        REPLACE INTO arch_FileAssociations (User, Extension, ApplicationExe, ApplicationName, AutoCheckIn,
            MonitorType, CommandArgument)
        VALUES (IFNULL(p_User, ''), arch_FileExtension(p_Extension), p_ApplicationExe, p_ApplicationName,
            IFNULL(p_AutoCheckIn, 0), IFNULL(p_MonitorType, 0), p_CommandArgument);
        SET p_Result = 0;
    END IF;
END//

-- The user's association for the extension, else the system one; p_User becomes the owner found
-- (NULL, with every output NULL, when there is none).
CREATE OR REPLACE PROCEDURE arch_GetFileAssociation(p_Extension VARCHAR(260), INOUT p_User VARCHAR(260),
    OUT p_ApplicationExe VARCHAR(256), OUT p_ApplicationName VARCHAR(256), OUT p_AutoCheckIn TINYINT,
    OUT p_MonitorType TINYINT UNSIGNED, OUT p_CommandArgument VARCHAR(256))
BEGIN
    DECLARE v_User VARCHAR(260) DEFAULT NULL;
    SELECT User, ApplicationExe, ApplicationName, AutoCheckIn, MonitorType, CommandArgument
        INTO v_User, p_ApplicationExe, p_ApplicationName, p_AutoCheckIn, p_MonitorType, p_CommandArgument
        FROM arch_FileAssociations
        WHERE Extension = arch_FileExtension(p_Extension) AND User IN (IFNULL(p_User, ''), '')
        ORDER BY User = '' LIMIT 1;
    SET p_User = v_User;
END//

-- Hands back the settings it deletes. 1 = there is none.
CREATE OR REPLACE PROCEDURE arch_DeleteFileAssociation(p_Extension VARCHAR(40), p_User VARCHAR(260),
    OUT p_ApplicationExe VARCHAR(256), OUT p_ApplicationName VARCHAR(256), OUT p_AutoCheckIn TINYINT,
    OUT p_MonitorType TINYINT UNSIGNED, OUT p_CommandArgument VARCHAR(256), OUT p_Result INT)
BEGIN
    DECLARE v_Found INT DEFAULT 0;
    SELECT 1, ApplicationExe, ApplicationName, AutoCheckIn, MonitorType, CommandArgument
        INTO v_Found, p_ApplicationExe, p_ApplicationName, p_AutoCheckIn, p_MonitorType, p_CommandArgument
        FROM arch_FileAssociations WHERE User = IFNULL(p_User, '') AND Extension = arch_FileExtension(p_Extension);
    IF v_Found = 0 THEN
        SET p_Result = 1;
    ELSE
        DELETE FROM arch_FileAssociations WHERE User = IFNULL(p_User, '') AND Extension = arch_FileExtension(p_Extension);
        SET p_Result = 0;
    END IF;
END//

CREATE OR REPLACE PROCEDURE arch_GetFileAssociationList(p_User VARCHAR(260))
BEGIN
    SELECT User, Extension, ApplicationExe, ApplicationName, AutoCheckIn, MonitorType, CommandArgument
        FROM arch_FileAssociations WHERE User = IFNULL(p_User, '') ORDER BY Extension;
END//

CREATE OR REPLACE PROCEDURE arch_SetMonitorPollRate(p_PollRate LONGBLOB)
BEGIN
    REPLACE INTO arch_Settings (SettingName, SettingValue) VALUES ('MonitorPollRate', p_PollRate);
END//

-- The poll rate as a number (no row when it was never set).
CREATE OR REPLACE PROCEDURE arch_GetMonitorPollRate()
BEGIN
    SELECT CAST(CONVERT(SettingValue USING utf16le) AS INT) AS PollRate
        FROM arch_Settings WHERE SettingName = 'MonitorPollRate';
END//

-- A NULL descriptor clears it. 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_SaveAssetSecurityDescriptor(p_AssetId CHAR(36), p_SecurityData LONGBLOB,
    OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_AssetId) THEN
        SET p_Result = 1;
    ELSE
        UPDATE arch_Assets SET SecurityDescriptor = p_SecurityData WHERE AssetId = p_AssetId;
        SET p_Result = 0;
    END IF;
END//

CREATE OR REPLACE PROCEDURE arch_GetAssetSecurityDescriptor(p_AssetId CHAR(36))
BEGIN
    SELECT SecurityDescriptor AS SecurityData FROM arch_Assets WHERE AssetId = p_AssetId;
END//

-- Counts leave out the root.
CREATE OR REPLACE PROCEDURE arch_GetAssetCountTotal()
BEGIN
    SELECT COUNT(*) FROM arch_Assets WHERE ParentId IS NOT NULL;
END//

CREATE OR REPLACE PROCEDURE arch_GetAssetTypeCounts()
BEGIN
    SELECT Type, COUNT(*) AS AssetCount FROM arch_Assets WHERE ParentId IS NOT NULL GROUP BY Type ORDER BY Type;
END//

CREATE OR REPLACE PROCEDURE arch_GetActivityLogDistinctUsers()
BEGIN
    SELECT DISTINCT User FROM arch_ActivityLog WHERE User IS NOT NULL ORDER BY User;
END//

CREATE OR REPLACE PROCEDURE arch_GetCheckedOutDistinctUsers()
BEGIN
    SELECT DISTINCT InUseUser AS User FROM arch_InUseStatus ORDER BY InUseUser;
END//

-- sp_spaceused of one table of arch_tmpTableSpace (filled by the caller): name, rows, reserved, data,
-- index_size, unused ("n KB"); data is what is reserved beyond the index and the free space.
CREATE OR REPLACE PROCEDURE arch_TableSpaceUsed(p_Table VARCHAR(64))
BEGIN
    SELECT TABLE_NAME AS name, TABLE_ROWS AS `rows`, CONCAT(Reserved DIV 1024, ' KB') AS reserved,
        CONCAT(GREATEST(Reserved - INDEX_LENGTH - DATA_FREE, 0) DIV 1024, ' KB') AS data,
        CONCAT(INDEX_LENGTH DIV 1024, ' KB') AS index_size, CONCAT(DATA_FREE DIV 1024, ' KB') AS unused
        FROM arch_tmpTableSpace WHERE TABLE_NAME = p_Table;
END//

-- Six result sets, as SQL Server's @@VERSION and sp_spaceused give them: the version; the database
-- (name, size, unallocated space in MB); its totals in KB; then the file images, the activity log
-- and the activity log paths. A table's reserved size is its file's allocated size, which follows what
-- is stored (InnoDB's DATA_LENGTH is an estimate refreshed in the background).
CREATE OR REPLACE PROCEDURE arch_GetDatabaseInformationStatistics()
BEGIN
    CREATE OR REPLACE TEMPORARY TABLE arch_tmpTableSpace AS
        SELECT TABLE_NAME, TABLE_ROWS, INDEX_LENGTH, DATA_FREE,
            IFNULL(s.ALLOCATED_SIZE, DATA_LENGTH + INDEX_LENGTH + DATA_FREE) AS Reserved
        FROM information_schema.TABLES t LEFT JOIN information_schema.INNODB_SYS_TABLESPACES s
            ON s.NAME = CONCAT(t.TABLE_SCHEMA, '/', t.TABLE_NAME)
        WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE';
    SELECT VERSION() AS Version;
    SELECT DATABASE() AS database_name, CONCAT(ROUND(SUM(Reserved) / 1048576, 2), ' MB') AS database_size,
        CONCAT(ROUND(SUM(DATA_FREE) / 1048576, 2), ' MB') AS `unallocated space` FROM arch_tmpTableSpace;
    SELECT CONCAT(SUM(Reserved) DIV 1024, ' KB') AS reserved,
        CONCAT(SUM(GREATEST(Reserved - INDEX_LENGTH - DATA_FREE, 0)) DIV 1024, ' KB') AS data,
        CONCAT(SUM(INDEX_LENGTH) DIV 1024, ' KB') AS index_size, CONCAT(SUM(DATA_FREE) DIV 1024, ' KB') AS unused
        FROM arch_tmpTableSpace;
    CALL arch_TableSpaceUsed('arch_AssetImages');
    CALL arch_TableSpaceUsed('arch_ActivityLog');
    CALL arch_TableSpaceUsed('arch_ActivityLogAssetPath');
    DROP TEMPORARY TABLE arch_tmpTableSpace;
END//

DELIMITER ;
