/*
 * Declares the table classes, each with a TableAttribute naming its table. The per-period log
 * tables also carry their CREATE TABLE text and full-text index SQL. CreateFTSindex has two
 * variants, picked by AgentSetting.Basic.IndexType, that differ only in tokenizer, and each
 * variant holds two CREATE INDEX statements. AuditEvent marks the log tables and anchors name
 * lookup, because DBQueryUtil.getTableName resolves a table_type full name in the assembly that
 * defines AuditEvent.
 */
using Bravolia.Audit.DB;

namespace Bravolia.Audit
{
	/// <summary>
	/// 監査ログのテーブルの基底（table_typeの型名はこのアセンブリで解決する）
	/// </summary>
	public abstract class AuditEvent
	{
	}

	/// <summary>
	/// 共有フォルダのアクセスログ（週ごとのテーブル）
	/// </summary>
	[Table(Name = "audit_share_",
		CreateSQL = "CREATE TABLE {0} (id serial PRIMARY KEY, event_time timestamp NOT NULL, subject_user_name text, subject_domain_name text, subject_group_names text, share_name text, object_name text, access_mask text, ip_address text);",
		CreateFTSindex = new[] {
			"CREATE INDEX {0}_group_names ON {0} USING pgroonga (lower(subject_group_names)) WITH (tokenizer='TokenBigram', normalizer='');" +
			"CREATE INDEX {0}_domain_name ON {0} USING pgroonga (lower(subject_domain_name)) WITH (tokenizer='TokenBigram', normalizer='');",
			"CREATE INDEX {0}_group_names ON {0} USING pgroonga (lower(subject_group_names)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');" +
			"CREATE INDEX {0}_domain_name ON {0} USING pgroonga (lower(subject_domain_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');" })]
	public class ShareContentAccess : AuditEvent
	{
	}

	/// <summary>
	/// アクセス検知の結果（共有アクセスのテーブルごと）
	/// </summary>
	[Table(Name = "audit_monitor_",
		CreateSQL = "CREATE TABLE {0} (id serial PRIMARY KEY, share_id integer NOT NULL, rule_id integer NOT NULL, detected_time timestamp NOT NULL);")]
	public class MonitoringDetection : AuditEvent
	{
	}

	/// <summary>
	/// 件数のログ
	/// </summary>
	[Table(Name = "data_count_log")]
	public class DataCountLogBean
	{
	}

	/// <summary>
	/// アクセス検知ルールの履歴
	/// </summary>
	[Table(Name = "access_monitoring_rule_log")]
	public class AccessMonitoringRuleLog
	{
	}

	/// <summary>
	/// アクセス検知ルール
	/// </summary>
	[Table(Name = "access_monitoring_rule")]
	public class AccessMonitoringRuleEditOnly
	{
	}

	/// <summary>
	/// ログテーブルの管理（event_log_table）
	/// </summary>
	[Table(Name = "event_log_table")]
	public class EventLogTableBean
	{
		/// <summary>
		/// テーブルクラスの完全名
		/// </summary>
		public string table_type { get; set; }

		/// <summary>
		/// Appended to the name prefix to form the real table name.
		/// </summary>
		public int table_number { get; set; }

		/// <summary>
		/// ログテーブルの名前
		/// </summary>
		public string getTableName()
		{
			// For example, the full name of ShareContentAccess with table_number 12 gives
			// audit_share_12. An unknown type name throws from GetType because throwOnError is
			// true.
			return DBQueryUtil.getTableName(table_type, table_number.ToString());
		}

		/// <summary>
		/// ログテーブルに対応する検知テーブルの名前
		/// </summary>
		public string getTableNameAM()
		{
			// Uses the same number with the monitor prefix whatever table_type is, so
			// audit_share_N pairs with audit_monitor_N.
			return DBQueryUtil.getTableName(typeof(MonitoringDetection).FullName, table_number.ToString());
		}
	}
}
