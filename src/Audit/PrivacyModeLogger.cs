namespace Bravolia.Audit
{
	/// <summary>
	/// 個人情報をログに出さないモードの設定
	/// </summary>
	public static class PrivacyModeLogger
	{
		/// <summary>
		/// trueなら個人情報をログに出さない
		/// </summary>
		public static bool IS_PRIVACY = true;
	}
}
