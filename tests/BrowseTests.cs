/*
 * Tests browsing, labels, versions and activity history against a live ArchService. The
 * constructor builds a fresh folder holding two files and a link to the first, so each test starts
 * from three known children. AssetInfo copies chosen Assets rows out of a tree the service
 * returned, in the shape AddLabel and RemoveLabel take. The tests cover lookups of children and
 * single assets, the compressed all-asset download, labels across files, folders and links, and
 * history paged by last id.
 */
using System;
using System.Data;
using System.Linq;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using TorvaZa.FTAssetCentre.Common;
using Xunit;

namespace ArchiveService.Tests
{
    // Labels, versions and history, and browsing the asset tree.
    public class BrowseTests
    {
        private readonly ArchService _service = new ArchService();
        /// <summary>
        /// Only _linkId gets a value here; _folderId is set in the constructor once the folder
        /// exists. The link id is chosen by the test and passed to AddLink.
        /// </summary>
        private readonly string _folderId, _linkId = Guid.NewGuid().ToString();
        private readonly Guid _first, _second;

        // Every test starts with a folder holding two files and a link to the first.
        public BrowseTests()
        {
            _folderId = TestArchive.AddFolder(_service, TestArchive.Root, TestArchive.Unique("browse"));
            Guid versionId;
            bool exists;
            _first = TestArchive.AddFile(_service, _folderId, "one.txt", TestArchive.Content("first file"), out versionId);
            _second = TestArchive.AddFile(_service, _folderId, "two.txt", TestArchive.Content("second file"), out versionId);
            // The link goes in the folder and targets the first file; its exists result is not
            // checked.
            _service.AddLink("/", _linkId, _folderId, "link", null, _first.ToString(), TestArchive.User, null, out exists);
        }

        private DataRowCollection Labels(Guid fileId)
        {
            return _service.GetItemLabels(fileId.ToString()).Tables["ItemLabels"].Rows;
        }

        /// <summary>
        /// Compares each value's ToString form, so Guid columns match their text.
        /// </summary>
        private static DataRow[] Rows(DataTable table, string column, string value)
        {
            return table.Rows.Cast<DataRow>().Where(row => row[column].ToString() == value).ToArray();
        }

        // The rows AddLabel and RemoveLabel take, as a host gets them from the tree.
        private static DataTable AssetInfo(DataSet tree, params string[] assetIds)
        {
            // Clone copies only the schema, and ImportRow brings in each chosen row. Single fails
            // when an id is missing or repeated.
            DataTable info = tree.Tables["Assets"].Clone();
            foreach (string assetId in assetIds)
            {
                info.ImportRow(Rows(tree.Tables["Assets"], "AssetId", assetId).Single());
            }
            DataSetHelper.SetDataTableTimeZoneOffset(info);
            return info;
        }

        [Fact]
        public void BrowsingShowsAssetsWithTheirTypesAndLatestVersions()
        {

            // The children are asked for by the prefixed id, and they are the two files plus the
            // link.
            DataSet children = _service.GetAssetChildren("ASSETCENTRE_ARCHIVE:" + _folderId);
            Assert.Equal(3, children.Tables["Assets"].Rows.Count);
            Assert.Equal(AssetConstants.ASSETTYPE_ARCHIVELINK,
                new Guid(Rows(children.Tables["Assets"], "AssetId", _linkId).Single()["AssetTypeId"].ToString()));
            // Two versioned rows, matching the two files.
            Assert.Equal(2, children.Tables["VersionedAssetProperties"].Rows.Count);
            Assert.Equal(_first.ToString(), Rows(children.Tables["LinkAssetProperties"], "LinkId", _linkId).Single()["TargetAssetId"].ToString());

            // GetAsset takes the bare id.
            DataSet folder = _service.GetAsset(_folderId);
            Assert.Equal(AssetConstants.ASSETTYPE_ARCHIVEFOLDER, new Guid(folder.Tables["Assets"].Rows[0]["AssetTypeId"].ToString()));
            DataSet file = _service.GetAsset(_first.ToString());
            string latest = file.Tables["VersionedAssetProperties"].Rows[0]["LatestVersionId"].ToString();
            Assert.Equal(_service.GetVersions(_first.ToString()).Rows[0]["VersionId"].ToString(), latest);

            // An unknown id gives empty tables here, while GetVersions and the other calls in the
            // last test throw for one.
            Assert.Equal(0, _service.GetAsset(Guid.NewGuid().ToString()).Tables["Assets"].Rows.Count);
        }

        [Fact]
        public void AllAssetDataDecompressesWithRowsOrSchemaOnly()
        {
            // The computer name is unique, so the working-folder rows are this test's own; only
            // the row for this computer should come back.
            string computer = TestArchive.Unique("pc");
            _service.SetWorkingFolder(_folderId, TestArchive.User, computer, "/work/mine");
            _service.SetWorkingFolder(_folderId, TestArchive.User, computer + "-other", "/work/other");

            DataSet all = DataSetCompression.DecompressDataSet(_service.GetAllAssetData(TestArchive.User, computer, false));
            Assert.Single(Rows(all.Tables["Assets"], "AssetId", _folderId));
            Assert.Equal("/work/mine", Assert.Single(Rows(all.Tables["WorkingFolders"], "ContainerAssetId", _folderId))["WorkingFolder"]);

            // Passing true gives six empty tables whose columns and primary key match the full
            // download.
            DataSet schema = DataSetCompression.DecompressDataSet(_service.GetAllAssetData(TestArchive.User, computer, true));
            Assert.Equal(6, schema.Tables.Count);
            foreach (DataTable table in schema.Tables)
            {
                Assert.Empty(table.Rows);
                Assert.Equal(all.Tables[table.TableName].Columns.Count, table.Columns.Count);
            }
            Assert.Equal("LinkId", schema.Tables["LinkAssetProperties"].PrimaryKey[0].ColumnName);

            // Received bytes build only a dataset's own types: a compressed table is refused before it is made.
            System.IO.MemoryStream received = new System.IO.MemoryStream();
            // The DeflateStream must be disposed before ToArray so the compressed bytes reach
            // received.
            using (var deflate = new System.IO.Compression.DeflateStream(received, System.IO.Compression.CompressionMode.Compress))
            {
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(deflate, new DataTable("Assets"));
            }
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => DataSetCompression.DecompressDataSet(received.ToArray()));
        }

        [Fact]
        public void LabelsGoOnTwoFilesAndComeOffThroughTheirFolder()
        {
            string label = TestArchive.Unique("label");
            DataSet assets = _service.GetAssetChildren(_folderId);

            // Labels both files in one call; a false result means no clash was found.
            Assert.False(_service.AddLabel(AssetInfo(assets, _first.ToString(), _second.ToString()), label, TestArchive.User, "labelled", false));
            Assert.Equal(label, Labels(_second)[0]["Label"]);
            Assert.Contains(label, _service.GetDistinctLabels().Rows.Cast<DataRow>().Select(row => row["Label"].ToString()));
            string versionId = null;
            // Reading by label gives back the first file's bytes, with versionId filled in through
            // ref.
            Assert.Equal(TestArchive.Content("first file"), TestArchive.ReadFile(_service, _first.ToString(), label, ref versionId));

            DataSet folder = _service.GetAsset(_folderId);
            // Removing through the folder's row takes the label off both files. A second removal
            // returns false because nothing is left to remove.
            Assert.True(_service.RemoveLabel(AssetInfo(folder, _folderId), label, TestArchive.User, "unlabelled"));
            Assert.Empty(Labels(_first));
            Assert.Empty(Labels(_second));
            Assert.False(_service.RemoveLabel(AssetInfo(folder, _folderId), label, TestArchive.User, null));

            // A folder's row and its file's row in one call: the label the folder's row put on the file is no clash.
            folder.Merge(assets);
            Assert.False(_service.AddLabel(AssetInfo(folder, _folderId, _first.ToString()), label, TestArchive.User, null, false));
            Assert.Single(Labels(_first));
            Assert.Single(Labels(_second));
        }

        [Fact]
        public void LabelAlreadyThereIsKeptOrReplacedAndLinksAreRefused()
        {
            string label = TestArchive.Unique("label");
            DataSet assets = _service.GetAssetChildren(_folderId);
            // The label goes on the second file's first version before the new version is added.
            _service.AddLabel(AssetInfo(assets, _second.ToString()), label, TestArchive.User, null, false);
            // A second version of the second file, so that its label sits on an older version.
            Guid newVersionId = Guid.NewGuid();
            byte[] data = TestArchive.Content("second file, second version");
            bool checkedOut;
            DateTime checkOutDate;
            int versionNumber;
            // These three calls check out the second file, upload its new data and complete it as
            // version 2.
            _service.WriteFileChunkStartAddNewVersion(_second.ToString(), newVersionId.ToString(), TestArchive.User, "/two.txt", out checkedOut, out checkOutDate);
            TestArchive.Upload(_service, _second, newVersionId, data, 5);
            _service.WriteFileChunkCompleteAddNewVersion("/two.txt", _second.ToString(), newVersionId.ToString(), data.Length,
                TestArchive.Sha1(data), TestArchive.User, null, out versionNumber);
            Assert.Equal(2, _service.GetVersions(_second.ToString()).Rows.Count);

            // The whole batch is undone when the label is found on a later row.
            Assert.True(_service.AddLabel(AssetInfo(assets, _first.ToString(), _second.ToString()), label, TestArchive.User, null, false));
            Assert.Empty(Labels(_first));
            Assert.NotEqual(newVersionId.ToString(), Labels(_second)[0]["VersionId"].ToString());
            // With the last argument true, the call succeeds: the first file gets the label and
            // the second file's label moves to the new version.
            Assert.False(_service.AddLabel(AssetInfo(assets, _first.ToString(), _second.ToString()), label, TestArchive.User, null, true));
            Assert.Single(Labels(_first));
            Assert.Equal(newVersionId.ToString(), Labels(_second)[0]["VersionId"].ToString());

            // A link row is refused, and the rows labelled before it are undone.
            DataTable withLink = AssetInfo(assets, _first.ToString(), _linkId);
            // Afterwards the first file still has exactly one label, so the label named other is
            // not left on it.
            Assert.Throws<AosDatabaseProblemException>(() => _service.AddLabel(withLink, "other", TestArchive.User, null, false));
            Assert.Single(Labels(_first));
        }

        [Fact]
        public void HistoryPagesByLastIdAndFiltersByDate()
        {
            string fileId = _first.ToString();
            string versionId = _service.GetVersions(fileId).Rows[0]["VersionId"].ToString();
            // Four logged reads plus the file's add entry make five history rows.
            for (int i = 0; i < 4; i++)
            {
                _service.ReadChunkCompleteGet("/one.txt", fileId, versionId, "read " + i, TestArchive.User, true);
            }

            long lastId = 0;
            int pages = 0, rows = 0;
            // With a page size of 2, the pages hold 2, 2 and 1 rows, and a lastId of 0 ends the
            // loop after the third page.
            do
            {
                DataTable page = _service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVEFILE, fileId, 2, false, ref lastId);
                Assert.InRange(page.Rows.Count, 1, 2);
                rows += page.Rows.Count;
                pages++;
            } while (lastId != 0);
            Assert.Equal(3, pages);
            Assert.Equal(5, rows);

            // lastId is 0 again here, and with the fifth argument true only one row comes back.
            Assert.Single(_service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVEFILE, fileId, 10, true, ref lastId).Rows);
            DateTime now = DateTime.UtcNow;
            // A window around now holds all five rows, and a window from two days ago holds none.
            Assert.Equal(5, _service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVEFILE, fileId, 10,
                now.AddHours(-1), now.AddHours(1), false, ref lastId).Rows.Count);
            Assert.Empty(_service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVEFILE, fileId, 10,
                now.AddDays(-2), now.AddDays(-1), false, ref lastId).Rows);
            // The folder and the link each have one history row.
            Assert.Single(_service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVEFOLDER, _folderId, 10, false, ref lastId).Rows);
            Assert.Single(_service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVELINK, _linkId, 10, false, ref lastId).Rows);
        }

        [Fact]
        public void UnknownAssetHasNoVersionsLabelsOrHistory()
        {
            // An unknown id makes the versions, labels and history calls throw
            // AssetNotFoundInDatabaseException, for both the link and the file asset types.
            string unknown = Guid.NewGuid().ToString();
            long lastId = 0;
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetVersions(unknown));
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetItemLabels(unknown));
            Assert.Throws<AssetNotFoundInDatabaseException>(() =>
                _service.GetAssetActivityLogHistory(AssetConstants.ASSETTYPE_ARCHIVELINK, unknown, 10, false, ref lastId));
            Assert.Throws<AssetNotFoundInDatabaseException>(() => _service.GetAssetActivityLogHistory(
                AssetConstants.ASSETTYPE_ARCHIVEFILE, unknown, 10, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow, false, ref lastId));
        }
    }
}
