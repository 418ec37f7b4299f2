/*
 * Carries the database connection values for XML storage and keeps the password only as
 * machine-scope DPAPI ciphertext in Base64. planePassword converts in both directions, and
 * XmlIgnore keeps the plain text out of the serialized file. Because the scope is LocalMachine, a
 * stored value can only be decrypted on the computer that encrypted it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Bravolia.Audit
{
	/// <summary>
	/// データベースの接続設定
	/// </summary>
	public class DBSetting
	{
		/// <summary>
		/// 保存形式のパスワードを作るときのエントロピー
		/// </summary>
		private static readonly byte[] ENTROPY = Encoding.UTF8.GetBytes("Bravolia.Audit.DBSetting");

		public string DB_Install_Dir { get; set; }

		public string DB_Data_Dir { get; set; }

		public string Server { get; set; }

		public string Port { get; set; }

		public string User_id { get; set; }

		public string Database { get; set; }

		/// <summary>
		/// 保存形式（コンピューター単位で暗号化したBase64）のパスワード
		/// </summary>
		public string password { get; set; }

		/// <summary>
		/// 平文のパスワード。取得時はpasswordを復号し、設定時は保存形式にしてpasswordに入れる。
		/// </summary>
		[XmlIgnore]
		public string planePassword
		{
			get
			{
				// Null and empty pass through unchanged in both directions, so an empty password
				// is never encrypted.
				if (string.IsNullOrEmpty(password))
				{
					return password;
				}
				// Decryption needs the same ENTROPY bytes and the same machine. Otherwise
				// Unprotect throws CryptographicException, and text that is not Base64 throws
				// FormatException.
				byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(password), ENTROPY, DataProtectionScope.LocalMachine);
				return Encoding.UTF8.GetString(plain);
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					password = value;
					return;
				}
				byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), ENTROPY, DataProtectionScope.LocalMachine);
				password = Convert.ToBase64String(cipher);
			}
		}

		/// <summary>
		/// PGroongaのインデックス作成コマンドのタイムアウト（秒）
		/// </summary>
		public int CreatePgrnIndexCommandTimeout { get; set; }
	}
}
