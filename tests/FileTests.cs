/*
 * Tests file upload, read-back and folder creation through ArchService and the TestArchive
 * helpers. An upload runs WriteFileChunkStart, then WriteFileChunk at consecutive offsets, then
 * either WriteFileChunkCompleteAdd or WriteFileChunkCancel. The tests check that offsets and order
 * are enforced, that completion checks the checksum and the name, and that reads return the latest
 * version or a chosen one.
 */
using System;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using Xunit;

namespace ArchiveService.Tests
{
    // Adding a file, getting a file version and adding folders.
    public class FileTests
    {
        private readonly ArchService _service = new ArchService();

        [Fact]
        public void AddedFileReadsBackLatestAndByVersionId()
        {
            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("files"));
            byte[] data = TestArchive.Content("a file of a few chunks, read back by chunks");
            Guid versionId;
            Guid fileId = TestArchive.AddFile(_service, folderId, "a.txt", data, out versionId);

            // A null version id reads the latest version, and the ref argument is filled in with
            // that version's id.
            string latest = null;
            Assert.Equal(data, TestArchive.ReadFile(_service, fileId.ToString(), null, ref latest));
            Assert.Equal(versionId.ToString(), latest);
            string byId = versionId.ToString();
            Assert.Equal(data, TestArchive.ReadFile(_service, fileId.ToString(), null, ref byId));
            // Completes the get of the latest version for the test user, with the comment "read".
            _service.ReadChunkCompleteGet("/a.txt", fileId.ToString(), latest, "read", TestArchive.User, true);

            uint crc;
            byte[] sha1;
            Assert.True(_service.GetFileChecksums(fileId.ToString(), latest, out crc, out sha1));
            Assert.Equal(TestArchive.Sha1(data), sha1);
            // The expected CRC is built by starting a CRC, running it over all the bytes and
            // finalizing it; it must equal the stored value.
            Assert.Equal(CRC32.FinializeCRC(CRC32.CalculateBufferCRC(data, CRC32.InitializeCRC())), crc);
        }

        [Fact]
        public void FolderNameIsTakenOnlyUnderItsParent()
        {
            string name = TestArchive.Unique("folder");
            string first = TestArchive.AddFolder(_service, TestArchive.Root, name);
            bool exists;
            // A new folder id with the same name under root comes back with exists true.
            _service.AddFolder("", Guid.NewGuid().ToString(), TestArchive.Root, name, null, TestArchive.User, null, out exists);
            Assert.True(exists);
            // The parent is given as "ASSETCENTRE_ARCHIVE:" plus the first folder's id; the same
            // name is accepted there, so names clash only under one parent.
            TestArchive.AddFolder(_service, "ASSETCENTRE_ARCHIVE:" + first, name);
        }

        [Fact]
        public void AddWithWrongChecksumIsRefused()
        {
            Guid fileId = Guid.NewGuid(), versionId = Guid.NewGuid();
            byte[] data = TestArchive.Content("content");
            bool exists;
            _service.WriteFileChunkStart(fileId, versionId, TestArchive.Root, TestArchive.Unique("f"), true, out exists);
            TestArchive.Upload(_service, fileId, versionId, data, 3);
            // The upload is whole and in order, but completion is given the SHA-1 of other bytes,
            // so it throws with the ChecksumMismatch resource text.
            AosDatabaseProblemException error = Assert.Throws<AosDatabaseProblemException>(() =>
                _service.WriteFileChunkCompleteAdd("", fileId.ToString(), versionId.ToString(), TestArchive.Root, "f",
                    null, data.Length, TestArchive.Sha1(TestArchive.Content("other")), TestArchive.User, null, out exists));
            Assert.Equal(TestArchive.Resource("ChecksumMismatch"), error.Message);
        }

        [Fact]
        public void NameThatExistsIsReportedAtStartAndAtComplete()
        {
            string folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("names"));
            Guid versionId;
            TestArchive.AddFile(_service, folderId, "same.txt", TestArchive.Content("one"), out versionId);

            Guid fileId = Guid.NewGuid();
            versionId = Guid.NewGuid();
            bool exists;
            // "SAME.txt" differs from "same.txt" only in case, yet it is reported as existing, so
            // the name check ignores case.
            _service.WriteFileChunkStart(fileId, versionId, folderId, "SAME.txt", true, out exists);
            Assert.True(exists);
            // Starting again with the flag false lets the upload go on, and completion then
            // reports exists true for the same name.
            _service.WriteFileChunkStart(fileId, versionId, folderId, "same.txt", false, out exists);
            byte[] data = TestArchive.Content("two");
            TestArchive.Upload(_service, fileId, versionId, data, 2);
            _service.WriteFileChunkCompleteAdd("", fileId.ToString(), versionId.ToString(), folderId, "same.txt", null,
                data.Length, TestArchive.Sha1(data), TestArchive.User, null, out exists);
            Assert.True(exists);
        }

        [Fact]
        public void ChunkAtWrongOffsetIsRefused()
        {
            Guid fileId = Guid.NewGuid(), versionId = Guid.NewGuid();
            bool exists;
            _service.WriteFileChunkStart(fileId, versionId, TestArchive.Root, TestArchive.Unique("f"), true, out exists);
            // Three bytes at offset 0 make the next expected offset 3; a chunk at 2 overlaps and
            // is refused with the ProblemWritingFileChunk text.
            _service.WriteFileChunk(fileId, versionId, 0, TestArchive.Content("abc"));
            AosDatabaseProblemException error = Assert.Throws<AosDatabaseProblemException>(() =>
                _service.WriteFileChunk(fileId, versionId, 2, TestArchive.Content("def")));
            Assert.Equal(TestArchive.Resource("ProblemWritingFileChunk"), error.Message);
        }

        [Fact]
        public void ReadingUnknownAssetThrowsNotFound()
        {
            // A random asset id makes ReadFile throw not found.
            string versionId = null;
            Assert.Throws<AssetNotFoundInDatabaseException>(() =>
                TestArchive.ReadFile(_service, Guid.NewGuid().ToString(), null, ref versionId));
        }

        [Fact]
        public void CancelledUploadCanNoLongerBeCompleted()
        {
            Guid fileId = Guid.NewGuid(), versionId = Guid.NewGuid();
            byte[] data = TestArchive.Content("cancelled");
            string name = TestArchive.Unique("f");
            bool exists;
            _service.WriteFileChunkStart(fileId, versionId, TestArchive.Root, name, true, out exists);
            TestArchive.Upload(_service, fileId, versionId, data, 4);
            // After the cancel, neither another chunk at the end offset nor the completion is
            // accepted.
            _service.WriteFileChunkCancel(fileId, versionId.ToString());

            Assert.Throws<AosDatabaseProblemException>(() => _service.WriteFileChunk(fileId, versionId, data.Length, data));
            Assert.Throws<AosDatabaseProblemException>(() =>
                _service.WriteFileChunkCompleteAdd("", fileId.ToString(), versionId.ToString(), TestArchive.Root, name, null,
                    data.Length, TestArchive.Sha1(data), TestArchive.User, null, out exists));
        }
    }
}
