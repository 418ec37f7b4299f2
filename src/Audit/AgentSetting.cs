/*
 * Holds the agent's settings as plain properties that XmlSerializer reads and writes: numeric
 * limits plus nested groups for basic, web, database, mail and report mail. Each nested group is
 * created with the object, so a new setting, or one read from XML that lacks a group's element,
 * still has a non-null Basic, Web, DB, Mail and ReportMail. Values missing from the XML keep their
 * defaults (0, false, null, the first enum member), except IndexType, which starts at 1.
 */
namespace Bravolia.Audit
{
	/// <summary>
	/// エージェントの設定（XMLで保存）
	/// </summary>
	public class AgentSetting
	{
		/// <summary>
		/// アーカイブ保存先の種別
		/// </summary>
		public enum STORAGE_TYPE
		{
			/// <summary>
			/// Local is 0 and Network is 1, and these are the values compared against the int
			/// Arc_Dir_StorageType.
			/// </summary>
			Local,
			Network
		}

		public BasicSetting Basic { get; set; } = new BasicSetting();

		/// <summary>
		/// イベント監視の実行間隔（分）
		/// </summary>
		public ushort ESV_Exec_Interval_M { get; set; }

		/// <summary>
		/// イベント監視の1回の件数
		/// </summary>
		public uint ESV_Exec_Limit { get; set; }

		/// <summary>
		/// メンテナンスの曜日（DayOfWeekの値）
		/// </summary>
		public int Install_DOW { get; set; }

		public WebSetting Web { get; set; } = new WebSetting();

		public DBSetting DB { get; set; } = new DBSetting();

		public MailSetting Mail { get; set; } = new MailSetting();

		public ReportMailSetting ReportMail { get; set; } = new ReportMailSetting();

		/// <summary>
		/// データ保存先の空き容量の警告閾値（GB）
		/// </summary>
		public int Warn_Data_Free_GB { get; set; }

		/// <summary>
		/// アーカイブ保存先の空き容量の警告閾値（GB）
		/// </summary>
		public int Warn_Arc_Free_GB { get; set; }

		/// <summary>
		/// 基本設定
		/// </summary>
		public class BasicSetting
		{
			public int Table_Maintenance_W { get; set; }

			public bool Arc_Maintenance_Exec { get; set; }

			public string Tmp_Dir { get; set; }

			/// <summary>
			/// Defaults to None, the enum's first member, when the XML leaves it out.
			/// </summary>
			public PerformanceDelayMode DBRegDelayMode { get; set; }

			public string Arc_Dir { get; set; }

			public string Arc_Dir_NasUserName { get; set; }

			public string Arc_Dir_NasPassword { get; set; }

			/// <summary>
			/// Kept as an int rather than STORAGE_TYPE, so compare it with (int)STORAGE_TYPE.Local
			/// or (int)STORAGE_TYPE.Network.
			/// </summary>
			public int Arc_Dir_StorageType { get; set; }

			/// <summary>
			/// 全文検索インデックスの種別（Table.tattr.CreateFTSindexの添字）
			/// </summary>
			public int IndexType { get; set; } = 1;

			/// <summary>
			/// Defaults to Month, the enum's first member, when not set.
			/// </summary>
			public ArchiveDeleteCondition ArchiveDeleteCondition { get; set; }

			public string CSVFilePrefix { get; set; }

			public bool EnableAutoArchive { get; set; }

			public bool IsAutoCSVOutput { get; set; }

			public string CSVOutputPath { get; set; }

			public bool EnableAutoCSVOut { get; set; }
		}

		/// <summary>
		/// Webサービスの設定
		/// </summary>
		public class WebSetting
		{
			public string URI { get; set; }
		}

		/// <summary>
		/// 通知メールの設定
		/// </summary>
		public class MailSetting
		{
			public bool sendMail { get; set; }

			public string to { get; set; }
		}

		/// <summary>
		/// レポートメールの設定
		/// </summary>
		public class ReportMailSetting
		{
			public bool sendMail { get; set; }

			public bool isSendNotifingMail { get; set; }

			public string to { get; set; }
		}
	}
}
