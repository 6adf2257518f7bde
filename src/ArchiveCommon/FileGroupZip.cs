using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // The files of a file group as one zip buffer, one entry per file, named by the file's id.
    public class FileGroupZip : IDisposable
    {
        private MemoryStream _stream = new MemoryStream();
        private ZipArchive _archive;

        public FileGroupZip()
        {
            _archive = new ZipArchive(_stream, ZipArchiveMode.Create, true);
        }

        public void AddFile(string name, byte[] data)
        {
            ZipArchiveEntry entry = _archive.CreateEntry(name);
            using (Stream entryStream = entry.Open())
            {
                entryStream.Write(data, 0, data.Length);
            }
        }

        // Ends the zip and returns it; no file can be added after this.
        public byte[] ToArray()
        {
            if (_archive != null)
            {
                _archive.Dispose();
                _archive = null;
            }
            return _stream.ToArray();
        }

        public void Dispose()
        {
            if (_archive != null)
            {
                _archive.Dispose();
                _archive = null;
            }
            _stream.Dispose();
        }

        // The entries of a zip buffer by name (names compared without regard to case; a repeated
        // name keeps its last entry).
        public static Dictionary<string, byte[]> ExtractFilesFromZip(byte[] zipBuffer)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zipBuffer), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream entryStream = entry.Open())
                    using (MemoryStream data = new MemoryStream())
                    {
                        entryStream.CopyTo(data);
                        files[entry.FullName] = data.ToArray();
                    }
                }
            }
            return files;
        }
    }
}
