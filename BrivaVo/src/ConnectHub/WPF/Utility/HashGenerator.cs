/*
 * Turns a string into its MD5 digest written as lowercase hexadecimal.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivaVo.ConnectHub.WPF.Utility
{
    public class HashGenerator
    {
        /// <summary>
        /// Encodes the input as UTF-8 before hashing, so the same text always gives the same
        /// result. The 16-byte digest becomes a 32-character string.
        /// </summary>
        public static string GenerateHash(string sourceString)
        {
            // 文字列をbyte型配列に変換する
            byte[] sourceBytes = Encoding.UTF8.GetBytes(sourceString);

            // MD5CryptoServiceProviderオブジェクトを作成
            MD5CryptoServiceProvider md5 = new();

            // ハッシュ値を求める
            byte[] resultBytes = md5.ComputeHash(sourceBytes);

            // MD5CryptoServiceProviderのリソースを開放する
            md5.Clear();

            // byte型配列を16進数の文字列に変換して結果を表示する
            StringBuilder builder = new();
            foreach (byte resultByte in resultBytes)
            {
                // "x2" pads each byte to two digits; for example, 10 becomes "0a".
                builder.Append(resultByte.ToString("x2"));
            }

            return builder.ToString();
        }

    }
}
