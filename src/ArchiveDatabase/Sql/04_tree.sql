-- The asset tree: copying folders, links, move, rename, descriptions and delete.
-- Each asset keeps its current path in arch_Assets.AssetPathId; a rename or move re-points its whole subtree.

DELIMITER //

-- The CRC that the C# sends with a path: CRC-32 of the UTF-16LE bytes of the lower-cased path
-- (lower-cased as .NET does: uca1400 maps U+1E9E to U+00DF, general_ci leaves it).
CREATE OR REPLACE FUNCTION arch_AssetPathChecksum(p_AssetPath TEXT) RETURNS BIGINT DETERMINISTIC
    RETURN CRC32(CONVERT(LOWER(p_AssetPath COLLATE utf8mb4_uca1400_as_ci) USING utf16le))//

-- Fills the temporary table arch_tmp_Subtree with an asset (Depth 0) and everything below it, each with
-- its path built from p_AssetPath, the asset's own path.
CREATE OR REPLACE PROCEDURE arch_FillSubtree(p_AssetId CHAR(36), p_AssetPath TEXT)
BEGIN
    DROP TEMPORARY TABLE IF EXISTS arch_tmp_Subtree;
    CREATE TEMPORARY TABLE arch_tmp_Subtree (AssetId CHAR(36) NOT NULL PRIMARY KEY, AssetPath TEXT NOT NULL,
        Depth INT NOT NULL);
    INSERT INTO arch_tmp_Subtree
        WITH RECURSIVE s (AssetId, AssetPath, Depth) AS (
            SELECT AssetId, CAST(p_AssetPath AS CHAR(8000)), 0 FROM arch_Assets WHERE AssetId = p_AssetId
            UNION ALL
            SELECT a.AssetId, CONCAT(s.AssetPath, '/', a.AssetName), s.Depth + 1
                FROM arch_Assets a JOIN s ON a.ParentId = s.AssetId)
        SELECT AssetId, AssetPath, Depth FROM s;
END//

-- Points the asset at its new path and everything below it at the paths that follow from it.
CREATE OR REPLACE PROCEDURE arch_SetSubtreePaths(p_AssetId CHAR(36), p_AssetPath TEXT, p_AssetPathChecksum BIGINT)
BEGIN
    CALL arch_FillSubtree(p_AssetId, p_AssetPath);
    UPDATE arch_Assets a JOIN arch_tmp_Subtree t ON t.AssetId = a.AssetId
        SET a.AssetPathId = arch_AssetPathId(t.AssetPath,
            IF(t.Depth = 0, p_AssetPathChecksum, arch_AssetPathChecksum(t.AssetPath)));
    DROP TEMPORARY TABLE arch_tmp_Subtree;
END//

-- Copies one folder (the folder alone: the caller copies what lies below it) under the destination parent.
-- 1 = source folder not found, 2 = the destination parent is not found or already holds that name.
CREATE OR REPLACE PROCEDURE arch_CopyFolder(p_SourceAssetPath TEXT, p_DestinationAssetPath TEXT,
    p_DestinationFolderAssetPath TEXT, p_SourceAssetPathChecksum BIGINT, p_DestinationAssetPathChecksum BIGINT,
    p_DestinationFolderAssetPathChecksum BIGINT, p_SourceFolderName VARCHAR(512), p_DestinationFolderName VARCHAR(512),
    p_SourceFolderId CHAR(36), p_DestinationFolderId CHAR(36), p_DestinationParentId VARCHAR(64),
    p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_SourceFolderId AND Type = 0) THEN
        SET p_Result = 1;
    ELSEIF arch_CannotHold(p_DestinationParentId, p_DestinationFolderName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, DateCreated)
        SELECT p_DestinationFolderId, arch_TrimId(p_DestinationParentId), 0, p_DestinationFolderName, AssetDesc,
            arch_AssetPathId(p_DestinationFolderAssetPath, p_DestinationFolderAssetPathChecksum), UTC_TIMESTAMP()
            FROM arch_Assets WHERE AssetId = p_SourceFolderId;
        CALL arch_LogActivity(p_DestinationFolderId, p_DestinationFolderAssetPath, p_DestinationFolderAssetPathChecksum,
            NULL, NULL, p_User, 7, CONCAT(p_SourceAssetPath, '/', p_SourceFolderName), p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Adds a link to a target asset. 2 = the parent is not found or already holds that name.
CREATE OR REPLACE PROCEDURE arch_AddLink(p_LinkAssetPath TEXT, p_ParentAssetPath TEXT, p_LinkAssetPathChecksum BIGINT,
    p_ParentAssetPathChecksum BIGINT, p_LinkId CHAR(36), p_ParentId VARCHAR(64), p_Type TINYINT,
    p_LinkName VARCHAR(512), p_AssetDesc VARCHAR(260), p_TargetAssetId CHAR(36), p_User VARCHAR(260),
    p_UserComments TEXT, OUT p_Result INT)
BEGIN
    IF arch_CannotHold(p_ParentId, p_LinkName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, TargetAssetId, DateCreated)
        VALUES (p_LinkId, arch_TrimId(p_ParentId), p_Type, p_LinkName, p_AssetDesc,
            arch_AssetPathId(p_LinkAssetPath, p_LinkAssetPathChecksum), p_TargetAssetId, UTC_TIMESTAMP());
        CALL arch_LogActivity(p_LinkId, p_LinkAssetPath, p_LinkAssetPathChecksum, NULL, NULL, p_User, 0, NULL,
            p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- Copies a link (same target and description) under the destination parent.
-- 1 = source link not found, 2 = the destination parent is not found or already holds that name.
CREATE OR REPLACE PROCEDURE arch_CopyLink(p_SourceAssetPath TEXT, p_DestinationAssetPath TEXT,
    p_DestinationLinkAssetPath TEXT, p_SourceAssetPathChecksum BIGINT, p_DestinationAssetPathChecksum BIGINT,
    p_DestinationLinkAssetPathChecksum BIGINT, p_SourceLinkName VARCHAR(512), p_DestinationLinkName VARCHAR(512),
    p_SourceLinkId CHAR(36), p_DestinationLinkId CHAR(36), p_DestinationParentId VARCHAR(64),
    p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_SourceLinkId AND Type = 2) THEN
        SET p_Result = 1;
    ELSEIF arch_CannotHold(p_DestinationParentId, p_DestinationLinkName) THEN
        SET p_Result = 2;
    ELSE
        INSERT INTO arch_Assets (AssetId, ParentId, Type, AssetName, AssetDesc, AssetPathId, TargetAssetId, DateCreated)
        SELECT p_DestinationLinkId, arch_TrimId(p_DestinationParentId), 2, p_DestinationLinkName, AssetDesc,
            arch_AssetPathId(p_DestinationLinkAssetPath, p_DestinationLinkAssetPathChecksum), TargetAssetId,
            UTC_TIMESTAMP()
            FROM arch_Assets WHERE AssetId = p_SourceLinkId;
        CALL arch_LogActivity(p_DestinationLinkId, p_DestinationLinkAssetPath, p_DestinationLinkAssetPathChecksum,
            NULL, NULL, p_User, 7, CONCAT(p_SourceAssetPath, '/', p_SourceLinkName), p_UserComments, NULL);
        SET p_Result = 0;
    END IF;
END//

-- 1 = no link of that id.
CREATE OR REPLACE PROCEDURE arch_GetTargetAssetId(p_LinkAssetId CHAR(36), OUT p_TargetAssetId VARCHAR(36),
    OUT p_Result INT)
BEGIN
    SET p_TargetAssetId = NULL;
    SELECT IFNULL(TargetAssetId, '') INTO p_TargetAssetId FROM arch_Assets WHERE AssetId = p_LinkAssetId AND Type = 2;
    SET p_Result = IF(p_TargetAssetId IS NULL, 1, 0);
END//

-- 1 = no link of that id.
CREATE OR REPLACE PROCEDURE arch_SetTargetAssetId(p_LinkAssetId CHAR(36), p_TargetAssetId CHAR(36), OUT p_Result INT)
BEGIN
    IF EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = p_LinkAssetId AND Type = 2) THEN
        UPDATE arch_Assets SET TargetAssetId = p_TargetAssetId WHERE AssetId = p_LinkAssetId;
        SET p_Result = 0;
    ELSE
        SET p_Result = 1;
    END IF;
END//

-- Moves an asset and what lies below it under another parent.
-- 1 = asset or destination parent not found, 2 = the destination already holds that name,
-- 99 = the destination lies inside the asset itself.
CREATE OR REPLACE PROCEDURE arch_MoveAsset(p_SourceAssetPath TEXT, p_DestinationAssetPath TEXT,
    p_SourceAssetPathChecksum BIGINT, p_DestinationAssetPathChecksum BIGINT, p_AssetId CHAR(36),
    p_DestinationParentId VARCHAR(64), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    DECLARE v_Name VARCHAR(512) DEFAULT NULL;
    DECLARE v_ParentId CHAR(36) DEFAULT arch_TrimId(p_DestinationParentId);
    DECLARE v_Inside INT;
    SELECT AssetName INTO v_Name FROM arch_Assets WHERE AssetId = p_AssetId;
    WITH RECURSIVE up (AssetId, ParentId) AS (
        SELECT AssetId, ParentId FROM arch_Assets WHERE AssetId = v_ParentId
        UNION ALL
        SELECT a.AssetId, a.ParentId FROM arch_Assets a JOIN up ON a.AssetId = up.ParentId)
    SELECT COUNT(*) INTO v_Inside FROM up WHERE AssetId = p_AssetId;
    IF v_Name IS NULL OR NOT EXISTS (SELECT 1 FROM arch_Assets WHERE AssetId = v_ParentId) THEN
        SET p_Result = 1;
    ELSEIF v_Inside > 0 THEN
        SET p_Result = 99;
    ELSEIF EXISTS (SELECT 1 FROM arch_Assets WHERE ParentId = v_ParentId AND AssetName = v_Name
            AND AssetId <> p_AssetId) THEN
        SET p_Result = 2;
    ELSE
        START TRANSACTION;
        UPDATE arch_Assets SET ParentId = v_ParentId WHERE AssetId = p_AssetId;
        CALL arch_SetSubtreePaths(p_AssetId, p_DestinationAssetPath, p_DestinationAssetPathChecksum);
        CALL arch_LogActivity(p_AssetId, p_DestinationAssetPath, p_DestinationAssetPathChecksum, NULL, NULL, p_User, 8,
            CONCAT(p_SourceAssetPath, '|', p_DestinationAssetPath), p_UserComments, NULL);
        COMMIT;
        SET p_Result = 0;
    END IF;
END//

-- Renames an asset; what lies below it follows to the new path. @Type and @OldAssetName are set whenever
-- the asset exists. 1 = not found, 2 = a sibling has that name, 3 = it is checked out.
CREATE OR REPLACE PROCEDURE arch_RenameAsset(p_AssetId CHAR(36), p_NewAssetPath TEXT, p_NewAssetPathCheckSum BIGINT,
    p_NewAssetName VARCHAR(512), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Type TINYINT,
    OUT p_OldAssetName VARCHAR(512), OUT p_Result INT)
BEGIN
    DECLARE v_ParentId CHAR(36);
    SET p_Type = NULL, p_OldAssetName = NULL;
    SELECT Type, AssetName, ParentId INTO p_Type, p_OldAssetName, v_ParentId FROM arch_Assets WHERE AssetId = p_AssetId;
    IF p_Type IS NULL THEN
        SET p_Result = 1;
    ELSEIF EXISTS (SELECT 1 FROM arch_InUseStatus WHERE AssetId = p_AssetId) THEN
        SET p_Result = 3;
    ELSEIF EXISTS (SELECT 1 FROM arch_Assets WHERE ParentId = v_ParentId AND AssetName = p_NewAssetName
            AND AssetId <> p_AssetId) THEN
        SET p_Result = 2;
    ELSE
        START TRANSACTION;
        UPDATE arch_Assets SET AssetName = p_NewAssetName WHERE AssetId = p_AssetId;
        CALL arch_SetSubtreePaths(p_AssetId, p_NewAssetPath, p_NewAssetPathCheckSum);
        CALL arch_LogActivity(p_AssetId, p_NewAssetPath, p_NewAssetPathCheckSum, NULL, NULL, p_User, 9,
            CONCAT(p_OldAssetName, '|', p_NewAssetName), p_UserComments, NULL);
        COMMIT;
        SET p_Result = 0;
    END IF;
END//

-- 1 = not found.
CREATE OR REPLACE PROCEDURE arch_GetAssetDescription(p_AssetId CHAR(36), OUT p_Description VARCHAR(260),
    OUT p_Result INT)
BEGIN
    SET p_Description = NULL, p_Result = 1;
    SELECT AssetDesc, 0 INTO p_Description, p_Result FROM arch_Assets WHERE AssetId = p_AssetId;
END//

-- Sets the description, returns the old one and logs a SetDescription under the asset's path. 1 = not found.
CREATE OR REPLACE PROCEDURE arch_SetAssetDescription(p_AssetId CHAR(36), p_AssetDesc VARCHAR(260), p_User VARCHAR(260),
    OUT p_OldDescription VARCHAR(260), OUT p_Result INT)
BEGIN
    DECLARE v_Path TEXT DEFAULT NULL;
    DECLARE v_Checksum BIGINT DEFAULT NULL;
    SET p_OldDescription = NULL, p_Result = 1;
    SELECT a.AssetDesc, 0, p.AssetPath, p.AssetPathChecksum INTO p_OldDescription, p_Result, v_Path, v_Checksum
        FROM arch_Assets a LEFT JOIN arch_ActivityLogAssetPath p ON p.AssetPathId = a.AssetPathId
        WHERE a.AssetId = p_AssetId;
    IF p_Result = 0 THEN
        UPDATE arch_Assets SET AssetDesc = p_AssetDesc WHERE AssetId = p_AssetId;
        CALL arch_LogActivity(p_AssetId, v_Path, v_Checksum, NULL, NULL, p_User, 15, NULL, NULL, NULL);
    END IF;
END//

-- Deletes an asset of the given type and everything below it: their versions, images, check-out, working
-- folders, labels, properties and binder content. Each deleted asset gets a Delete entry; the activity log is kept.
-- 1 = no asset of that id and type.
CREATE OR REPLACE PROCEDURE arch_DeleteAssetTree(p_Type TINYINT, p_ParentAssetPath TEXT, p_AssetId CHAR(36),
    p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
BEGIN
    DECLARE v_Name VARCHAR(512) DEFAULT NULL;
    DECLARE v_Id CHAR(36);
    DECLARE v_Path TEXT;
    DECLARE v_Done INT DEFAULT 0;
    DECLARE c_Subtree CURSOR FOR SELECT AssetId, AssetPath FROM arch_tmp_Subtree ORDER BY Depth;
    DECLARE CONTINUE HANDLER FOR NOT FOUND SET v_Done = 1;
    SELECT AssetName INTO v_Name FROM arch_Assets WHERE AssetId = p_AssetId AND Type = p_Type;
    IF v_Name IS NULL THEN
        SET p_Result = 1;
    ELSE
        CALL arch_FillSubtree(p_AssetId, CONCAT(IFNULL(p_ParentAssetPath, ''), '/', v_Name));
        DROP TEMPORARY TABLE IF EXISTS arch_tmp_BinderItems;
        CREATE TEMPORARY TABLE arch_tmp_BinderItems (ContentItemId CHAR(36) NOT NULL, ContentItemVersionId CHAR(36) NULL)
            SELECT DISTINCT c.ContentItemId, c.ContentItemVersionId
            FROM arch_BinderContent c JOIN arch_tmp_Subtree t ON t.AssetId = c.BinderAssetId;
        START TRANSACTION;
        SET v_Done = 0;
        OPEN c_Subtree;
        log_loop: LOOP
            FETCH c_Subtree INTO v_Id, v_Path;
            IF v_Done THEN
                LEAVE log_loop;
            END IF;
            CALL arch_LogActivity(v_Id, v_Path, arch_AssetPathChecksum(v_Path), NULL, NULL, p_User, 10, NULL,
                p_UserComments, NULL);
            SET v_Done = 0;
        END LOOP;
        CLOSE c_Subtree;
        DELETE c FROM arch_BinderContent c JOIN arch_tmp_Subtree t ON t.AssetId = c.BinderAssetId;
        DELETE x FROM arch_Versions x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        DELETE x FROM arch_InUseStatus x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        DELETE x FROM arch_WorkingFolders x JOIN arch_tmp_Subtree t ON t.AssetId = x.ContainerAssetId;
        DELETE x FROM arch_Labels x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        DELETE x FROM arch_AssetProperties x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        DELETE x FROM arch_AssetVersionedProperties x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        -- Images of the deleted files, and of the deleted binders' items that no other binder still holds.
        DELETE i FROM arch_AssetImages i
            WHERE (i.AssetId IN (SELECT AssetId FROM arch_tmp_Subtree)
                OR (i.AssetId, i.VersionId) IN (SELECT ContentItemId, ContentItemVersionId FROM arch_tmp_BinderItems))
            AND NOT EXISTS (SELECT 1 FROM arch_BinderContent c
                WHERE c.ContentItemId = i.AssetId AND c.ContentItemVersionId = i.VersionId);
        DELETE x FROM arch_Assets x JOIN arch_tmp_Subtree t ON t.AssetId = x.AssetId;
        COMMIT;
        DROP TEMPORARY TABLE arch_tmp_Subtree;
        DROP TEMPORARY TABLE arch_tmp_BinderItems;
        SET p_Result = 0;
    END IF;
END//

CREATE OR REPLACE PROCEDURE arch_DeleteFile(p_ParentAssetPath TEXT, p_ParentAssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
    CALL arch_DeleteAssetTree(1, p_ParentAssetPath, p_AssetId, p_User, p_UserComments, p_Result)//

CREATE OR REPLACE PROCEDURE arch_DeleteFolder(p_ParentAssetPath TEXT, p_ParentAssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
    CALL arch_DeleteAssetTree(0, p_ParentAssetPath, p_AssetId, p_User, p_UserComments, p_Result)//

CREATE OR REPLACE PROCEDURE arch_DeleteLink(p_ParentAssetPath TEXT, p_ParentAssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
    CALL arch_DeleteAssetTree(2, p_ParentAssetPath, p_AssetId, p_User, p_UserComments, p_Result)//

CREATE OR REPLACE PROCEDURE arch_DeleteBinder(p_ParentAssetPath TEXT, p_ParentAssetPathChecksum BIGINT,
    p_AssetId CHAR(36), p_User VARCHAR(260), p_UserComments TEXT, OUT p_Result INT)
    CALL arch_DeleteAssetTree(3, p_ParentAssetPath, p_AssetId, p_User, p_UserComments, p_Result)//

DELIMITER ;
