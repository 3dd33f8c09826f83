// Stand-in for a Jotunn AssetUtils.LoadImage(byte[]): a PNG's bytes to a Texture2D of the PNG's size.
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Reads width and height from the IHDR chunk; pixels stay blank, which matches the blank
        /// placeholder art. Returns null when the data is not a PNG.
        /// </summary>
        public static Texture2D LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return null;
            }

            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (data[i] != PngSignature[i])
                {
                    return null;
                }
            }

            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return null;
            }

            return new Texture2D(ReadBigEndian(data, 16), ReadBigEndian(data, 20), TextureFormat.RGBA32, false);
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
