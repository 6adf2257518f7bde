/*
 * Exercises the archive service's settings and statistics calls: working folders, file
 * associations, the monitor poll rate, asset security descriptors, asset counts, distinct user
 * lists and database figures. Tests that need assets create them under the shared root with unique
 * names from TestArchive. Because other tests write to the same database, counts and user lists
 * are compared with a reading taken before the change, not as absolute values. Refusals are
 * checked by exception type: AosDatabaseProblemException for rejected input and
 * AssetNotFoundInDatabaseException for an unknown asset.
 */
using System;
using System.Data;
using System.Linq;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using TorvaZa.FTAssetCentre.Aos;
using Xunit;

namespace ArchiveService.Tests
{
    // Working folders, file associations and poll rate, security descriptors, statistics.
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so every test gets its own
        /// ArchService while all of them share the one database.
        /// </summary>
        private readonly ArchService _service = new ArchService();

        [Fact]
        public void WorkingFoldersSystemAndPersonal()
        {
            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("wf"));
            // The system-wide folder is stored with an empty user and an empty computer name.
            _service.SetWorkingFolder(folderId, "", "", @"C:\system");
            // The personal entry is written with the id behind an "ASSETCENTRE_ARCHIVE:" prefix,
            // while the reads below use the bare id and still find it, so both forms name the same
            // folder.
            _service.SetWorkingFolder("ASSETCENTRE_ARCHIVE:" + folderId, TestArchive.User, "pc1", @"C:\mine");

            string system, personal;
            _service.GetWorkingFolderInfo(folderId, TestArchive.User, "pc1", out system, out personal);
            Assert.Equal(@"C:\system", system);
            Assert.Equal(@"C:\mine", personal);
            // For the same user on another computer the system folder is still found but the
            // personal one is not, so personal entries are keyed by user and computer together and
            // come back as an empty string when absent.
            _service.GetWorkingFolderInfo(folderId, TestArchive.User, "pc2", out system, out personal);
            Assert.Equal(@"C:\system", system);
            Assert.Equal("", personal);

            string deleted;
            // The delete reports the personal path it removed through deleted, and afterwards the
            // personal lookup for pc1 is empty again.
            _service.DeleteWorkingFolder(folderId, TestArchive.User, "pc1", out deleted);
            Assert.Equal(@"C:\mine", deleted);
            _service.GetWorkingFolderInfo(folderId, TestArchive.User, "pc1", out system, out personal);
            Assert.Equal("", personal);
        }

        [Fact]
        public void WorkingFolderOfUnknownContainerOrNoneToDeleteFails()
        {
            // A fresh GUID names no container, so setting a working folder for it fails.
            Assert.Throws<AosDatabaseProblemException>(() =>
                _service.SetWorkingFolder(Guid.NewGuid().ToString(), TestArchive.User, "pc1", @"C:\x"));
            string deleted;
            // The root exists but the user is new, so there is no personal entry to delete, and an
            // empty delete is an error rather than a no-op.
            Assert.Throws<AosDatabaseProblemException>(() =>
                _service.DeleteWorkingFolder(TestArchive.Root, TestArchive.Unique("nobody"), "pc1", out deleted));
        }

        [Fact]
        public void FileAssociationsPersonalOverSystem()
        {
            // Builds an extension unique to this run: for example "x-1a2b3c4d" loses its hyphen
            // and becomes "X1A2B3C4D".
            string ext = TestArchive.Unique("x").Replace("-", "").ToUpperInvariant();
            string user = TestArchive.Unique("user");
            _service.SetFileAssociation(ext, "", "sys.exe", "System", false, (FileAssociationMonitorTypes)1, "");
            // The personal association is written as a lower-case name with a leading dot, yet the
            // reads below use the dotted upper-case form and the list reports the bare upper-case
            // ext, so dot and letter case do not separate entries.
            _service.SetFileAssociation("." + ext.ToLowerInvariant(), user, "my.exe", "Mine", true,
                (FileAssociationMonitorTypes)2, "/open");

            string who = user, exe, name, args;
            bool autoCheckIn;
            FileAssociationMonitorTypes monitor;
            // who is both input and output: it goes in as the user and comes back as the owner of
            // the association found, here the personal one rather than the system one.
            _service.GetFileAssociation("." + ext, ref who, out exe, out name, out autoCheckIn, out monitor, out args);
            Assert.Equal(new object[] { user, "my.exe", "Mine", true, (FileAssociationMonitorTypes)2, "/open" },
                new object[] { who, exe, name, autoCheckIn, monitor, args });

            // Assert.Single over all rows shows the user's list holds only the personal
            // association; the system entry for the same extension is not listed with it.
            DataTable list = _service.GetFileAssociationList(user);
            Assert.Equal(ext, Assert.Single(list.Rows.Cast<DataRow>())["Extension"]);
            Assert.Equal((FileAssociationMonitorTypes)2, (FileAssociationMonitorTypes)list.Rows[0]["MonitorType"]);

            _service.DeleteFileAssociation(ext, user, out exe, out name, out autoCheckIn, out monitor, out args);
            Assert.Equal("my.exe", exe);
            // who is set to the user again before the second lookup so that it asks on that user's
            // behalf.
            who = user;
            // With the personal entry gone the lookup falls back to the system entry, whose owner
            // comes back as an empty string.
            _service.GetFileAssociation(ext, ref who, out exe, out name, out autoCheckIn, out monitor, out args);
            Assert.Equal(new object[] { "", "sys.exe", false, (FileAssociationMonitorTypes)1 },
                new object[] { who, exe, autoCheckIn, monitor });
            // The system entry is removed by its empty user, leaving no association for the
            // extension.
            _service.DeleteFileAssociation(ext, "", out exe, out name, out autoCheckIn, out monitor, out args);

            // who is still empty here; with nothing left the lookup yields empty strings and
            // FileAssociationMonitorTypes.None instead of throwing.
            _service.GetFileAssociation(ext, ref who, out exe, out name, out autoCheckIn, out monitor, out args);
            Assert.Equal(new object[] { "", "", FileAssociationMonitorTypes.None }, new object[] { who, exe, monitor });
        }

        [Fact]
        public void FileAssociationWithoutExtensionOrNoneToDeleteFails()
        {
            // An empty extension is refused.
            Assert.Throws<AosDatabaseProblemException>(() =>
                _service.SetFileAssociation("", TestArchive.User, "a.exe", "A", false, FileAssociationMonitorTypes.None, ""));
            string exe, name, args;
            bool autoCheckIn;
            FileAssociationMonitorTypes monitor;
            // The new user has no "NONE" association, so there is nothing to delete and the call
            // fails.
            Assert.Throws<AosDatabaseProblemException>(() => _service.DeleteFileAssociation("NONE",
                TestArchive.Unique("nobody"), out exe, out name, out autoCheckIn, out monitor, out args));
        }

        [Fact]
        public void MonitorPollRateRoundTrips()
        {
            // Two different values are written in turn, so the second read shows the stored rate
            // is overwritten and not merely left at the first value.
            _service.SetMonitorPollRate(45);
            Assert.Equal(45, _service.GetMonitorPollRate());
            _service.SetMonitorPollRate(1200);
            Assert.Equal(1200, _service.GetMonitorPollRate());
        }

        [Fact]
        public void SecurityDescriptorSavedReadAndCleared()
        {
            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("sd"));
            // A new folder has no descriptor and reads back as null.
            Assert.Null(_service.GetAssetSecurityDescriptor(folderId));
            byte[] descriptor = { 1, 0, 4, 128, 20, 0, 0, 0 };
            // The descriptor goes in as Base64 text and comes back as the raw bytes.
            _service.SaveAssetSecurityDescriptor(folderId, Convert.ToBase64String(descriptor));
            Assert.Equal(descriptor, _service.GetAssetSecurityDescriptor(folderId));
            // Saving an empty string clears the descriptor, so the read is null again.
            _service.SaveAssetSecurityDescriptor(folderId, "");
            Assert.Null(_service.GetAssetSecurityDescriptor(folderId));
        }

        [Fact]
        public void SecurityDescriptorOfUnknownAssetIsNotFound()
        {
            // The id names no asset, so the save fails as not found even though the descriptor
            // text is valid.
            Assert.Throws<AssetNotFoundInDatabaseException>(() =>
                _service.SaveAssetSecurityDescriptor(Guid.NewGuid().ToString(), "AQID"));
        }

        [Fact]
        public void AssetCountsGrowWithNewAssets()
        {
            // Counts are read first because other tests add assets to the same database; only the
            // growth is asserted.
            int total = _service.GetAssetCountTotal();
            long folders = TypeCount(AssetConstants.ASSETTYPE_ARCHIVEFOLDER);
            long files = TypeCount(AssetConstants.ASSETTYPE_ARCHIVEFILE);

            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("count"));
            Guid versionId;
            TestArchive.AddFile(_service, folderId, "c.txt", TestArchive.Content("counted"), out versionId);

            // The total grows by two, one folder and one file.
            Assert.Equal(total + 2, _service.GetAssetCountTotal());
            Assert.Equal(folders + 1, TypeCount(AssetConstants.ASSETTYPE_ARCHIVEFOLDER));
            Assert.Equal(files + 1, TypeCount(AssetConstants.ASSETTYPE_ARCHIVEFILE));
        }

        /// <summary>
        /// Finds the GetAssetTypeCounts row for the type; a type with no assets has no row and
        /// counts as zero, and Convert.ToInt64 accepts whatever numeric type the AssetCount column
        /// holds.
        /// </summary>
        private long TypeCount(Guid assetTypeId)
        {
            DataRow row = _service.GetAssetTypeCounts().Rows.Cast<DataRow>()
                .FirstOrDefault(r => (Guid)r["AssetTypeId"] == assetTypeId);
            return row == null ? 0 : Convert.ToInt64(row["AssetCount"]);
        }

        [Fact]
        public void DistinctUsersOfHistoryAndCheckOuts()
        {
            string user = TestArchive.Unique("user");
            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("users"));
            Guid versionId;
            Guid fileId = TestArchive.AddFile(_service, folderId, "u.txt", TestArchive.Content("used"), out versionId);
            bool wasCheckedOut;
            DateTime date;
            // Checking the file out as a new unique user records that user both in the history and
            // in the check-out status.
            _service.ReadChunkCompleteCheckOut("/u.txt", fileId.ToString(), versionId.ToString(), "out", user,
                @"\\pc\u.txt", out wasCheckedOut, out date);

            // GetDistinctUsers takes the name of the source to search and returns the user names
            // in the first column.
            Assert.Contains(user, _service.GetDistinctUsers("ArchiveHistory").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Contains(user, _service.GetDistinctUsers("ArchiveCheckOutStatus").Rows.Cast<DataRow>().Select(r => r[0]));
            // Undoing the check-out removes the user from the check-out status list.
            _service.UndoCheckOut("/u.txt", fileId.ToString(), "undo", user);
            Assert.DoesNotContain(user, _service.GetDistinctUsers("ArchiveCheckOutStatus").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void DistinctUsersOfUnknownSourceFails()
        {
            // A source name the service does not accept is refused.
            Assert.Throws<AosDatabaseProblemException>(() => _service.GetDistinctUsers("Elsewhere"));
        }

        [Fact]
        public void DatabaseInformationStatistics()
        {
            string version;
            double size, unallocated, images, log;
            // All figures come back through out parameters.
            _service.GetDatabaseInformationStatistics(out version, out size, out unallocated, out images, out log);
            // The version text must mention MariaDB, so these tests assume a MariaDB server.
            Assert.Contains("MariaDB", version);
            // Unallocated space may be zero; the other three sizes must be positive.
            Assert.True(size > 0 && unallocated >= 0 && images > 0 && log > 0);
        }
    }
}
