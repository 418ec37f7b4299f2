using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using log4net;

namespace Configuration
{
	/// <summary>
	/// 製品のルート証明書
	/// </summary>
	public class RootCertificate
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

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
			X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			try
			{
				store.Add(cert);
			}
			finally
			{
				store.Close();
			}
			logger.InfoFormat("ルート証明書をインストールしました：{0} {1}", cert.Subject, cert.Thumbprint);
		}
	}
}
