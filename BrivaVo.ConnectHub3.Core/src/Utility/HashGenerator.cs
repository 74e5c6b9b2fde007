/*
 * MD5 digest of a string's UTF-8 bytes as 32 lowercase hex characters (same output as the app's
 * HashGenerator); used to notice when a downloaded text has changed.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    public static class HashGenerator
    {
        public static string GenerateHash(string sourceString)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(sourceString)));
        }
    }
}
