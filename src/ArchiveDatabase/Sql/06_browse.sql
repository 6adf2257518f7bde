-- Browsing the tree, labels, versions and history.

DELIMITER //

-- The GUID that names an asset type (AssetConstants) for arch_Assets.Type 0..3.
CREATE OR REPLACE FUNCTION arch_AssetTypeId(p_Type TINYINT) RETURNS CHAR(36) DETERMINISTIC
    RETURN ELT(p_Type + 1, '2e9d0f73-c5e8-4cdb-8705-4f56d1dfed3c', 'cc2746f9-8692-4f9c-86aa-28e5a618a2c3',
        'de4d7464-0b2b-4aeb-9621-6055b2ffa877', '45e6cec9-cbbf-43f5-8449-b61edefb0f42')//

-- Three result sets (Assets, VersionedAssetProperties, LinkAssetProperties) for one asset
-- (p_AssetId), the children of one parent (p_ParentId), or every asset (both NULL).
CREATE OR REPLACE PROCEDURE arch_SelectAssets(p_AssetId CHAR(36), p_ParentId CHAR(36))
BEGIN
    SELECT a.AssetId, a.ParentId, arch_AssetTypeId(a.Type) AS AssetTypeId, a.AssetName, a.AssetDesc,
            p.AssetPath, a.DateCreated
        FROM arch_Assets a LEFT JOIN arch_ActivityLogAssetPath p ON p.AssetPathId = a.AssetPathId
        WHERE (p_AssetId IS NULL OR a.AssetId = p_AssetId) AND (p_ParentId IS NULL OR a.ParentId = p_ParentId)
        ORDER BY a.Type, a.AssetName;
    SELECT a.AssetId, v.VersionId AS LatestVersionId, v.VersionNumber AS LatestVersionNumber, a.PinnedVersionId,
            a.StoreLatestVersionOnly, u.InUseUser, u.InUseDate, u.InUseUncPath
        FROM arch_Assets a
        LEFT JOIN arch_Versions v ON v.AssetId = a.AssetId
            AND v.VersionNumber = (SELECT MAX(VersionNumber) FROM arch_Versions WHERE AssetId = a.AssetId)
        LEFT JOIN arch_InUseStatus u ON u.AssetId = a.AssetId
        WHERE a.Type IN (1, 3)
            AND (p_AssetId IS NULL OR a.AssetId = p_AssetId) AND (p_ParentId IS NULL OR a.ParentId = p_ParentId);
    SELECT a.AssetId AS LinkId, a.TargetAssetId
        FROM arch_Assets a
        WHERE a.Type = 2
            AND (p_AssetId IS NULL OR a.AssetId = p_AssetId) AND (p_ParentId IS NULL OR a.ParentId = p_ParentId);
END//

-- 1 = asset not found (the three result sets are then empty).
CREATE OR REPLACE PROCEDURE arch_GetAsset(p_AssetId VARCHAR(64), OUT p_Result INT)
BEGIN
    SET p_Result = IF(EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId)), 0, 1);
    CALL arch_SelectAssets(arch_TrimId(p_AssetId), NULL);
END//

-- 1 = parent not found.
CREATE OR REPLACE PROCEDURE arch_GetAssetChildren(p_AssetId VARCHAR(64), OUT p_Result INT)
BEGIN
    SET p_Result = IF(EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId)), 0, 1);
    CALL arch_SelectAssets(NULL, arch_TrimId(p_AssetId));
END//

-- Six result sets for a client's cache: the three of arch_SelectAssets for every asset, the working
-- folders (the system ones and the user's on that computer), the file associations (the system ones
-- and the user's) and every asset property.
CREATE OR REPLACE PROCEDURE arch_GetAllAssetData(p_User VARCHAR(260), p_Computer VARCHAR(256))
BEGIN
    CALL arch_SelectAssets(NULL, NULL);
    SELECT ContainerAssetId, User, ComputerName, WorkingFolder FROM arch_WorkingFolders
        WHERE (User = '' AND ComputerName = '') OR (User = IFNULL(p_User, '') AND ComputerName = IFNULL(p_Computer, ''));
    SELECT User, Extension, ApplicationExe, ApplicationName, AutoCheckIn, MonitorType, CommandArgument
        FROM arch_FileAssociations WHERE User IN ('', IFNULL(p_User, ''));
    SELECT PropertyId, AssetId, PropertyValue FROM arch_AssetProperties;
END//

-- Fills the temporary table arch_tmpLabelTargets with the asset a label is added to or removed from
-- and, for a folder, every file and binder under it, each with its latest version (NULL for folders).
CREATE OR REPLACE PROCEDURE arch_LabelTargets(p_AssetId CHAR(36))
BEGIN
    CREATE OR REPLACE TEMPORARY TABLE arch_tmpLabelTargets (AssetId CHAR(36) NOT NULL PRIMARY KEY,
        AssetPathId BIGINT NULL, VersionId CHAR(36) NULL, VersionNumber INT NULL);
    INSERT INTO arch_tmpLabelTargets (AssetId, AssetPathId, VersionId, VersionNumber)
        WITH RECURSIVE t AS (
            SELECT AssetId, Type, AssetPathId FROM arch_Assets WHERE AssetId = p_AssetId
            UNION ALL
            SELECT a.AssetId, a.Type, a.AssetPathId FROM arch_Assets a JOIN t ON a.ParentId = t.AssetId AND t.Type = 0)
        SELECT t.AssetId, t.AssetPathId, v.VersionId, v.VersionNumber
            FROM t LEFT JOIN arch_Versions v ON v.AssetId = t.AssetId
                AND v.VersionNumber = (SELECT MAX(VersionNumber) FROM arch_Versions WHERE AssetId = t.AssetId)
            WHERE t.Type IN (1, 3) OR t.AssetId = p_AssetId;
END//

-- Logs a label action (p_Action) on every labelled target of arch_tmpLabelTargets: the named asset under its
-- given path, the others under their stored paths.
CREATE OR REPLACE PROCEDURE arch_LogLabelTargets(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_User VARCHAR(260), p_Action TINYINT, p_Label VARCHAR(40), p_UserComments TEXT)
BEGIN
    DECLARE v_VersionId CHAR(36) DEFAULT NULL;
    DECLARE v_VersionNumber INT;
    INSERT INTO arch_ActivityLog (AssetId, AssetPathId, VersionId, VersionNumber, ActivityDate, User, Action,
            ActionComments, UserComments, Label)
        SELECT AssetId, AssetPathId, VersionId, VersionNumber, UTC_TIMESTAMP(), p_User, p_Action, p_Label,
            p_UserComments, p_Label
        FROM arch_tmpLabelTargets WHERE AssetId <> p_AssetId AND VersionId IS NOT NULL;
    SELECT VersionId, VersionNumber INTO v_VersionId, v_VersionNumber
        FROM arch_tmpLabelTargets WHERE AssetId = p_AssetId;
    CALL arch_LogActivity(p_AssetId, p_AssetPath, p_AssetPathChecksum, v_VersionId, v_VersionNumber,
        p_User, p_Action, p_Label, p_UserComments, p_Label);
END//

-- Labels the latest version of a file or binder, or of every file and binder under a folder.
-- p_SameLabelExists = one of them has the label already; it then moves to the latest version only
-- when p_ReplaceSameLabel, else nothing changes. A version that an earlier row of the same call (the same
-- connection: arch_tmpLabelsAdded) labelled is left as it is, and is no clash. 1 = asset not found (or a link).
-- Runs in the caller's transaction.
CREATE OR REPLACE PROCEDURE arch_AddLabel(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId VARCHAR(64),
    p_AssetType TINYINT, p_Label VARCHAR(40), p_User VARCHAR(260), p_UserComments TEXT, p_ReplaceSameLabel TINYINT,
    OUT p_SameLabelExists TINYINT, OUT p_Result INT)
BEGIN
    SET p_SameLabelExists = 0;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId) AND Type <> 2) THEN
        SET p_Result = 1;
    ELSE
        CALL arch_LabelTargets(arch_TrimId(p_AssetId));
        CREATE TEMPORARY TABLE IF NOT EXISTS arch_tmpLabelsAdded (AssetId CHAR(36), VersionId CHAR(36), Label VARCHAR(40));
        DELETE t FROM arch_tmpLabelTargets t JOIN arch_tmpLabelsAdded a
            ON a.AssetId = t.AssetId AND a.VersionId = t.VersionId AND a.Label = p_Label;
        SET p_SameLabelExists = EXISTS (SELECT 1 FROM arch_tmpLabelTargets t
            JOIN arch_Labels l ON l.AssetId = t.AssetId AND l.Label = p_Label);
        IF EXISTS (SELECT 1 FROM arch_tmpLabelTargets) AND (NOT p_SameLabelExists OR p_ReplaceSameLabel) THEN
            DELETE l FROM arch_Labels l JOIN arch_tmpLabelTargets t ON t.AssetId = l.AssetId WHERE l.Label = p_Label;
            INSERT INTO arch_Labels (AssetId, VersionId, Label, User, DateAdded)
                SELECT AssetId, VersionId, p_Label, p_User, UTC_TIMESTAMP() FROM arch_tmpLabelTargets
                WHERE VersionId IS NOT NULL;
            INSERT INTO arch_tmpLabelsAdded SELECT AssetId, VersionId, p_Label FROM arch_tmpLabelTargets
                WHERE VersionId IS NOT NULL;
            CALL arch_LogLabelTargets(p_AssetPath, p_AssetPathChecksum, arch_TrimId(p_AssetId), p_User, 13, p_Label,
                p_UserComments);
        END IF;
        DROP TEMPORARY TABLE arch_tmpLabelTargets;
        SET p_Result = 0;
    END IF;
END//

-- Removes a label from a file or binder, or from every file and binder under a folder.
-- p_LabelRemoved = one of them had it. 1 = asset not found (or a link). Runs in the caller's transaction.
CREATE OR REPLACE PROCEDURE arch_RemoveLabel(p_AssetPath TEXT, p_AssetPathChecksum BIGINT, p_AssetId VARCHAR(64),
    p_AssetType TINYINT, p_Label VARCHAR(40), p_User VARCHAR(260), p_UserComments TEXT,
    OUT p_LabelRemoved TINYINT, OUT p_Result INT)
BEGIN
    SET p_LabelRemoved = 0;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId) AND Type <> 2) THEN
        SET p_Result = 1;
    ELSE
        CALL arch_LabelTargets(arch_TrimId(p_AssetId));
        -- Each target's labelled version takes the place of its latest one.
        UPDATE arch_tmpLabelTargets t LEFT JOIN arch_Labels l ON l.AssetId = t.AssetId AND l.Label = p_Label
            LEFT JOIN arch_Versions v ON v.VersionId = l.VersionId
            SET t.VersionId = l.VersionId, t.VersionNumber = v.VersionNumber;
        SET p_LabelRemoved = EXISTS (SELECT 1 FROM arch_tmpLabelTargets WHERE VersionId IS NOT NULL);
        IF p_LabelRemoved THEN
            DELETE l FROM arch_Labels l JOIN arch_tmpLabelTargets t ON t.AssetId = l.AssetId WHERE l.Label = p_Label;
            CALL arch_LogLabelTargets(p_AssetPath, p_AssetPathChecksum, arch_TrimId(p_AssetId), p_User, 14, p_Label,
                p_UserComments);
        END IF;
        DROP TEMPORARY TABLE arch_tmpLabelTargets;
        SET p_Result = 0;
    END IF;
END//

-- The labels on an asset's versions. 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_GetItemLabels(p_AssetId VARCHAR(64), OUT p_Result INT)
BEGIN
    SET p_Result = IF(EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId)), 0, 1);
    SELECT l.AssetId, l.VersionId, v.VersionNumber, l.Label, l.User, l.DateAdded
        FROM arch_Labels l LEFT JOIN arch_Versions v ON v.VersionId = l.VersionId
        WHERE l.AssetId = arch_TrimId(p_AssetId) ORDER BY l.Label;
END//

CREATE OR REPLACE PROCEDURE arch_GetDistinctLabels()
BEGIN
    SELECT DISTINCT Label FROM arch_Labels ORDER BY Label;
END//

-- An asset's versions, oldest first. 1 = asset not found.
CREATE OR REPLACE PROCEDURE arch_GetVersions(p_AssetId VARCHAR(64), OUT p_Result INT)
BEGIN
    SET p_Result = IF(EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = arch_TrimId(p_AssetId)), 0, 1);
    SELECT VersionId, AssetId, VersionNumber, CreateDate, User, UserComments, FileLength, ChecksumSHA1,
            ChecksumCRC32, State
        FROM arch_Versions WHERE AssetId = arch_TrimId(p_AssetId) ORDER BY VersionNumber;
END//

-- Whether an activity-log row passes a history query's date range and version filter
-- (versions come from Add, CheckIn, AddNewVersion, Promote, Copy, Pin and UnPin).
CREATE OR REPLACE FUNCTION arch_InHistory(p_Action TINYINT, p_ActivityDate DATETIME, p_FromDate DATETIME,
    p_ToDate DATETIME, p_VersionActivitiesOnly TINYINT) RETURNS TINYINT DETERMINISTIC
    RETURN (p_FromDate IS NULL OR p_ActivityDate >= p_FromDate) AND (p_ToDate IS NULL OR p_ActivityDate <= p_ToDate)
        AND (NOT IFNULL(p_VersionActivitiesOnly, 0) OR p_Action IN (0, 4, 5, 6, 7, 11, 12))//

-- One page of an asset's activity log, newest first: up to p_RecordCount rows older than p_LastId
-- (0 or NULL: from the newest). Two result sets: the rows, then one row holding the next p_LastId
-- (NULL when no rows follow). 1 = no asset of the types p_Types (no result sets).
CREATE OR REPLACE PROCEDURE arch_ActivityLogHistory(p_Types VARCHAR(8), p_AssetId VARCHAR(64), p_RecordCount INT,
    p_FromDate DATETIME, p_ToDate DATETIME, p_VersionActivitiesOnly TINYINT, p_LastId BIGINT, OUT p_Result INT)
BEGIN
    DECLARE v_AssetId CHAR(36) DEFAULT arch_TrimId(p_AssetId);
    DECLARE v_LastId BIGINT DEFAULT IF(IFNULL(p_LastId, 0) > 0, p_LastId, 9223372036854775807);
    DECLARE v_Count INT DEFAULT IF(IFNULL(p_RecordCount, 0) > 0, p_RecordCount, 2147483647);
    DECLARE v_NextId BIGINT DEFAULT NULL;
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = v_AssetId AND FIND_IN_SET(Type, p_Types)) THEN
        SET p_Result = 1;
    ELSE
        SELECT l.Id, l.AssetId, p.AssetPath, l.VersionId, l.VersionNumber, l.ActivityDate, l.User, l.Action,
                l.ActionComments, l.UserComments, l.Label
            FROM arch_ActivityLog l LEFT JOIN arch_ActivityLogAssetPath p ON p.AssetPathId = l.AssetPathId
            WHERE l.AssetId = v_AssetId AND l.Id < v_LastId
                AND arch_InHistory(l.Action, l.ActivityDate, p_FromDate, p_ToDate, p_VersionActivitiesOnly)
            ORDER BY l.Id DESC LIMIT v_Count;
        SELECT MIN(Id) INTO v_NextId FROM (SELECT Id FROM arch_ActivityLog
            WHERE AssetId = v_AssetId AND Id < v_LastId
                AND arch_InHistory(Action, ActivityDate, p_FromDate, p_ToDate, p_VersionActivitiesOnly)
            ORDER BY Id DESC LIMIT v_Count) page;
        IF NOT EXISTS (SELECT 1 FROM arch_ActivityLog WHERE AssetId = v_AssetId AND Id < v_NextId
                AND arch_InHistory(Action, ActivityDate, p_FromDate, p_ToDate, p_VersionActivitiesOnly)) THEN
            SET v_NextId = NULL;
        END IF;
        SELECT v_NextId AS LastId;
        SET p_Result = 0;
    END IF;
END//

CREATE OR REPLACE PROCEDURE arch_GetVersionedAssetActivityLogHistory(p_AssetId VARCHAR(64), p_RecordCount INT,
    p_FromDate DATETIME, p_ToDate DATETIME, p_VersionActivitiesOnly TINYINT, p_LastId BIGINT, OUT p_Result INT)
BEGIN
    CALL arch_ActivityLogHistory('1,3', p_AssetId, p_RecordCount, p_FromDate, p_ToDate, p_VersionActivitiesOnly,
        p_LastId, p_Result);
END//

CREATE OR REPLACE PROCEDURE arch_GetFolderActivityLogHistory(p_AssetId VARCHAR(64), p_RecordCount INT,
    p_FromDate DATETIME, p_ToDate DATETIME, p_LastId BIGINT, OUT p_Result INT)
BEGIN
    CALL arch_ActivityLogHistory('0', p_AssetId, p_RecordCount, p_FromDate, p_ToDate, 0, p_LastId, p_Result);
END//

CREATE OR REPLACE PROCEDURE arch_GetLinkActivityLogHistory(p_AssetId VARCHAR(64), p_RecordCount INT,
    p_FromDate DATETIME, p_ToDate DATETIME, p_LastId BIGINT, OUT p_Result INT)
BEGIN
    CALL arch_ActivityLogHistory('2', p_AssetId, p_RecordCount, p_FromDate, p_ToDate, 0, p_LastId, p_Result);
END//

DELIMITER ;
