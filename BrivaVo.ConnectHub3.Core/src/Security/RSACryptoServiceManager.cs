/*
 * Encrypts and decrypts short texts (the saved sign-in password) with an RSA key that the program
 * keeps in a PEM file under the user's local application data folder ("BrivaVo Connect/keys").
 * The key is made on first use; the file is readable by the user only (on Unix). Cipher texts are
 * base64 (RSA-OAEP with SHA-256). A key file rather than a CSP key container, which works on
 * Windows only.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Security
{
	public class RSACryptoServiceManager
	{
		private static readonly object KeyLock = new object();

		private static readonly string KeyPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrivaVo Connect/keys", "signin_rsa.pem");

		private readonly RSA _rsa = RSA.Create();

		public RSACryptoServiceManager()
		{
			lock (KeyLock)
			{
				if (!File.Exists(KeyPath))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
					using var created = RSA.Create(2048);
					File.WriteAllText(KeyPath, created.ExportRSAPrivateKeyPem());
					if (!OperatingSystem.IsWindows())
					{
						File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
					}
				}
				_rsa.ImportFromPem(File.ReadAllText(KeyPath));
			}
		}

		public string Encrypt(string plain)
		{
			return Convert.ToBase64String(_rsa.Encrypt(Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.OaepSHA256));
		}

		public string Decrypt(string cipher)
		{
			return Encoding.UTF8.GetString(_rsa.Decrypt(Convert.FromBase64String(cipher), RSAEncryptionPadding.OaepSHA256));
		}
	}
}
