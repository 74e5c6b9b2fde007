/*
 * Returns the MD5 digest of a string's UTF-8 bytes as 32 lowercase hex characters, two per byte
 * through the "x2" format, so equal strings always give equal output.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public class HashGenerator
    {
        public static string GenerateHash(string sourceString)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(sourceString);
            var md5 = System.Security.Cryptography.MD5.Create();
            byte[] retVal = md5.ComputeHash(bytes);
            md5.Clear();
            StringBuilder strBuilder = new StringBuilder();
            foreach (byte b in retVal)
            {
                strBuilder.Append(b.ToString("x2"));
            }
            return strBuilder.ToString();
        }
    }
}
