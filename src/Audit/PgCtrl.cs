/*
 * Controls a PostgreSQL server through pg_ctl, pg_dump and pg_restore in the bin folder under
 * DB_Install_Dir. status, start and stop act on the data folder DB_Data_Dir. backupTable and
 * restoreTable go through run, which adds host, port, user and database options, passes the
 * decrypted password in PGPASSWORD, and appends the command and every output line to a log file.
 * The dump and restore methods return false on a nonzero exit code instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using Common;
using Configuration;
using log4net;

namespace Bravolia.Audit
{
	/// <summary>
	/// DB_Install_Dirのツール（pg_ctl、pg_dump、pg_restore）でPostgreSQLを操作する
	/// </summary>
	public static class PgCtrl
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static string tool(DBSetting setting, string exe)
		{
			return Path.Combine(setting.DB_Install_Dir, "bin", exe);
		}

		/// <summary>
		/// データフォルダのサーバーが起動しているか返します。
		/// </summary>
		public static bool status(DBSetting setting)
		{
			List<string> output;
			// pg_ctl status exits 0 only while a server runs on that data folder. Its other codes,
			// such as not running or no data folder, all return false here.
			int code = ConfigurationUtil.runTool(tool(setting, "pg_ctl.exe"), "status -D " + ConfigurationUtil.quartStr(setting.DB_Data_Dir), out output);
			logger.DebugFormat("pg_ctl status {0}：{1}", setting.DB_Data_Dir, code);
			return code == 0;
		}

		/// <summary>
		/// サーバーを起動し、接続を受け付けるまで待ちます。
		/// </summary>
		public static void start(DBSetting setting)
		{
			// -w waits until the server accepts connections, and the server's own log goes to
			// dblog.txt inside the data folder.
			string args = string.Format("start -w -D {0} -l {1}", ConfigurationUtil.quartStr(setting.DB_Data_Dir),
				ConfigurationUtil.quartStr(Path.Combine(setting.DB_Data_Dir, "dblog.txt")));
			ConfigurationUtil.execTool(tool(setting, "pg_ctl.exe"), args);
		}

		/// <summary>
		/// サーバーを停止し、停止まで待ちます。
		/// </summary>
		/// <param name="immediate">trueならimmediateモード、falseならfastモード</param>
		public static void stop(DBSetting setting, bool immediate)
		{
			// fast rolls back sessions and shuts down cleanly, while immediate stops at once and
			// leaves crash recovery for the next start.
			string args = string.Format("stop -w -D {0} -m {1}", ConfigurationUtil.quartStr(setting.DB_Data_Dir), immediate ? "immediate" : "fast");
			ConfigurationUtil.execTool(tool(setting, "pg_ctl.exe"), args);
		}

		/// <summary>
		/// テーブルをカスタム形式でダンプします。
		/// </summary>
		/// <returns>成功すればtrue</returns>
		public static bool backupTable(DBSetting setting, string table, string dumpPath, string logPath, int compressLevel)
		{
			// -Fc writes the custom format that restoreTable reads back. -Z sets the compression
			// level, from 0 (none) to 9.
			string args = string.Format("-Fc -Z {0} -t {1} -f {2}", compressLevel, ConfigurationUtil.quartStr(table), ConfigurationUtil.quartStr(dumpPath));
			return run(setting, "pg_dump.exe", args, logPath);
		}

		/// <summary>
		/// カスタム形式のダンプをリストアします。
		/// </summary>
		/// <param name="table">リストアするテーブル（nullならダンプのすべて）</param>
		/// <param name="dataOnly">trueならデータだけ（テーブルは作成済み）</param>
		/// <returns>成功すればtrue</returns>
		public static bool restoreTable(DBSetting setting, string dumpPath, string logPath, string table, bool dataOnly = false)
		{
			StringBuilder args = new StringBuilder("-Fc");
			// A null table restores everything in the dump. dataOnly adds -a, so the target tables
			// must already exist.
			if (table != null)
			{
				args.Append(" -t ").Append(ConfigurationUtil.quartStr(table));
			}
			if (dataOnly)
			{
				args.Append(" -a");
			}
			args.Append(" ").Append(ConfigurationUtil.quartStr(dumpPath));
			return run(setting, "pg_restore.exe", args.ToString(), logPath);
		}

		/// <summary>
		/// 接続オプションを付けてツールを実行し、出力をログファイルに追記します。
		/// </summary>
		private static bool run(DBSetting setting, string exe, string args, string logPath)
		{
			// Connection options come first and the tool's own options follow. Port is inserted
			// without quoting.
			string fullArgs = string.Format("-h {0} -p {1} -U {2} -d {3} {4}", ConfigurationUtil.quartStr(setting.Server), setting.Port,
				ConfigurationUtil.quartStr(setting.User_id), ConfigurationUtil.quartStr(setting.Database), args);
			// The log is opened for append. Output and error lines share it, and
			// ApplicationLauncher's lock keeps the two reader threads from writing at the same
			// time.
			using (StreamWriter log = new StreamWriter(logPath, true))
			using (ApplicationLauncher app = new ApplicationLauncher(tool(setting, exe)))
			{
				// planePassword decrypts here, so this only works on the machine where the
				// password was stored.
				app.setEnvironment("PGPASSWORD", setting.planePassword);
				app.IsConsoleRead = true;
				app.ConsoleMessageReceived += (proc, message, isError) => log.WriteLine(message);
				log.WriteLine(exe + " " + fullArgs);
				app.start(fullArgs);
				// The parameterless WaitForExit also waits for both async output readers to
				// finish, so every line reaches the log before it is closed.
				app.waitForExit();
				int code = app.getExitCode();
				logger.InfoFormat("{0}が{1}で終了しました：{2}", exe, code, args);
				return code == 0;
			}
		}
	}
}
