/*
 * Drives ArchService through two sequences whose calls must come in order: WriteFileChunkStart,
 * WriteFileChunk for each byte range, then WriteFileChunkCompleteAdd with the total length and
 * SHA1; and ReadFileChunkStart, ReadFileChunk for each range, then ReadChunkCompleteGet. The file
 * and version ids tie the calls of each sequence together, and the folder id places the file in
 * the folder added first.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TorvaZa.FTAssetCentre.Aos;
using TorvaZa.FTAssetCentre.ArchiveService;

// The host's part: add a folder under the root, add a file of a few chunks into it, read it back by
// chunks and print what was read and its checksums.
class Program
{
    static void Main()
    {
        ArchService service = new ArchService();
        // The UTC time, to the second, makes the folder name differ from one run to the next.
        string folderName = "Example " + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string folderId = Guid.NewGuid().ToString();
        bool exists;
        service.AddFolder("", folderId, AssetConstants.ASSETTYPE_ROOTASSET.ToString(), folderName, "example folder",
            "example", "added by the example", out exists);
        Console.WriteLine("Folder " + folderName + (exists ? " already exists" : " added"));

        byte[] data = Encoding.UTF8.GetBytes("Hello from the archive example, sent in chunks of eight bytes.");
        Guid fileId = Guid.NewGuid(), versionId = Guid.NewGuid();
        service.WriteFileChunkStart(fileId, versionId, folderId, "hello.txt", true, out exists);
        for (int offset = 0; offset < data.Length; offset += 8)
        {
            // Offsets step by 8 and the last chunk takes what is left, so the 62-byte text goes as
            // seven chunks of 8 and one of 6 at offset 56.
            byte[] chunk = new byte[Math.Min(8, data.Length - offset)];
            Array.Copy(data, offset, chunk, 0, chunk.Length);
            service.WriteFileChunk(fileId, versionId, offset, chunk);
        }
        service.WriteFileChunkCompleteAdd("/" + folderName, fileId.ToString(), versionId.ToString(), folderId, "hello.txt",
            "example file", data.Length, SHA1.HashData(data), "example", "added by the example", out exists);

        // Passed by ref as null; whatever ReadFileChunkStart leaves in it is the version that the
        // chunk reads and the completion then name.
        string readVersionId = null;
        int versionNumber;
        uint crc;
        byte[] sha1;
        long length;
        bool noData, inUse;
        string uncPath;
        service.ReadFileChunkStart(fileId.ToString(), null, ref readVersionId, out versionNumber, out crc, out sha1,
            out length, out noData, out inUse, out uncPath);
        StringBuilder text = new StringBuilder();
        for (int offset = 0; offset < length; offset += 8)
        {
            byte[] buffer;
            service.ReadFileChunk(fileId.ToString(), readVersionId, offset, (int)Math.Min(8, length - offset), out buffer);
            text.Append(Encoding.UTF8.GetString(buffer));
        }
        service.ReadChunkCompleteGet("/" + folderName + "/hello.txt", fileId.ToString(), readVersionId, "read by the example",
            "example", true);

        Console.WriteLine("Read version " + versionNumber + " (" + length + " bytes): " + text);
        Console.WriteLine("CRC32 " + crc.ToString("x8") + ", SHA1 " + Convert.ToHexString(sha1).ToLowerInvariant());
    }
}
