/*
 * Installs a server certificate from a PKCS#12 file into the local machine's personal store,
 * returning its thumbprint, and binds that thumbprint to an HTTPS port with netsh http sslcert.
 * Any binding already on the port is replaced.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using log4net;

namespace Configuration
{
	/// <summary>
	/// サーバー証明書のインストールとポートへのバインド
	/// バインドはnetsh.exe（http sslcert）で行う。
	/// </summary>
	public static class CertUtil
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// バインドするアプリケーションのID
		/// </summary>
		private const string APP_ID = "{5d6b0f4e-3c1a-4f2b-9e7d-2a8c6b1f0e34}";

		/// <summary>
		/// PKCS#12ファイルの証明書をコンピューターの個人ストアに入れ、拇印を返します。
		/// </summary>
		public static string setCert(string pfxPath, string password)
		{
			// MachineKeySet keeps the private key in the machine key store rather than the user's.
			// PersistKeySet keeps the key after this object is gone, so the port binding can still
			// use it.
			X509Certificate2 cert = new X509Certificate2(pfxPath, password,
				X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
			addToStore(cert, StoreName.My);
			return cert.Thumbprint;
		}

		/// <summary>
		/// 証明書をコンピューターのストアに入れます。
		/// </summary>
		internal static void addToStore(X509Certificate2 cert, StoreName storeName)
		{
			// Writing the LocalMachine store needs administrator rights, and Close runs in finally
			// even when Add fails.
			X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			try
			{
				store.Add(cert);
			}
			finally
			{
				store.Close();
			}
			logger.InfoFormat("証明書を{0}にインストールしました：{1} {2}", storeName, cert.Subject, cert.Thumbprint);
		}

		/// <summary>
		/// 証明書をポートにバインドします。既存のバインドは置き換えます。
		/// </summary>
		public static void setPortCert(int port, string thumbprint)
		{
			string ipport = "ipport=0.0.0.0:" + port;
			List<string> output;
			// netsh refuses to add a binding that already exists, so one shown for the port is
			// deleted first. A failed show or output without the port skips the delete.
			if (ConfigurationUtil.runTool("netsh.exe", "http show sslcert " + ipport, out output) == 0 && output.Exists(l => l.Contains(":" + port)))
			{
				logger.Info("既存のバインドを削除します：" + port);
				ConfigurationUtil.execTool("netsh.exe", "http delete sslcert " + ipport);
			}
			// certstorename=MY matches the StoreName.My store that setCert writes to.
			ConfigurationUtil.execTool("netsh.exe", string.Format("http add sslcert {0} certhash={1} appid={2} certstorename=MY", ipport, thumbprint, APP_ID));
		}
	}
}
