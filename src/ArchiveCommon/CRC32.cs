/*
 * CRC state is a plain uint that the caller carries from call to call, so data that arrives in
 * pieces gives one checksum from InitializeCRC, then CalculateBufferCRC on each piece in order,
 * then FinializeCRC. The 256-entry table is built once, when the type is initialized.
 */
using System;

namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // The standard CRC-32 (reflected polynomial 0xEDB88320), computed in steps:
    // FinializeCRC(CalculateBufferCRC(buffer, InitializeCRC())); "123456789" gives 0xCBF43926.
    public class CRC32
    {
        private static readonly uint[] _table = CreateTable();

        private CRC32() {}

        public static uint InitializeCRC()
        {
            return 0xFFFFFFFF;
        }

        // Continues crc over every byte of buffer.
        public static uint CalculateBufferCRC(byte[] buffer, uint crc)
        {
            foreach (byte b in buffer)
            {
                // The low byte of crc XOR the input byte selects the table entry, and the rest of
                // crc moves down eight bits.
                crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        public static uint FinializeCRC(uint crc)
        {
            return ~crc;
        }

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
                }
                table[n] = c;
            }
            return table;
        }
    }
}
