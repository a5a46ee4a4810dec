using System;
using System.Security.Cryptography;

namespace TALRANIA.SocketScreen
{
    /// <summary>
    /// Derives the 256-byte mask that both peers XOR the IDN challenge and channel data with.
    /// The same input gives the same mask on either side.
    /// </summary>
    public static class SocketScreenBuilder
    {
        public const int MaskLength = 256;

        public static byte[] Build(long connectionId)
        {
            return Build(BitConverter.GetBytes(connectionId));
        }

        public static byte[] Build(byte[] seed)
        {
            byte[] mask = new byte[MaskLength];
            using (SHA256 sha = SHA256.Create())
            {
                byte[] block = new byte[seed.Length + 1];
                Array.Copy(seed, block, seed.Length);
                for (int offset = 0; offset < MaskLength; offset += 32)
                {
                    block[seed.Length] = (byte)(offset / 32);
                    Array.Copy(sha.ComputeHash(block), 0, mask, offset, 32);
                }
            }
            return mask;
        }
    }
}
