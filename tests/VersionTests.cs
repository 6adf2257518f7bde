/*
 * Tests the version life cycle of one archive file through ArchService. Uploads follow one
 * pattern: a start call, chunk writes through TestArchive.Upload in chunks of three to six bytes
 * so data spans several chunks, then a complete call carrying the length and SHA-1, which the
 * service checks against what arrived. New versions, promotes, pins and unpins each take the next
 * version number, returned as an int or a string. Check-out state is read through
 * GetAssetStateInUseInfo, and several start calls report an existing check-out through an out flag
 * instead of throwing.
 */
using System;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using Xunit;

namespace ArchiveService.Tests
{
    // Check out and undo, new versions and check-in, promote, copy, pin and latest-only.
    // Each test works on one file "v.txt" (_file, first version _v1) in a folder of its own.
    public class VersionTests
    {
        private readonly ArchService _service = new ArchService();
        private string _folder;
        /// <summary>
        /// Set by NewFile, which every test calls first; the helpers below use them without checks.
        /// </summary>
        private Guid _file, _v1;

        private void NewFile(byte[] data)
        {
            _folder = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("versions"));
            _file = TestArchive.AddFile(_service, _folder, "v.txt", data, out _v1);
        }

        // Adds a version through StartAddNewVersion (sha1 null: the data's); returns its number.
        private int AddVersion(byte[] data, out Guid versionId, byte[] sha1 = null)
        {
            versionId = Guid.NewGuid();
            // Starting a new version checks the file out to the user, as the check-out test reads
            // back; checkedOut reports an earlier holder, which this helper does not expect.
            _service.WriteFileChunkStartAddNewVersion(_file.ToString(), versionId.ToString(), TestArchive.User, @"\\pc\v.txt",
                out bool checkedOut, out _);
            Assert.False(checkedOut);
            TestArchive.Upload(_service, _file, versionId, data, 4);
            // The complete call checks the SHA-1 against the uploaded bytes and returns the new
            // number; passing another sha1 makes it fail with ChecksumMismatch.
            _service.WriteFileChunkCompleteAddNewVersion("/v.txt", _file.ToString(), versionId.ToString(), data.Length,
                sha1 ?? TestArchive.Sha1(data), TestArchive.User, "new version", out int number);
            return number;
        }

        // Whether the file is checked out; latest: its latest version number.
        private bool InUse(out int latest)
        {
            // Besides the in-use flag and latest number the call returns the version id, user, UNC
            // path and file name; only the name is checked here.
            _service.GetAssetStateInUseInfo(_file.ToString(), out _, out latest, out bool inUse, out _, out _, out string name);
            Assert.Equal("v.txt", name);
            return inUse;
        }

        private byte[] Read(Guid fileId, string versionId)
        {
            // A null versionId reads the latest version.
            return TestArchive.ReadFile(_service, fileId.ToString(), null, ref versionId);
        }

        private (string Name, byte[] Sha1, long Length, string Number, bool CheckedOut, bool NoData) StartPromote(Guid source,
            Guid destination)
        {
            // Starting a promote gives the source version's name, SHA-1, length and number as a
            // string, and reports a check-out or missing data through flags.
            _service.WriteFileChunkStartPromote(_file.ToString(), source.ToString(), destination.ToString(), TestArchive.User,
                out string name, out byte[] sha1, out long length, out string number, out bool checkedOut, out bool noData, out _);
            return (name, sha1, length, number, checkedOut, noData);
        }

        // Starts an upload of a new version (as a check-in does) and uploads the data.
        private Guid UploadNew(byte[] data)
        {
            Guid versionId = Guid.NewGuid();
            // Starts an upload for a new version id of the existing file, with false where AddFile
            // passes true; check-in and copy tests complete it in their own way.
            _service.WriteFileChunkStart(_file, versionId, _folder, "v.txt", false, out _);
            TestArchive.Upload(_service, _file, versionId, data, 3);
            return versionId;
        }

        private bool CheckOut()
        {
            // Checks out version one; the flag says whether the file was already checked out.
            _service.ReadChunkCompleteCheckOut("/v.txt", _file.ToString(), _v1.ToString(), "edit", TestArchive.User,
                @"\\pc\v.txt", out bool already, out _);
            return already;
        }

        [Fact]
        public void CheckOutThenUndo()
        {
            NewFile(TestArchive.Content("one"));
            Assert.False(CheckOut());
            _service.GetAssetStateInUseInfo(_file.ToString(), out string versionId, out int number, out bool inUse,
                out string user, out string uncPath, out _);
            // The check-out records version one, number 1, the user and the UNC path.
            Assert.Equal((_v1.ToString(), 1, true, TestArchive.User, @"\\pc\v.txt"), (versionId, number, inUse, user, uncPath));
            _service.UndoCheckOut("/v.txt", _file.ToString(), "undo", TestArchive.User);
            Assert.False(InUse(out number));

            // A long user name is kept whole by the check-outs that start a new version and a promote.
            string longUser = TestArchive.User + new string('x', 40);
            // The fresh version id receives no data; only the check-out this start makes is
            // examined.
            _service.WriteFileChunkStartAddNewVersion(_file.ToString(), Guid.NewGuid().ToString(), longUser, null, out _, out _);
            _service.GetAssetStateInUseInfo(_file.ToString(), out _, out _, out _, out user, out _, out _);
            Assert.Equal(longUser, user);
            _service.UndoCheckOut("/v.txt", _file.ToString(), "undo", longUser);
            _service.WriteFileChunkStartPromote(_file.ToString(), _v1.ToString(), Guid.NewGuid().ToString(), longUser,
                out _, out _, out _, out _, out _, out _, out _);
            _service.GetAssetStateInUseInfo(_file.ToString(), out _, out _, out _, out user, out _, out _);
            Assert.Equal(longUser, user);
        }

        [Fact]
        public void NewVersionReadsBackAsVersion2()
        {
            byte[] one = TestArchive.Content("version one"), two = TestArchive.Content("version two, longer");
            NewFile(one);
            // The first added version is number 2 and becomes the one read by default.
            Assert.Equal(2, AddVersion(two, out _));
            Assert.Equal(two, Read(_file, null));
            Assert.Equal(one, Read(_file, _v1.ToString()));
            Assert.False(InUse(out int latest));
            Assert.Equal(2, latest);
            // Starting an upload under the existing version id _v1 is refused, and the next read
            // shows version one unchanged.
            Assert.Throws<AosDatabaseProblemException>(() => _service.WriteFileChunkStart(_file, _v1, _folder, "v.txt", false, out _));
            Assert.Equal(one, Read(_file, _v1.ToString()));
        }

        [Fact]
        public void CheckInKeepsTheCheckOutOnlyWhenAsked()
        {
            NewFile(TestArchive.Content("one"));
            CheckOut();
            // The first pass keeps the check-out: version 2, still in use. The second releases it:
            // version 3, no longer in use.
            foreach (bool keep in new[] { true, false })
            {
                byte[] data = TestArchive.Content("checked in, keep " + keep);
                Guid versionId = UploadNew(data);
                _service.WriteFileChunkCompleteCheckIn("/v.txt", _file.ToString(), versionId.ToString(), data.Length,
                    TestArchive.Sha1(data), TestArchive.User, "check in", keep, out int number);
                Assert.Equal(keep ? 2 : 3, number);
                Assert.Equal(keep, InUse(out _));
                Assert.Equal(data, Read(_file, null));
            }
        }

        [Fact]
        public void PromotedVersion1BecomesTheLatest()
        {
            byte[] one = TestArchive.Content("the first content");
            NewFile(one);
            AddVersion(TestArchive.Content("second"), out _);
            Guid destination = Guid.NewGuid();
            // The promote start reports version one's name, length, number "1", no check-out and
            // data present.
            var start = StartPromote(_v1, destination);
            Assert.Equal(("v.txt", one.Length, "1", false, false),
                (start.Name, (int)start.Length, start.Number, start.CheckedOut, start.NoData));
            Assert.Equal(TestArchive.Sha1(one), start.Sha1);
            // The bytes of version one are read and uploaded again under the destination id.
            TestArchive.Upload(_service, _file, destination, Read(_file, _v1.ToString()), 5);
            _service.WriteFileChunkCompletePromote("/v.txt", _file.ToString(), _v1.ToString(), destination.ToString(),
                start.Length, start.Sha1, TestArchive.User, "promote", out string promoted);
            // Versions 1 and 2 exist, so the promoted copy becomes version 3.
            Assert.Equal("3", promoted);
            string latest = null;
            // A latest read returns version one's content, and versionId comes back as the
            // destination id.
            Assert.Equal(one, TestArchive.ReadFile(_service, _file.ToString(), null, ref latest));
            Assert.Equal(destination.ToString(), latest);
            Assert.False(InUse(out _));
        }

        [Fact]
        public void CopyReadsBackUnderTheDestinationAndNameClashIsReported()
        {
            byte[] data = TestArchive.Content("copied content");
            NewFile(data);
            string destinationFolder = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("copies"));
            // The first copy into the folder succeeds; the second, with the same name, reports a
            // clash.
            foreach (bool expectExists in new[] { false, true })
            {
                Guid copyId = Guid.NewGuid(), copyVersion = Guid.NewGuid();
                _service.WriteFileChunkStart(copyId, copyVersion, destinationFolder, "copy.txt", false, out _);
                TestArchive.Upload(_service, copyId, copyVersion, Read(_file, null), 6);
                _service.WriteFileChunkCompleteCopy("/src", "/dst", "v.txt", "copy.txt", _file.ToString(), _v1.ToString(),
                    copyId.ToString(), copyVersion.ToString(), destinationFolder, data.Length, TestArchive.Sha1(data),
                    TestArchive.User, "copy", out bool exists);
                Assert.Equal(expectExists, exists);
                if (!expectExists)
                {
                    Assert.Equal(data, Read(copyId, null));
                }
            }
        }

        [Fact]
        public void PinnedVersionIsReadUntilUnpinned()
        {
            byte[] one = TestArchive.Content("pinned"), four = TestArchive.Content("four");
            NewFile(one);
            AddVersion(TestArchive.Content("two"), out _);
            // Pinning version one takes number 3 and reports that its data is present.
            _service.Pin("/v.txt", _file.ToString(), _v1.ToString(), TestArchive.User, "pin", out string number, out bool noData);
            Assert.Equal(("3", false), (number, noData));
            // A new version still gets number 4, but the default read below keeps returning the
            // pinned version one.
            Assert.Equal(4, AddVersion(four, out _));
            string read = null;
            Assert.Equal(one, TestArchive.ReadFile(_service, _file.ToString(), null, ref read));
            Assert.Equal(_v1.ToString(), read);
            // Unpinning takes number 5, and reads return the latest version again.
            _service.UnPin("/v.txt", _file.ToString(), TestArchive.User, "unpin", out number);
            Assert.Equal("5", number);
            Assert.Equal(four, Read(_file, null));
            long lastId = 0;
            Assert.Equal(5, _service.GetAssetActivityLogHistory(TorvaZa.FTAssetCentre.Aos.AssetConstants.ASSETTYPE_ARCHIVEFILE,
                _file.ToString(), 10, true, ref lastId).Rows.Count);
        }

        [Fact]
        public void LatestOnlyDropsOlderImagesWhileOn()
        {
            byte[] two = TestArchive.Content("two");
            NewFile(TestArchive.Content("one"));
            // Latest-only is switched on before version 2 is added, so adding it drops version
            // one's data and the start reports noData.
            _service.StoreLatestVersionOnly(_file.ToString(), "/v.txt", true, TestArchive.User);
            AddVersion(two, out Guid v2);
            string id = _v1.ToString();
            _service.ReadFileChunkStart(_file.ToString(), null, ref id, out _, out _, out _, out _, out bool noData, out _, out _);
            Assert.True(noData);
            // With latest-only off, adding version 3 keeps version 2 readable.
            _service.StoreLatestVersionOnly(_file.ToString(), "/v.txt", false, TestArchive.User);
            AddVersion(TestArchive.Content("three"), out _);
            Assert.Equal(two, Read(_file, v2.ToString()));
            // Turning latest-only back on drops version 2's data at once, without waiting for
            // another new version.
            _service.StoreLatestVersionOnly(_file.ToString(), "/v.txt", true, TestArchive.User);
            id = v2.ToString();
            _service.ReadFileChunkStart(_file.ToString(), null, ref id, out _, out _, out _, out _, out noData, out _, out _);
            Assert.True(noData);
        }

        [Fact]
        public void CheckedOutFileIsReportedByCheckOutAddNewVersionAndPromote()
        {
            NewFile(TestArchive.Content("one"));
            // The first check-out reports no earlier holder and the second reports one.
            Assert.False(CheckOut());
            Assert.True(CheckOut());
            // Starting a new version and starting a promote both report the existing check-out
            // through their flags.
            _service.WriteFileChunkStartAddNewVersion(_file.ToString(), Guid.NewGuid().ToString(), TestArchive.User, null,
                out bool checkedOut, out _);
            Assert.True(checkedOut);
            Assert.True(StartPromote(_v1, Guid.NewGuid()).CheckedOut);
        }

        [Fact]
        public void WrongChecksumIsRefusedAndAddNewVersionUndoesItsCheckOut()
        {
            byte[] one = TestArchive.Content("one"), other = TestArchive.Sha1(TestArchive.Content("other"));
            NewFile(one);
            // The wrong SHA-1 fails with the ChecksumMismatch resource text, and afterwards the
            // file is free with latest still 1: the failed add removed the check-out its start
            // made.
            var error = Assert.Throws<AosDatabaseProblemException>(() => AddVersion(one, out _, other));
            Assert.Equal(TestArchive.Resource("ChecksumMismatch"), error.Message);
            Assert.False(InUse(out int latest));
            Assert.Equal(1, latest);

            // A failed check-in leaves the earlier check-out in place, and no version is added.
            CheckOut();
            Guid versionId = UploadNew(one);
            error = Assert.Throws<AosDatabaseProblemException>(() => _service.WriteFileChunkCompleteCheckIn("/v.txt",
                _file.ToString(), versionId.ToString(), one.Length, other, TestArchive.User, null, false, out _));
            Assert.Equal(TestArchive.Resource("ChecksumMismatch"), error.Message);
            Assert.True(InUse(out latest));
            Assert.Equal(1, latest);
        }

        [Fact]
        public void VersionWithoutDataCannotBePromotedAndPinsWithoutData()
        {
            NewFile(TestArchive.Content("one"));
            _service.StoreLatestVersionOnly(_file.ToString(), "/v.txt", true, TestArchive.User);
            AddVersion(TestArchive.Content("two"), out _);
            // Version one has no data under latest-only, so the promote start reports NoData and
            // leaves the file not checked out.
            Assert.True(StartPromote(_v1, Guid.NewGuid()).NoData);
            Assert.False(InUse(out _));
            // Pinning a version without data is still allowed: it takes number 3 and reports
            // noData.
            _service.Pin("/v.txt", _file.ToString(), _v1.ToString(), TestArchive.User, null, out string number, out bool noData);
            Assert.Equal(("3", true), (number, noData));
        }

        [Fact]
        public void PinOfAnotherAssetsVersionIsRefused()
        {
            NewFile(TestArchive.Content("one"));
            TestArchive.AddFile(_service, _folder, "other.txt", TestArchive.Content("other"), out Guid otherVersion);
            // The version belongs to another file, so the pin fails with the
            // FileVersionNotFoundInDB message.
            var error = Assert.Throws<AosDatabaseProblemException>(() =>
                _service.Pin("/v.txt", _file.ToString(), otherVersion.ToString(), TestArchive.User, null, out _, out _));
            Assert.Equal(TestArchive.Resource("FileVersionNotFoundInDB"), error.Message);
        }
    }
}
