using System;

namespace Bravolia.Audit.DB
{
	/// <summary>
	/// テーブルクラスの定義（名前と作成SQL）
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class TableAttribute : Attribute
	{
		/// <summary>
		/// テーブル名。番号付きのテーブルでは番号の前の部分。
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// 作成SQL（{0}はテーブル名）
		/// </summary>
		public string CreateSQL { get; set; }

		/// <summary>
		/// 全文検索インデックスの作成SQL（AgentSetting.Basic.IndexTypeごと、{0}はテーブル名）
		/// </summary>
		public string[] CreateFTSindex { get; set; }
	}

	/// <summary>
	/// テーブルクラスからテーブルの情報を得るユーティリティ
	/// </summary>
	public static class DBQueryUtil
	{
		/// <summary>
		/// テーブルの情報
		/// </summary>
		public class Table
		{
			public TableAttribute tattr { get; set; }
		}

		/// <summary>
		/// テーブルクラスのテーブル情報を返します。
		/// </summary>
		public static Table getTable(Type type)
		{
			TableAttribute attr = (TableAttribute)Attribute.GetCustomAttribute(type, typeof(TableAttribute));
			if (attr == null)
			{
				throw new ArgumentException("テーブルクラスではありません：" + type);
			}
			return new Table { tattr = attr };
		}

		/// <summary>
		/// テーブルクラスのテーブル名を返します。
		/// </summary>
		public static string getTableName(Type type)
		{
			return getTable(type).tattr.Name;
		}

		/// <summary>
		/// 番号付きのテーブル名を返します。
		/// </summary>
		/// <param name="typeFullName">テーブルクラスの完全名</param>
		/// <param name="number">テーブル番号</param>
		public static string getTableName(string typeFullName, string number)
		{
			Type type = typeof(AuditEvent).Assembly.GetType(typeFullName, true);
			return getTableName(type) + number;
		}
	}
}
