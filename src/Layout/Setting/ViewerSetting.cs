namespace Layout.Setting
{
	/// <summary>
	/// ビューアの設定（XMLで保存）
	/// </summary>
	public class ViewerSetting
	{
		/// <summary>
		/// 接続先（サーバー:ポート）
		/// </summary>
		public string AccessPoint { get; set; }

		/// <summary>
		/// 接続情報を保存するか
		/// </summary>
		public bool IsSaveConnectionInfo { get; set; }
	}
}
