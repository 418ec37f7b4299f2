/*
 * Computes reference days anchored to a weekday and sets event log retention and size by running
 * wevtutil.exe through ConfigurationUtil.
 */
using System;
using System.Diagnostics.Eventing.Reader;

using Configuration;

namespace Bravolia.Audit
{
	/// <summary>
	/// イベントログのユーティリティ（設定はwevtutil.exeで行う）
	/// </summary>
	public static class EventLogUtil
	{
		/// <summary>
		/// 日付以前で直近の指定曜日から、指定の週数をずらした日を返します。
		/// </summary>
		public static DateTime getReferenceDay(DateTime day, DayOfWeek dow, int weeks)
		{
			// Counts the days back to the latest dow on or before day, and the +7 keeps the value
			// non-negative before %. Example: day Monday (1), dow Wednesday (3) gives (1-3+7)%7 =
			// 5, and the same weekday gives 0.
			int back = ((int)day.DayOfWeek - (int)dow + 7) % 7;
			// Date drops the time of day, and then weeks moves the result in whole weeks, forward
			// when positive.
			return day.Date.AddDays(-back + weeks * 7);
		}

		/// <summary>
		/// イベントログの保存モードと最大サイズを設定します。
		/// </summary>
		public static void setConfig(string logName, EventLogMode mode, long size)
		{
			// /rt:true turns off overwriting, so only Circular overwrites old events, and
			// AutoBackup also sets /ab.
			string args = string.Format("sl {0} /ms:{1} /rt:{2} /ab:{3}", ConfigurationUtil.quartStr(logName), size,
				mode == EventLogMode.Circular ? "false" : "true", mode == EventLogMode.AutoBackup ? "true" : "false");
			ConfigurationUtil.execTool("wevtutil.exe", args);
		}
	}
}
