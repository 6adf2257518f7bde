/*
 * Exercises version cleanup and binder item cleanup through ArchService, on files and binders the
 * tests build with the same service. AddFile makes a five-version file from TestArchive.AddFile
 * and AddVersion; when asked, it labels version 4 and pins version 3 to make the fifth. The
 * version tests then ask GetDeleteAssetVersionsInfo which versions may go and read each version's
 * FailedReason through Outcomes. AddBinder writes a one-item binder with the start, chunk and
 * completion calls, in that order. The binder tests then clean that item version and mark the
 * binder deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using TorvaZa.FTAssetCentre.Common;
using Xunit;

namespace ArchiveService.Tests
{
    // Version cleanup and binder item cleanup.
    public class CleanupTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// ArchService.
        /// </summary>
        private readonly ArchService _service = new ArchService();

        // Adds a new version of the file (check-out and completion in one); returns its id.
        private string AddVersion(Guid fileId, string name, int number)
        {
            // The caller picks the new version's id, and the start, every chunk upload and the
            // completion are tied together by it.
            string versionId = Guid.NewGuid().ToString();
            byte[] data = TestArchive.Content("version " + number);
            bool checkedOut;
            DateTime date;
            // Starts the new version and checks the file out in one call; the test expects
            // checkedOut to come back false.
            _service.WriteFileChunkStartAddNewVersion(fileId.ToString(), versionId, TestArchive.User, @"C:\w", out checkedOut, out date);
            Assert.False(checkedOut);
            TestArchive.Upload(_service, fileId, new Guid(versionId), data, 5);
            int versionNumber;
            // Completion passes the length and SHA-1 of the uploaded bytes and the comment "v"
            // plus the number, and gets back the number the service assigned.
            _service.WriteFileChunkCompleteAddNewVersion("/" + name, fileId.ToString(), versionId, data.Length,
                TestArchive.Sha1(data), TestArchive.User, "v" + number, out versionNumber);
            // Numbers follow the order of adding, so versions must be added as 2, 3, 4 in turn,
            // which the loop in AddFile keeps.
            Assert.Equal(number, versionNumber);
            return versionId;
        }

        // A file of five versions. When keepSome, version 4 is labelled "keep" and the fifth is made by
        // pinning version 3.
        private Guid AddFile(string name, bool keepSome, out string[] versionIds)
        {
            Guid first;
            Guid fileId = TestArchive.AddFile(_service, TestArchive.Root, name, TestArchive.Content("version 1"), out first);
            // Six slots so that versionIds[n] holds version n; slot 0 stays null.
            versionIds = new string[6];
            versionIds[1] = first.ToString();
            // With keepSome the loop stops at 4 and the pin below makes version 5; without it the
            // loop adds versions 2 to 5.
            for (int n = 2; n <= (keepSome ? 4 : 5); n++)
            {
                versionIds[n] = AddVersion(fileId, name, n);
            }
            if (keepSome)
            {
                // AddLabel takes the assets as a table of id, path and type, one row per asset;
                // the label lands on the current version, which here is 4.
                DataTable assets = new DataTable();
                assets.Columns.Add("AssetId");
                assets.Columns.Add("AssetPath");
                assets.Columns.Add("AssetTypeId");
                assets.Rows.Add(fileId.ToString(), "/" + name, AssetConstants.ASSETTYPE_ARCHIVEFILE.ToString());
                DataSetHelper.SetDataTableTimeZoneOffset(assets);
                Assert.False(_service.AddLabel(assets, "keep", TestArchive.User, null, false));
                string number;
                bool noData;
                // Pinning version 3 adds a new version numbered 5, so 3 becomes the pinned version
                // and 5 the current one.
                _service.Pin("/" + name, fileId.ToString(), versionIds[3], TestArchive.User, null, out number, out noData);
                Assert.Equal("5", number);
            }
            return fileId;
        }

        // The outcome of each version, by version number: its FailedReason, or "ok".
        private static string Outcomes(DataTable versions)
        {
            // An empty filter with sort "VersionNumber" returns all rows in version order, so for
            // a range starting at 1, position n in the joined string is version n. A null
            // FailedReason becomes "ok"; any other value is cast to FileCleanupFailedReason and
            // named. Three cleanable rows give "ok,ok,ok".
            return string.Join(",", versions.Select("", "VersionNumber").Select(r =>
                r["FailedReason"] == DBNull.Value ? "ok" : ((FileCleanupFailedReason)Convert.ToInt32(r["FailedReason"])).ToString()));
        }

        [Fact]
        public void VersionsCleanedByNumberAndDateRange()
        {
            string[] v;
            Guid fileId = AddFile(TestArchive.Unique("clean") + ".txt", false, out v);

            // By number, the range 2 to 4 lists just those three versions, and none is refused.
            Assert.Equal("ok,ok,ok", Outcomes(_service.GetDeleteAssetVersionsInfo(fileId.ToString(), 2, 4, false)));
            // The window runs from the start of yesterday to the start of tomorrow (UTC), so it
            // covers all five new versions. With a minimum of 0, only version 1 and the current
            // version 5 are refused.
            DateTime from = DateTime.UtcNow.Date.AddDays(-1), to = from.AddDays(2);
            Assert.Equal("InvalidAssetVersion,ok,ok,ok,IsCurrentVersion",
                Outcomes(_service.GetDeleteAssetVersionsInfo(fileId.ToString(), from, to, 0, false)));

            // Deleting version 3 succeeds, and each other version still reads back its own bytes.
            Assert.Equal(FileCleanupFailedReason.Success, _service.DeleteAssetVersion(fileId.ToString(), v[3]));
            foreach (int n in new[] { 1, 2, 4, 5 })
            {
                string versionId = v[n];
                Assert.Equal(TestArchive.Content("version " + n), TestArchive.ReadFile(_service, fileId.ToString(), null, ref versionId));
            }
            // Version 3 stays listed afterwards but now reports LocationMigrated.
            Assert.Equal("InvalidAssetVersion,ok,LocationMigrated,ok,IsCurrentVersion",
                Outcomes(_service.GetDeleteAssetVersionsInfo(fileId.ToString(), 1, 5, false)));
        }

        [Fact]
        public void VersionsKeptFirstCurrentPinnedLabelledAndMinimum()
        {
            string[] v;
            // Versions 1 to 4 are uploads, 4 carries the label "keep", 3 is pinned, and 5 is the
            // pin's version and current.
            Guid fileId = AddFile(TestArchive.Unique("keep") + ".txt", true, out v);
            string id = fileId.ToString();

            // With the label flag false, the labelled version 4 is kept.
            Assert.Equal("InvalidAssetVersion,ok,IsPinVersion,IsLabeledAndDeleteLabelFalse,IsCurrentVersion",
                Outcomes(_service.GetDeleteAssetVersionsInfo(id, 1, 5, false)));
            // With the flag true, version 4 turns ok, while the first, the pinned 3 and the
            // current 5 stay refused.
            Assert.Equal("InvalidAssetVersion,ok,IsPinVersion,ok,IsCurrentVersion",
                Outcomes(_service.GetDeleteAssetVersionsInfo(id, 1, 5, true)));
            // Three kept besides the current one: the labelled 4 and the plain 2 are skipped.
            DateTime from = DateTime.UtcNow.Date.AddDays(-1), to = from.AddDays(2);
            Assert.Equal("InvalidAssetVersion,SkippedDueToMinVersionsRemain,IsPinVersion,SkippedDueToMinVersionsRemain,IsCurrentVersion",
                Outcomes(_service.GetDeleteAssetVersionsInfo(id, from, to, 3, true)));

            int labels;
            // Only the versions that may go are listed: without label deletion that is version 2
            // alone, and labels comes back 0.
            DataTable valid = _service.GetValidCleanupAssetVersionInfo(id, false, out labels);
            Assert.Equal(new[] { v[2] }, valid.Rows.Cast<DataRow>().Select(r => r["VersionId"].ToString()));
            Assert.Equal(0, labels);
            // Allowing label deletion adds version 4 to the list, and labels comes back 1.
            valid = _service.GetValidCleanupAssetVersionInfo(id, true, out labels);
            Assert.Equal(new[] { v[2], v[4] }, valid.Rows.Cast<DataRow>().Select(r => r["VersionId"].ToString()));
            Assert.Equal(1, labels);
        }

        [Fact]
        public void CleanupOfUnknownAssetIsNotFound()
        {
            // A random id matches no asset, so both info calls throw
            // AssetNotFoundInDatabaseException; DeleteAssetVersion does not throw and returns
            // DeleteFailure.
            string id = Guid.NewGuid().ToString();
            int labels;
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetValidCleanupAssetVersionInfo(id, true, out labels));
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetDeleteAssetVersionsInfo(id, 1, 5, true));
            Assert.Throws<AssetNotFoundInDatabaseException>(() =>
                _service.GetDeleteAssetVersionsInfo(id, DateTime.UtcNow, DateTime.UtcNow, 1, true));
            Assert.Equal(FileCleanupFailedReason.DeleteFailure, _service.DeleteAssetVersion(id, Guid.NewGuid().ToString()));
        }

        // Adds a binder of one file item; returns the binder's id and version id.
        private Guid AddBinder(Guid itemId, Guid itemVersionId, out Guid versionId)
        {
            // The binder, its version and the item ids are all picked here; no file is added under
            // itemId, so the item exists only inside this binder.
            Guid binderId = Guid.NewGuid();
            versionId = Guid.NewGuid();
            string name = TestArchive.Unique("binder");
            byte[] data = TestArchive.Content("binder item");
            // The map from item file id to item version id goes unchanged to the start and to the
            // chunk call.
            Dictionary<Guid, Guid> group = new Dictionary<Guid, Guid> { { itemId, itemVersionId } };
            bool exists;
            _service.WriteFileGroupChunkStart(group, TestArchive.Root, name, true, out exists);
            // The item bytes travel as a zip entry named by the item id; ToArray runs inside the
            // using block, before the zip is disposed.
            using (FileGroupZip zip = new FileGroupZip())
            {
                zip.AddFile(itemId.ToString(), data);
                _service.WriteFileGroupChunk(group, zip.ToArray());
            }
            // The completion reads the binder's contents from this DataSet. It holds one Files row
            // per item with ids, name, SHA-1 and length, an empty Folders table, and a
            // VersionedProperties table with only its key column.
            DataSet info = new DataSet();
            DataTable files = info.Tables.Add("Files");
            files.Columns.Add("FileId", typeof(Guid));
            files.Columns.Add("VersionId", typeof(Guid));
            files.Columns.Add("ParentId", typeof(Guid));
            files.Columns.Add("FileName", typeof(string));
            files.Columns.Add("FileChecksumSHA1", typeof(byte[]));
            files.Columns.Add("FileLength", typeof(long));
            // The checksum and length describe data, the bytes put into the zip entry.
            files.Rows.Add(itemId, itemVersionId, DBNull.Value, "item.txt", TestArchive.Sha1(data), (long)data.Length);
            DataTable folders = info.Tables.Add("Folders");
            folders.Columns.Add("FolderId", typeof(Guid));
            folders.Columns.Add("VersionId", typeof(Guid));
            folders.Columns.Add("ParentId", typeof(Guid));
            folders.Columns.Add("FolderName", typeof(string));
            info.Tables.Add("VersionedProperties").Columns.Add("PropertyId", typeof(Guid));
            DataSetHelper.SetDataSetTimeZoneOffset(info);
            // exists is expected false, because the name is unique.
            _service.WriteBinderChunkCompleteAdd("", binderId, versionId, TestArchive.Root, name, null, info,
                TestArchive.User, null, out exists);
            Assert.False(exists);
            return binderId;
        }

        [Fact]
        public void BinderItemVersionCleanedAndBinderMarkedDeleted()
        {
            Guid itemId = Guid.NewGuid(), itemVersionId = Guid.NewGuid(), versionId;
            Guid binderId = AddBinder(itemId, itemVersionId, out versionId);

            // The item version turns up in exactly one binder version, the one just written.
            DataTable binders = _service.GetContainItemBinders(itemId.ToString(), itemVersionId.ToString());
            Assert.Equal(new[] { binderId.ToString(), versionId.ToString() },
                new[] { binders.Rows[0]["AssetId"].ToString(), binders.Rows[0]["VersionId"].ToString() });
            Assert.Single(binders.Rows.Cast<DataRow>());
            // Both calls return NotFailed: first for the item version, then for the binder
            // version.
            Assert.Equal(FileCleanupFailedReason.NotFailed, _service.DeleteBinderItemVersion(itemId.ToString(), itemVersionId.ToString()));
            Assert.Equal(FileCleanupFailedReason.NotFailed, _service.UpdateBinderStateToDeleted(binderId.ToString(), versionId.ToString()));

            string read = versionId.ToString();
            int number;
            bool noData, inUse;
            string uncPath;
            // Reading the binder version afterwards reports noData.
            _service.ReadBinderStart(binderId.ToString(), null, ref read, out number, out noData, out inUse, out uncPath);
            Assert.True(noData);
        }

        [Fact]
        public void BinderCleanupRefusedWhileCheckedOutOrUnknown()
        {
            Guid itemId = Guid.NewGuid(), itemVersionId = Guid.NewGuid(), versionId;
            Guid binderId = AddBinder(itemId, itemVersionId, out versionId);
            bool checkedOut, noData;
            DateTime date;
            // A group write start with check-out and an empty item map checks the binder out to
            // the test user.
            _service.WriteFileGroupChunkStartWithCheckOut(new Dictionary<Guid, Guid>(), binderId.ToString(), TestArchive.User,
                @"\\host\b", null, out checkedOut, out date, out noData);
            // While the binder is checked out, both cleanup calls return FileStillCheckedOut
            // instead of throwing.
            Assert.Equal(FileCleanupFailedReason.FileStillCheckedOut,
                _service.DeleteBinderItemVersion(itemId.ToString(), itemVersionId.ToString()));
            Assert.Equal(FileCleanupFailedReason.FileStillCheckedOut,
                _service.UpdateBinderStateToDeleted(binderId.ToString(), versionId.ToString()));
            // Undoing the check-out releases the binder again.
            _service.UndoCheckOut("", binderId.ToString(), null, TestArchive.User);

            string unknown = Guid.NewGuid().ToString();
            // For unknown ids the lookup throws AssetNotFoundInDatabaseException, but the two
            // cleanup calls throw AosDatabaseProblemException.
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetContainItemBinders(unknown, unknown));
            Assert.Throws<AosDatabaseProblemException>(() => _service.DeleteBinderItemVersion(unknown, unknown));
            Assert.Throws<AosDatabaseProblemException>(() => _service.UpdateBinderStateToDeleted(unknown, unknown));
        }
    }
}
