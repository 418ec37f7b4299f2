/*
 * Puts an RSA private key and its certificate under an alias in an in-memory Bouncy Castle PKCS#12
 * store, then writes the store to a password-protected file. set must run before writeTo for the
 * file to hold an entry.
 */
using System.IO;

using Org.BouncyCastle.Pkcs;

namespace Common.crypto
{
	/// <summary>
	/// キーと証明書をまとめたPKCS#12ファイル
	/// </summary>
	public class Pkcs12
	{
		private readonly Pkcs12Store store = new Pkcs12StoreBuilder().Build();

		/// <summary>
		/// キーと証明書を別名で格納します。
		/// </summary>
		public void set(RsaKeyPair key, string friendlyName, X509Cert cert)
		{
			store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(key.KeyPair.Private),
				new[] { new X509CertificateEntry(cert.Certificate) });
		}

		/// <summary>
		/// パスワードで保護してファイルに書き出します。
		/// </summary>
		public void writeTo(string path, char[] password)
		{
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				store.Save(fs, password, new Org.BouncyCastle.Security.SecureRandom());
			}
		}
	}
}
