namespace Bravolia.Audit
{
	/// <summary>
	/// DB登録の遅延モード
	/// </summary>
	public enum PerformanceDelayMode
	{
		None,
		Low,
		High
	}

	/// <summary>
	/// アーカイブの自動削除条件
	/// </summary>
	public enum ArchiveDeleteCondition
	{
		Month,
		Capacity
	}

	/// <summary>
	/// event_log_table.data_statusの状態
	/// </summary>
	public enum EventLogStatus
	{
		OK = 1,
		Delete = 400
	}

	/// <summary>
	/// event_log_table.monitoring_data_statusの状態
	/// </summary>
	public enum MonitoringDetectionStatus
	{
		OK = 1,
		Delete = 400
	}

	/// <summary>
	/// event_log_table.data_statusの出力・取込の状態（1はEventLogStatus.OK）
	/// </summary>
	public enum EventLogTableDataStatus
	{
		DATA_STATUS_EXPORTED = 2,
		DATA_STATUS_IMPORTED = 3,
		DATA_STATUS_FULL_EXPORTED_WORKING = 4,
		DATA_STATUS_FULL_EXPORTED = 5,
		DATA_STATUS_FILE_EXPORTED_WAIT = 6,
		DATA_STATUS_DELETED = 400
	}

	/// <summary>
	/// 復元の状態
	/// </summary>
	public enum RestorationStatus
	{
		Ready,
		Working
	}

	/// <summary>
	/// DB操作の共通定義
	/// </summary>
	public class DBTool
	{
		/// <summary>
		/// event_log_table.arc_flagのアーカイブ結果
		/// </summary>
		public enum ArchCommonResult
		{
			NOARCHIVED = 0
		}
	}
}
