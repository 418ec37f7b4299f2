namespace Configuration
{
	/// <summary>
	/// エージェントのサーバー証明書の設定
	/// </summary>
	public static class CertificateSetting
	{
		/// <summary>
		/// インストールフォルダに出力するPKCS#12ファイルの名前
		/// </summary>
		public static string CertFileName = "AgentCertificate.pfx";

		/// <summary>
		/// PKCS#12ファイルのパス（serverCertificateで設定）
		/// </summary>
		public static string CertFilePath;

		/// <summary>
		/// PKCS#12ファイルのパスワード
		/// </summary>
		public static string CertPassWD = "AgentCertificate";
	}
}
