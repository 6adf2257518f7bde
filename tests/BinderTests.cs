/*
 * Tests the archive service's binder operations against a live ArchService, calling it in the
 * order a host would. The nested Binder type describes one binder version as a DataSet of Files,
 * Folders and VersionedProperties tables. Adding a binder runs WriteFileGroupChunkStart, then a
 * zipped upload through WriteFileGroupChunk, then WriteBinderChunkCompleteAdd. New versions,
 * check-ins and promotes go through WriteFileGroupChunkStartWithCheckOut, the upload and
 * WriteBinderChunkCompleteAddNewVersionCheckInPromote. ReadAndCompare reads a version back through
 * ReadBinderStart, GetBinderContent and ReadFileGroupChunk and checks both files' bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using TorvaZa.FTAssetCentre.Common;
using Xunit;

namespace ArchiveService.Tests
{
    // Binders and asset properties.
    public class BinderTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own service
        /// object.
        /// </summary>
        private readonly ArchService _service = new ArchService();

        // One binder version as a host describes it: a folder, file 0 inside it and file 1 at the top.
        private sealed class Binder
        {
            /// <summary>
            /// Next copies these ids, so a derived version keeps Id and FolderId unless a test
            /// overwrites them, as the copy test does.
            /// </summary>
            public Guid Id = Guid.NewGuid(), VersionId = Guid.NewGuid(), FolderId = Guid.NewGuid();
            public string Name = TestArchive.Unique("binder");
            /// <summary>
            /// FileIds, FileVersions and Data are parallel arrays: index i in each describes the
            /// same file.
            /// </summary>
            public Guid[] FileIds = { Guid.NewGuid(), Guid.NewGuid() };
            public Guid[] FileVersions = { Guid.NewGuid(), Guid.NewGuid() };
            public byte[][] Data = { TestArchive.Content("the first file of the binder"), TestArchive.Content("second") };

            // The same files under a new version id; with changeFirst, file 0 has new content.
            public Binder Next(bool changeFirst = true)
            {
                // MemberwiseClone is shallow, so the clone shares the arrays of its source. For
                // that reason changeFirst assigns new arrays instead of writing into the old ones;
                // without changeFirst both versions point at the same arrays.
                Binder next = (Binder)MemberwiseClone();
                next.VersionId = Guid.NewGuid();
                if (changeFirst)
                {
                    // File 1 keeps its version id and bytes, so only file 0 needs uploading; a new
                    // version then uploads Group(0) alone.
                    next.FileVersions = new[] { Guid.NewGuid(), FileVersions[1] };
                    next.Data = new[] { TestArchive.Content("changed " + next.VersionId), Data[1] };
                }
                return next;
            }

            /// <summary>
            /// Maps each chosen index to its FileId and version id, the form the group calls take.
            /// Group() gives an empty map and Group(0, 1) gives both files; a repeated index makes
            /// ToDictionary throw.
            /// </summary>
            public Dictionary<Guid, Guid> Group(params int[] files)
            {
                return files.ToDictionary(i => FileIds[i], i => FileVersions[i]);
            }

            /// <summary>
            /// Builds the DataSet the complete calls take: two Files rows, with file 0 under
            /// FolderId and file 1 with no parent, one Folders row and an empty VersionedProperties
            /// table. With wrongChecksum, file 1's SHA-1 is taken over one zero byte while
            /// FileLength keeps the real length, so the stated checksum no longer matches the
            /// uploaded data.
            /// </summary>
            public DataSet Describe(bool wrongChecksum = false)
            {
                DataSet ds = new DataSet();
                DataTable files = Table(ds, "Files", "FileId", "VersionId", "ParentId", "FileName", "FileChecksumSHA1", "FileLength");
                for (int i = 0; i < 2; i++)
                {
                    // The (object) cast lets the conditional mix a Guid with null, leaving
                    // ParentId empty for file 1.
                    files.Rows.Add(FileIds[i], FileVersions[i], i == 0 ? (object)FolderId : null, "f" + i,
                        TestArchive.Sha1(wrongChecksum && i == 1 ? new byte[1] : Data[i]), (long)Data[i].Length);
                }
                Table(ds, "Folders", "FolderId", "VersionId", "ParentId", "FolderName").Rows.Add(FolderId, null, null, "folder");
                Table(ds, "VersionedProperties", "PropertyId");
                DataSetHelper.SetDataSetTimeZoneOffset(ds);
                return ds;
            }
        }

        /// <summary>
        /// Types each column by its name: a name ending in Id is Guid, FileLength is long, checksum
        /// columns and PropertyValue are byte[], and any other name is string. So ParentId becomes
        /// Guid and FileName becomes string.
        /// </summary>
        private static DataTable Table(DataSet ds, string name, params string[] columns)
        {
            DataTable table = ds.Tables.Add(name);
            foreach (string column in columns)
            {
                table.Columns.Add(column, column.EndsWith("Id") ? typeof(Guid) : column == "FileLength" ? typeof(long)
                    : column.StartsWith("FileChecksum") || column == "PropertyValue" ? typeof(byte[]) : typeof(string));
            }
            return table;
        }

        /// <summary>
        /// Zips each file in the group under its FileId string as the entry name and sends the zip
        /// as one chunk. ReadAndCompare looks files up by those same names, and Array.IndexOf maps
        /// each id back to its slot in Data.
        /// </summary>
        private void Upload(Binder b, Dictionary<Guid, Guid> group)
        {
            using (FileGroupZip zip = new FileGroupZip())
            {
                foreach (Guid fileId in group.Keys)
                {
                    zip.AddFile(fileId.ToString(), b.Data[Array.IndexOf(b.FileIds, fileId)]);
                }
                _service.WriteFileGroupChunk(group, zip.ToArray());
            }
        }

        // Starts and uploads both files of a new binder; returns whether the name was taken.
        private bool Begin(Binder b, bool checkName = true)
        {
            bool exists;
            // When checkName is false, the name-clash test shows that exists comes back false even
            // for a taken name, so both files are uploaded.
            _service.WriteFileGroupChunkStart(b.Group(0, 1), TestArchive.Root, b.Name, checkName, out exists);
            if (!exists)
            {
                Upload(b, b.Group(0, 1));
            }
            return exists;
        }

        /// <summary>
        /// Finishes an add that Begin started. Returns exists, which is true when the name is
        /// already taken; with wrongChecksum the service throws instead.
        /// </summary>
        private bool CompleteAdd(Binder b, bool wrongChecksum = false)
        {
            bool exists;
            _service.WriteBinderChunkCompleteAdd("", b.Id, b.VersionId, TestArchive.Root, b.Name, "a binder",
                b.Describe(wrongChecksum), TestArchive.User, "added", out exists);
            return exists;
        }

        /// <summary>
        /// The name from TestArchive.Unique means neither step should report a clash.
        /// </summary>
        private Binder Add()
        {
            Binder b = new Binder();
            Assert.False(Begin(b));
            Assert.False(CompleteAdd(b));
            return b;
        }

        // Checks the binder out and uploads the group; returns whether it was already checked out.
        private bool Start(Binder b, Dictionary<Guid, Guid> group, string user, string checkVersionId = null)
        {
            bool checkedOut, noData;
            DateTime date;
            // The user checks out the binder named by its id string; the UNC path goes with the
            // check-out.
            _service.WriteFileGroupChunkStartWithCheckOut(group, b.Id.ToString(), user, @"\\host\binders", checkVersionId,
                out checkedOut, out date, out noData);
            if (!checkedOut)
            {
                // noData is expected true when no checkVersionId is given and false when one is,
                // as in the promote of version 1.
                Assert.Equal(checkVersionId == null, noData);
                Upload(b, group);
            }
            return checkedOut;
        }

        /// <summary>
        /// Runs one of the AddNewVersion, CheckIn or Promote completions against sourceVersionId,
        /// using the operation name as the comment. Returns the new version number and puts the
        /// source's number in sourceNumber. With keep true, the check-in test expects the binder to
        /// stay in use afterwards.
        /// </summary>
        private int Complete(WriteBinderChunkCompleteOperationType operation, Binder b, Guid sourceVersionId, bool keep,
            out int sourceNumber)
        {
            int number;
            _service.WriteBinderChunkCompleteAddNewVersionCheckInPromote(operation, "/" + b.Name, b.Id, sourceVersionId,
                b.VersionId, b.Describe(), TestArchive.User, operation.ToString(), keep, out sourceNumber, out number);
            return number;
        }

        // Reads a version (the latest when versionId is null) through ReadBinderStart, GetBinderContent and
        // ReadFileGroupChunk and compares every file with b; returns the version number.
        private int ReadAndCompare(Binder b, string versionId, bool inUseExpected = false)
        {
            int number;
            bool noData, inUse;
            string uncPath;
            // versionId is passed by ref: null asks for the latest version, and the service fills
            // in the id it chose, which GetBinderContent needs.
            _service.ReadBinderStart(b.Id.ToString(), null, ref versionId, out number, out noData, out inUse, out uncPath);
            Assert.False(noData);
            Assert.Equal(inUseExpected, inUse);
            DataTable content = _service.GetBinderContent(b.Id.ToString(), new Guid(versionId), false);
            // Three content rows: the folder and the two files.
            Assert.Equal(3, content.Rows.Count);
            Assert.Equal("folder", content.Rows.Find(b.FolderId)["ContentItemName"]);
            DataTable group = Table(new DataSet(), "Group", "FileId", "VersionId", "FileLength");
            // ContentItemType 1 picks out the file rows. Their ids, version ids and lengths form
            // the group table that ReadFileGroupChunk takes.
            foreach (DataRow row in content.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["ContentItemType"]) == 1))
            {
                group.Rows.Add(row["ContentItemId"], row["ContentItemVersionId"], row["FileLength"]);
            }
            Dictionary<string, byte[]> files = FileGroupZip.ExtractFilesFromZip(_service.ReadFileGroupChunk(group));
            Assert.Equal(2, files.Count);
            Assert.Equal(b.Data[0], files[b.FileIds[0].ToString()]);
            Assert.Equal(b.Data[1], files[b.FileIds[1].ToString()]);
            return number;
        }

        private void AssertNoPendingImage(Binder b, int file)
        {
            // Passes when the service refuses a chunk for that file version, which these tests
            // take to mean no upload is still pending for it.
            Assert.Throws<AosDatabaseProblemException>(() =>
                _service.WriteFileChunk(b.FileIds[file], b.FileVersions[file], b.Data[file].Length, new byte[1]));
        }

        /// <summary>
        /// Builds a one-row property table holding the value as UTF-16 bytes. Without versionId,
        /// AssetId is the id with an ASSETCENTRE_ARCHIVE: prefix. With a versionId, the row is
        /// rebuilt with the bare id and an added VersionId column.
        /// </summary>
        private static DataTable Properties(Guid assetId, Guid propertyId, string value, Guid? versionId = null)
        {
            DataTable table = Table(new DataSet(), "Properties", "PropertyId", "PropertyValue");
            // AssetId is added here as a string because Table would type a name ending in Id as
            // Guid.
            table.Columns.Add("AssetId", typeof(string));
            object[] row = { propertyId, Encoding.Unicode.GetBytes(value), "ASSETCENTRE_ARCHIVE:" + assetId };
            if (versionId != null)
            {
                table.Columns.Add("VersionId", typeof(Guid));
                row = new object[] { row[0], row[1], assetId.ToString(), versionId };
            }
            table.Rows.Add(row);
            return table;
        }

        private static string Value(DataTable table)
        {
            // Assert.Single fails the test when the table holds no rows or several.
            return Encoding.Unicode.GetString((byte[])Assert.Single(table.Rows.Cast<DataRow>())["PropertyValue"]);
        }

        [Fact]
        public void AddedBinderReadsBackEveryFile()
        {
            Assert.Equal(1, ReadAndCompare(Add(), null));
        }

        [Fact]
        public void NewVersionCheckInKeepingCheckOutAndPromoteOfVersionOne()
        {
            Binder first = Add();
            _service.SaveAssetProperties(Properties(first.Id, Guid.NewGuid(), "filter"));
            Binder second = first.Next();
            // Version 2 checks out and uploads only file 0, whose content changed.
            Assert.False(Start(second, second.Group(0), TestArchive.User));
            int source;
            Assert.Equal(2, Complete(WriteBinderChunkCompleteOperationType.AddNewVersion, second, first.VersionId, false, out source));
            Assert.Equal(1, ReadAndCompare(first, first.VersionId.ToString()));
            Assert.Equal(2, ReadAndCompare(second, null));
            Assert.Equal("filter", Value(_service.GetAssetVersionedProperties(second.Id.ToString(), second.VersionId)));

            Binder third = second.Next();
            Assert.False(Start(third, third.Group(0), TestArchive.User));
            // keep is true here, so the following read expects the binder to be in use.
            Assert.Equal(3, Complete(WriteBinderChunkCompleteOperationType.CheckIn, third, second.VersionId, true, out source));
            Assert.Equal(3, ReadAndCompare(third, null, true));

            // Next(false) keeps version 1's files, so the promote uploads an empty group and
            // passes version 1 as checkVersionId. The source number returned is therefore 1.
            Binder fourth = first.Next(false);
            Assert.False(Start(fourth, fourth.Group(), TestArchive.User, first.VersionId.ToString()));
            Assert.Equal(4, Complete(WriteBinderChunkCompleteOperationType.Promote, fourth, first.VersionId, false, out source));
            Assert.Equal(1, source);
            Assert.Equal(4, ReadAndCompare(fourth, null));
        }

        [Fact]
        public void CopiedBinderReadsLikeItsSource()
        {
            Binder source = Add();
            // The copy keeps the source's files and folder and gets a new id and name. It should
            // read back as version 1 with the source's bytes.
            Binder copy = source.Next(false);
            copy.Id = Guid.NewGuid();
            copy.Name = TestArchive.Unique("copy");
            bool exists;
            _service.WriteBinderChunkCompleteCopy("", "", source.Name, copy.Name, source.Id, source.VersionId, copy.Id,
                copy.VersionId, TestArchive.Root, null, TestArchive.User, "copied", out exists);
            Assert.False(exists);
            Assert.Equal(1, ReadAndCompare(copy, null));
        }

        [Fact]
        public void PropertiesReadBackCurrentAndVersioned()
        {
            Guid assetId = new Guid(TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("props")));
            Guid propertyId = Guid.NewGuid(), versionId = Guid.NewGuid();
            _service.SaveAssetProperties(Properties(assetId, propertyId, "first"));
            _service.SaveAssetProperties(Properties(assetId, propertyId, "current"));
            _service.SaveAssetProperties(Properties(assetId, propertyId, "versioned", versionId));

            DataTable current = _service.GetAssetProperties(assetId.ToString());
            Assert.Equal(new[] { "PropertyId", "AssetId", "PropertyValue" }, current.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("current", Value(current));
            Assert.Equal("current", Value(_service.GetAssetPropertyValue(assetId.ToString(), propertyId.ToString())));
            DataTable versioned = _service.GetAssetVersionedProperties(assetId.ToString(), versionId);
            Assert.Equal("versioned", Value(versioned));
            Assert.Equal(versionId.ToString(), versioned.Rows[0]["VersionId"].ToString());
        }

        [Fact]
        public void BinderNameClashOnAddAndOnCopyThenCancelLeavesNoPendingImages()
        {
            Binder b = Add();
            // other has b's name but its own ids.
            Binder other = new Binder { Name = b.Name };
            // When the name is checked, the clash is reported and nothing is uploaded. When it is
            // not checked, the start succeeds and the files upload.
            Assert.True(Begin(other));
            Assert.False(Begin(other, false));
            Assert.True(CompleteAdd(other));
            bool exists;
            // Copying b onto its own name is refused in the same way.
            _service.WriteBinderChunkCompleteCopy("", "", b.Name, b.Name, b.Id, b.VersionId, other.Id, other.VersionId,
                TestArchive.Root, null, TestArchive.User, null, out exists);
            Assert.True(exists);
            // Nothing was stored for other, so reading it throws; cancelling its group then leaves
            // no pending upload.
            Assert.Throws<AssetNotFoundInDatabaseException>(() => ReadAndCompare(other, null));
            _service.WriteFileGroupChunkCancel(other.Group(0, 1));
            AssertNoPendingImage(other, 1);
        }

        [Fact]
        public void ChecksumMismatchAddsNothing()
        {
            Binder b = new Binder();
            Assert.False(Begin(b));
            AosDatabaseProblemException error = Assert.Throws<AosDatabaseProblemException>(() => CompleteAdd(b, true));
            // The inner exception carries the ChecksumMismatch resource text, and the binder does
            // not exist afterwards.
            Assert.Equal(TestArchive.Resource("ChecksumMismatch"), error.InnerException.Message);
            Assert.Throws<AssetNotFoundInDatabaseException>(() => ReadAndCompare(b, null));
        }

        [Fact]
        public void CheckedOutBinderRefusesAnotherCheckOutUntilCancelledWithUndo()
        {
            Binder first = Add();
            Binder second = first.Next();
            Assert.False(Start(second, second.Group(0), TestArchive.User));
            // A second user, with a long name, whose check-out should be refused while the first
            // one is held.
            string another = "another user, " + new string('x', 40);
            Assert.True(Start(first, first.Group(), another));
            // Cancelling with undo drops the pending upload of file 0 and releases the check-out,
            // so version 1 is still the latest and another user can now take it.
            _service.WriteFileGroupChunkCancelAndUndoCheckOut(second.Group(0));
            AssertNoPendingImage(second, 0);
            Assert.Equal(1, ReadAndCompare(first, null));
            Assert.False(Start(first, first.Group(), another));
            _service.GetAssetStateInUseInfo(first.Id.ToString(), out _, out _, out _, out string inUseUser, out _, out _);
            Assert.Equal(another, inUseUser);
        }
    }
}
