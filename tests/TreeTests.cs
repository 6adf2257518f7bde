/*
 * Tests how ArchService builds and changes the archive tree: adding folders, links and binders,
 * copying, moving, renaming, editing descriptions, deleting, and reporting name clashes. Private
 * helpers wrap the service calls: Folder, Link and Binder add an asset and assert that it caused
 * no clash, Rename leaves its out values in the _typeId, _oldName and _checkedOut fields, and
 * Children and Asset read the "Assets" table of the returned DataSet. Each test makes top-level
 * folders with unique names under the root and builds their paths itself as "/" + name, passing
 * paths and ids side by side. An asset counts as gone once GetAssetDescription throws
 * AssetNotFoundInDatabaseException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using TorvaZa.FTAssetCentre.Common;
using Xunit;

namespace ArchiveService.Tests
{
    // Folders, links, move, rename, descriptions and delete.
    public class TreeTests
    {
        private const string User = TestArchive.User;
        private readonly ArchService _service = new ArchService();
        /// <summary>
        /// _typeId, _oldName and _checkedOut hold the outputs of the last Rename call, read by the
        /// test straight after it.
        /// </summary>
        private Guid _typeId;
        private string _oldName;
        private bool _checkedOut;

        // Adds a folder under the parent whose path is parentPath; returns its id.
        private string Folder(string parentPath, string parentId, string name, string desc = null)
        {
            string id = Guid.NewGuid().ToString();
            bool exists;
            // The service takes the parent's path and the parent's id separately, an empty path
            // meaning the root; exists reports a name clash, which this helper never expects.
            _service.AddFolder(parentPath, id, parentId, name, desc, User, null, out exists);
            Assert.False(exists);
            return id;
        }

        private string Link(string parentPath, string parentId, string name, string targetId)
        {
            string id = Guid.NewGuid().ToString();
            bool exists;
            // The target id is stored as given; the link tests pass ids that name no asset.
            _service.AddLink(parentPath, id, parentId, name, null, targetId, User, null, out exists);
            Assert.False(exists);
            return id;
        }

        // Adds a binder holding one file item (item, itemVersion) under the parent; returns its id.
        private string Binder(string parentPath, string parentId, Guid item, Guid itemVersion)
        {
            Guid id = Guid.NewGuid();
            byte[] data = TestArchive.Content("binder item");
            // The group maps each item's file id to its version id; the binder holds one item
            // here.
            Dictionary<Guid, Guid> group = new Dictionary<Guid, Guid> { { item, itemVersion } };
            bool exists;
            // Starts the group upload under the parent for an asset named "binder".
            _service.WriteFileGroupChunkStart(group, parentId, "binder", true, out exists);
            using (FileGroupZip zip = new FileGroupZip())
            {
                // The zip entry is named by the item's id, and the whole zip is sent as one chunk.
                zip.AddFile(item.ToString(), data);
                _service.WriteFileGroupChunk(group, zip.ToArray());
            }
            // The completion describes the binder's contents in a DataSet: a "Files" table with
            // one row whose ParentId is DBNull, and an empty "Folders" table.
            DataSet ds = new DataSet();
            DataTable files = ds.Tables.Add("Files");
            foreach (string column in new[] { "FileId", "VersionId", "ParentId" })
                files.Columns.Add(column, typeof(Guid));
            files.Columns.Add("FileName", typeof(string));
            files.Columns.Add("FileChecksumSHA1", typeof(byte[]));
            files.Columns.Add("FileLength", typeof(long));
            files.Rows.Add(item, itemVersion, DBNull.Value, "item", TestArchive.Sha1(data), (long)data.Length);
            ds.Tables.Add("Folders");
            DataSetHelper.SetDataSetTimeZoneOffset(ds);
            // The binder gets the id returned below and a fresh version id of its own, apart from
            // the item's version.
            _service.WriteBinderChunkCompleteAdd(parentPath, id, Guid.NewGuid(), parentId, "binder", null, ds, User, null,
                out exists);
            Assert.False(exists);
            return id.ToString();
        }

        // Whether a file version (or a binder item's version) still has its checksums.
        private bool HasChecksums(string id, Guid versionId)
        {
            uint crc;
            byte[] sha1;
            _service.GetFileChecksums(id, versionId.ToString(), out crc, out sha1);
            return sha1 != null;
        }

        // Returns assetNameAlreadyExists; the other outputs go to the fields.
        private bool Rename(string id, string parentPath, string name)
        {
            bool exists;
            // The clash flag is returned, and the asset type, old name and checked-out state go to
            // the fields.
            _service.Rename(id, parentPath, name, User, "renamed", out _typeId, out _oldName, out _checkedOut, out exists);
            return exists;
        }

        private DataRowCollection Children(string id)
        {
            return _service.GetAssetChildren(id).Tables["Assets"].Rows;
        }

        private DataRow Asset(string id)
        {
            return _service.GetAsset(id).Tables["Assets"].Rows[0];
        }

        private void AssertGone(string id)
        {
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetAssetDescription(id));
        }

        [Fact]
        public void CopyFolderMakesTheFolderAloneUnderTheDestination()
        {
            string name = TestArchive.Unique("source"), dest = TestArchive.Unique("dest");
            string source = Folder("", TestArchive.Root, name, "to copy");
            Folder("/" + name, source, "child");
            string destId = Folder("", TestArchive.Root, dest), copy = Guid.NewGuid().ToString();
            bool exists;
            // Arguments in order: source parent path, destination path, old name, new name, source
            // id, new id, destination id.
            _service.CopyFolder("", "/" + dest, name, "copy", source, copy, destId, User, "copied", out exists);

            Assert.False(exists);
            // The destination was empty, so the copy is its first child.
            Assert.Equal(copy, Children(destId)[0]["AssetId"].ToString());
            Assert.Equal("/" + dest + "/copy", Asset(copy)["AssetPath"]);
            Assert.Equal("to copy", _service.GetAssetDescription(copy));
            Assert.Empty(Children(copy));
        }

        [Fact]
        public void LinkTargetIsReadChangedAndCopied()
        {
            string path = "/" + TestArchive.Unique("links");
            string folder = Folder("", TestArchive.Root, path.Substring(1));
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            string link = Link(path, folder, "link", first);
            Assert.Equal(first, _service.GetTargetAssetId(link));

            // Changing the target replaces it, as the next read shows.
            _service.SetTargetAssetId(link, second);
            Assert.Equal(second, _service.GetTargetAssetId(link));

            string copy = Guid.NewGuid().ToString();
            bool exists;
            // The copy takes the link's current target, second, not the one it was created with.
            _service.CopyLink(path, path, "link", "link copy", link, copy, folder, User, null, out exists);
            Assert.False(exists);
            Assert.Equal(second, _service.GetTargetAssetId(copy));
        }

        [Fact]
        public void MovedFileAndFolderTakeTheirPathsAlong()
        {
            string a = "/" + TestArchive.Unique("a"), b = "/" + TestArchive.Unique("b");
            string aId = Folder("", TestArchive.Root, a.Substring(1)), bId = Folder("", TestArchive.Root, b.Substring(1));
            Guid version;
            string file = TestArchive.AddFile(_service, aId, "m.txt", TestArchive.Content("moved"), out version).ToString();
            bool exists;

            // A move gives the old and new paths along with the asset id and its new parent.
            _service.Move(a + "/m.txt", b + "/m.txt", file, bId, User, "to b", out exists);
            Assert.False(exists);
            Assert.Equal(b + "/m.txt", Asset(file)["AssetPath"]);

            // Moving folder b into a re-paths everything inside it: the file becomes a + b +
            // "/m.txt", such as "/a-1a2b3c4d/b-5e6f7a8b/m.txt".
            _service.Move(b, a + b, bId, aId, User, "b into a", out exists);
            Assert.False(exists);
            Assert.Equal(aId, Asset(bId)["ParentId"].ToString());
            Assert.Equal(a + b + "/m.txt", Asset(file)["AssetPath"]);
        }

        [Fact]
        public void RenamedFolderAndFileShowTheirNewNames()
        {
            string name = TestArchive.Unique("old"), newName = TestArchive.Unique("new");
            string folder = Folder("", TestArchive.Root, name);
            Guid version;
            string file = TestArchive.AddFile(_service, folder, "x.txt", TestArchive.Content("x"), out version).ToString();

            // The root's path is passed as an empty string; the call reports the folder type, the
            // old name and no check-out.
            Assert.False(Rename(folder, "", newName));
            Assert.Equal(AssetConstants.ASSETTYPE_ARCHIVEFOLDER, _typeId);
            Assert.Equal(name, _oldName);
            Assert.False(_checkedOut);
            Assert.Equal(newName, Asset(folder)["AssetName"]);
            // The file's path follows its renamed folder.
            Assert.Equal("/" + newName + "/x.txt", Asset(file)["AssetPath"]);
            long lastId = 0;
            // Asking for one entry from the start of the folder's history returns the rename,
            // whose comments join old and new names with "|" and whose path is the new one.
            DataRow entry = _service.GetAssetActivityLogHistory(_typeId, folder, 1, false, ref lastId).Rows[0];
            Assert.Equal(9, Convert.ToInt32(entry["Action"]));
            Assert.Equal(name + "|" + newName, entry["ActionComments"]);
            Assert.Equal("/" + newName, entry["AssetPath"]);

            Assert.False(Rename(file, "/" + newName, "y.txt"));
            Assert.Equal(AssetConstants.ASSETTYPE_ARCHIVEFILE, _typeId);
            Assert.Equal("x.txt", _oldName);
            Assert.Equal("/" + newName + "/y.txt", Asset(file)["AssetPath"]);
        }

        [Fact]
        public void DescriptionIsSetAndRead()
        {
            string folder = Folder("", TestArchive.Root, TestArchive.Unique("desc"), "before");
            string old;
            _service.SetAssetDescription(folder, "after", User, out old);
            Assert.Equal("before", old);
            Assert.Equal("after", _service.GetAssetDescription(folder));
            // A value longer than its parameter's size is cut to that size, as SqlClient sends it.
            _service.SetAssetDescription(folder, new string('d', 259) + "ef", User, out old);
            // The sent value is 261 characters, 259 d's then "ef"; the stored one is its first
            // 260, ending in "e".
            Assert.Equal(new string('d', 259) + "e", _service.GetAssetDescription(folder));
        }

        [Fact]
        public void DeletedAssetsOfEachTypeAreGone()
        {
            string path = "/" + TestArchive.Unique("delete");
            string folder = Folder("", TestArchive.Root, path.Substring(1));
            Guid version, innerVersion, item = Guid.NewGuid(), itemVersion = Guid.NewGuid();
            string file = TestArchive.AddFile(_service, folder, "f.txt", TestArchive.Content("f"), out version).ToString();
            string link = Link(path, folder, "link", file);
            string binder = Binder(path, folder, item, itemVersion);
            string sub = Folder(path, folder, "sub");
            string inner = TestArchive.AddFile(_service, sub, "g.txt", TestArchive.Content("g"), out innerVersion).ToString();

            // Each delete names the asset's type and its parent's path along with its id.
            _service.DeleteAsset(AssetConstants.ASSETTYPE_ARCHIVEFILE, path, file, User, "file");
            AssertGone(file);
            _service.DeleteAsset(AssetConstants.ASSETTYPE_ARCHIVELINK, path, link, User, "link");
            AssertGone(link);
            // Before the binder is deleted its item version still has checksums; after the delete
            // they are gone.
            Assert.True(HasChecksums(item.ToString(), itemVersion));
            _service.DeleteAsset(AssetConstants.ASSETTYPE_ARCHIVEBINDER, path, binder, User, "binder");
            AssertGone(binder);
            Assert.False(HasChecksums(item.ToString(), itemVersion));
            // A system working folder on sub lets the test see that deleting its parent clears the
            // setting too.
            _service.SetWorkingFolder(sub, "", "", "/work/sub");
            // Deleting the top folder takes the subfolder and its file with it, down to the file
            // version's checksums.
            _service.DeleteAsset(AssetConstants.ASSETTYPE_ARCHIVEFOLDER, "", folder, User, "folder");
            AssertGone(folder);
            _service.GetWorkingFolderInfo(sub, User, "pc", out string system, out _);
            Assert.Equal("", system);
            AssertGone(sub);
            AssertGone(inner);
            Assert.False(HasChecksums(inner, innerVersion));
            // Deleting what is already gone is only traced.
            _service.DeleteAsset(AssetConstants.ASSETTYPE_ARCHIVEFILE, path, file, User, "again");
        }

        [Fact]
        public void NameClashIsReportedOnAddCopyMoveAndRename()
        {
            string p = "/" + TestArchive.Unique("p"), q = "/" + TestArchive.Unique("q");
            string pId = Folder("", TestArchive.Root, p.Substring(1)), qId = Folder("", TestArchive.Root, q.Substring(1));
            string x = Folder(p, pId, "x"), y = Link(p, pId, "y", x), qx = Folder(q, qId, "x");
            bool exists;

            // "X" clashes with the folder "x", so names are compared without regard to letter
            // case.
            _service.AddLink(p, Guid.NewGuid().ToString(), pId, "X", null, x, User, null, out exists);
            Assert.True(exists);
            // Copying folder x as "y" clashes with link y, so clashes span asset types.
            _service.CopyFolder(p, p, "x", "y", x, Guid.NewGuid().ToString(), pId, User, null, out exists);
            Assert.True(exists);
            _service.CopyLink(p, p, "y", "x", y, Guid.NewGuid().ToString(), pId, User, null, out exists);
            Assert.True(exists);
            // The move is refused on the clash, and qx stays under q.
            _service.Move(q + "/x", p + "/x", qx, pId, User, null, out exists);
            Assert.True(exists);
            Assert.Equal(qId, Asset(qx)["ParentId"].ToString());

            // Renaming link y to "x" is a clash, and the old name is still reported.
            Assert.True(Rename(y, p, "x"));
            Assert.False(_checkedOut);
            Assert.Equal("y", _oldName);
            // Names that differ only by an accent do not clash; an unknown parent is reported as one.
            Folder(p, pId, "ẋ");
            // "ý" differs from the existing link "y" only by its accent, so renaming "ÿ" to it is
            // accepted.
            Assert.False(Rename(Link(p, pId, "ÿ", x), p, "ý"));
            _service.AddFolder(p, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "z", null, User, null, out exists);
            Assert.True(exists);
        }

        [Fact]
        public void CheckedOutFileIsNotRenamed()
        {
            Guid version;
            string name = TestArchive.Unique("out");
            string file = TestArchive.AddFile(_service, TestArchive.Root, name, TestArchive.Content("out"), out version).ToString();
            bool wasCheckedOut;
            DateTime date;
            // The file is checked out before the rename is tried.
            _service.ReadChunkCompleteCheckOut("/" + name, file, version.ToString(), null, User, @"\\pc\out",
                out wasCheckedOut, out date);

            // No clash is reported, but the checked-out flag is set and the name stays unchanged:
            // the rename is declined without an exception.
            Assert.False(Rename(file, "", name + "-new"));
            Assert.True(_checkedOut);
            Assert.Equal(name, _oldName);
            Assert.Equal(name, Asset(file)["AssetName"]);
        }

        [Fact]
        public void LongNameAndUnknownTypeAreRefusedBeforeTheDatabase()
        {
            string unknown = Guid.NewGuid().ToString();
            // A 261-character name is refused before the id is looked up.
            Assert.Throws<ArgumentOutOfRangeException>(() => Rename(unknown, "", new string('n', 261)));
            // A random type id is not one of the asset types, so the delete fails with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _service.DeleteAsset(Guid.NewGuid(), "", unknown, User, null));
        }

        [Fact]
        public void TargetOfUnknownLinkIsNotFound()
        {
            // An id that names no link is reported as not found.
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetTargetAssetId(Guid.NewGuid().ToString()));
        }
    }
}
