using System;
using System.Security.Cryptography;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.ArchiveService;
using Xunit;

// Every test runs against the one archive database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArchiveService.Tests
{
    // Shared steps of the tests: what a host does through ArchService to add and read assets.
    internal static class TestArchive
    {
        public static readonly string Root = AssetConstants.ASSETTYPE_ROOTASSET.ToString();
        public const string User = "tester";

        public static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A message of the service's DatabaseResources, as its exceptions carry it.
        public static string Resource(string name)
        {
            return new System.Resources.ResourceManager("TorvaZa.FTAssetCentre.ArchiveService.DatabaseResources",
                typeof(ArchService).Assembly).GetString(name);
        }

        public static byte[] Content(string text)
        {
            return System.Text.Encoding.UTF8.GetBytes(text);
        }

        public static byte[] Sha1(byte[] data)
        {
            return SHA1.HashData(data);
        }

        // Adds a folder under the parent; returns its id.
        public static string AddFolder(ArchService service, string parentId, string name)
        {
            string folderId = Guid.NewGuid().ToString();
            bool exists;
            service.AddFolder("", folderId, parentId, name, "folder", User, "new folder", out exists);
            Assert.False(exists);
            return folderId;
        }

        // Uploads data in chunks of chunkSize under (fileId, versionId) after a Start.
        public static void Upload(ArchService service, Guid fileId, Guid versionId, byte[] data, int chunkSize)
        {
            for (int offset = 0; offset < data.Length; offset += chunkSize)
            {
                byte[] chunk = new byte[Math.Min(chunkSize, data.Length - offset)];
                Array.Copy(data, offset, chunk, 0, chunk.Length);
                service.WriteFileChunk(fileId, versionId, offset, chunk);
            }
        }

        // Adds a file of the given content under the parent; returns its id and its version's id.
        public static Guid AddFile(ArchService service, string parentId, string name, byte[] data, out Guid versionId,
            string user = User)
        {
            Guid fileId = Guid.NewGuid();
            versionId = Guid.NewGuid();
            bool exists;
            service.WriteFileChunkStart(fileId, versionId, parentId, name, true, out exists);
            Assert.False(exists);
            Upload(service, fileId, versionId, data, 5);
            service.WriteFileChunkCompleteAdd("", fileId.ToString(), versionId.ToString(), parentId, name,
                "a file", data.Length, Sha1(data), user, "added", out exists);
            Assert.False(exists);
            return fileId;
        }

        // Reads a whole file version by chunks (versionId null or empty: by label, else the latest).
        public static byte[] ReadFile(ArchService service, string fileId, string label, ref string versionId)
        {
            int versionNumber;
            uint crc;
            byte[] sha1;
            long length;
            bool noData, inUse;
            string uncPath;
            service.ReadFileChunkStart(fileId, label, ref versionId, out versionNumber, out crc, out sha1, out length,
                out noData, out inUse, out uncPath);
            Assert.False(noData);
            byte[] data = new byte[length];
            for (int offset = 0; offset < length; offset += 4)
            {
                byte[] buffer;
                service.ReadFileChunk(fileId, versionId, offset, (int)Math.Min(4, length - offset), out buffer);
                Array.Copy(buffer, 0, data, offset, buffer.Length);
            }
            Assert.Equal(sha1, Sha1(data));
            return data;
        }
    }
}
