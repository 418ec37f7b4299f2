/*
 * Maps the three EnumFeature names to Japanese display labels for logs. Any other string,
 * including one that differs only in case, is returned as is.
 */
namespace Configuration
{
	/// <summary>
	/// 機能種別のユーティリティ
	/// </summary>
	public static class FeatureUtil
	{
		/// <summary>
		/// ログに出す機能の表示名を返します。
		/// </summary>
		/// <param name="featureType">EnumFeatureの名前</param>
		public static string GetName(string featureType)
		{
			switch (featureType)
			{
				case nameof(EnumFeature.VAUDIT):
					return "監査サーバー";
				case nameof(EnumFeature.AGENT):
					return "エージェント";
				case nameof(EnumFeature.VIEWER):
					return "ビューア";
				default:
					return featureType;
			}
		}
	}
}
