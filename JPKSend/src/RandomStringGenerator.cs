/*
 * Builds a 32-character string of lowercase letters and digits, taking each character from four
 * cryptographically random bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JPKSend
{
    public static class RandomStringGenerator
    {
        public static string GenerateRandomString()
        {
            StringBuilder buffer = new StringBuilder();
            using (RandomNumberGenerator randomGen = RandomNumberGenerator.Create())
            {
                byte[] data = new byte[4];
                for (int i = 0; i < 32; i++)
                {
                    randomGen.GetBytes(data);
                    // Reduces the four random bytes to a value from 0 to 35; for example 47 gives
                    // 11, which maps to 'b' below.
                    int ch = (int)(BitConverter.ToUInt32(data, 0) % 36);
                    if (ch < 10)
                    {
                        buffer.Append(((char)(ch + '0')).ToString());
                    }
                    else
                    {
                        // Values 10 to 35 map to 'a' through 'z'.
                        buffer.Append(((char)(ch + 'a' - 10)).ToString());
                    }
                }
            }
            return buffer.ToString();
        }
    }
}
