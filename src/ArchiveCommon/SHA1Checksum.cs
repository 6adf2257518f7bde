using System;

namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    // A SHA1 checksum travels to and from the database as 40 hex digits.
    public class SHA1Checksum
    {
        private SHA1Checksum() {}

        // Upper-case hex, two digits a byte; null stays null.
        public static string ByteArrayToHexString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            return Convert.ToHexString(bytes);
        }

        // Accepts either case. Throws FormatException for an odd length or a non-hex digit.
        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex.Trim());
        }
    }
}
