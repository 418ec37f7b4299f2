namespace Common.crypto
{
	/// <summary>
	/// 証明書のサブジェクト
	/// </summary>
	public class X509Parametor
	{
		public string CommonName { get; set; }
	}
}
