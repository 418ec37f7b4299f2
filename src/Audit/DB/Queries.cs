/*
 * Keeps SQL text with @-named parameters for event_log_table, the access monitoring rules and the
 * share-table index names, plus the date-to-table-number rule. SelectToUpdate concatenates the int
 * value of DATA_STATUS_DELETED (400) into the text, which is not a constant expression, so it is
 * static readonly rather than const.
 */
using System;

namespace Bravolia.Audit.DB
{
	/// <summary>
	/// event_log_tableのクエリ
	/// </summary>
	public static class QueryEventLogTable
	{
		/// <summary>
		/// 種別ごとの状態とテーブル番号（@table_typeを置き換える）
		/// </summary>
		public const string SelectStatusByTableType =
			"select data_status, table_number from event_log_table where table_type = @table_type order by table_number";

		/// <summary>
		/// 検知ステータスの更新（@monitoring_data_status、@table_type、@table_numberを置き換える）
		/// </summary>
		public const string UpdateMonitorStatusByPrimaryKey =
			"update event_log_table set monitoring_data_status = @monitoring_data_status where table_type = @table_type and table_number = @table_number";

		/// <summary>
		/// 定義を更新するテーブル番号（削除済みでないもの、@table_typeを置き換える）
		/// </summary>
		public static readonly string SelectToUpdate =
			"select table_number from event_log_table where table_type = @table_type and data_status <> "
			+ (int)EventLogTableDataStatus.DATA_STATUS_DELETED + " order by table_number";

		/// <summary>
		/// 日付のテーブル番号（yyyyMMdd）を返します。
		/// </summary>
		public static int createTableNumberCurrent(DateTime day)
		{
			// The invariant culture keeps the digits Gregorian, so year, month and day become one
			// eight-digit number that sorts in date order.
			return int.Parse(day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// アクセス検知ルールのクエリ
	/// </summary>
	public static class QueryAccessMonitoringRule
	{
		/// <summary>
		/// Ordering by rule_id returns the rules in id order.
		/// </summary>
		public const string select = "select rule_id, rule_name from access_monitoring_rule order by rule_id";
	}

	/// <summary>
	/// 共有アクセスのテーブルのクエリ
	/// </summary>
	public static class QueryAuditShare
	{
		/// <summary>
		/// 全文検索インデックスの名前（{0}はテーブル名）
		/// </summary>
		public static readonly string[] FTSIndexName = { "{0}_group_names", "{0}_domain_name" };
	}
}
