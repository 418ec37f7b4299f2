using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Configuration
{
	/// <summary>
	/// 製品のルート証明書
	/// </summary>
	public class RootCertificate
	{
		/// <summary>
		/// ルート証明書のファイル名
		/// </summary>
		public const string ROOT_CERT_FILENAME = "RootCA.cer";

		/// <summary>
		/// ルート証明書ファイルのあるフォルダ
		/// </summary>
		public string RootPath { get; set; }

		/// <summary>
		/// ルート証明書をコンピューターの信頼されたルート証明機関に入れます。
		/// </summary>
		public void Install()
		{
			X509Certificate2 cert = new X509Certificate2(Path.Combine(RootPath, ROOT_CERT_FILENAME));
			CertUtil.addToStore(cert, StoreName.Root);
		}
	}
}
