using System.Collections.Generic;

namespace Bravolia.Audit
{
	/// <summary>
	/// 復元の設定（エージェントがインストールフォルダに保存）
	/// </summary>
	public class RestorationSetting
	{
		/// <summary>
		/// PGroongaのインデックスを削除する予定のテーブル
		/// </summary>
		public List<PgrnDropTable> PgrnDropTables { get; set; } = new List<PgrnDropTable>();

		public RestorationStatus RestorationStatusEnum { get; set; }

		/// <summary>
		/// 削除予定のテーブル
		/// </summary>
		public class PgrnDropTable
		{
			public int TableNumber { get; set; }

			/// <summary>
			/// テーブルクラスの完全名
			/// </summary>
			public string TableType { get; set; }
		}
	}
}
