/*
 * Runs Windows command-line tools for setup work: sc.exe for services, icacls.exe and cacls.exe
 * for permissions, and regsvr32.exe for DLLs. It also edits postgresql.conf and picks free ports.
 * runTool collects output lines for parsing, and execTool sends them to the log. The service
 * helpers parse sc output down to the state word and poll until the target state is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Common;
using log4net;

namespace Configuration
{
	/// <summary>
	/// コンフィグレーションの共通処理
	/// Windowsの機能はコマンドラインツール（sc.exe、icacls.exe、cacls.exe、regsvr32.exe）で操作する。
	/// </summary>
	public static class ConfigurationUtil
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// サービスの状態変化を待つ時間（秒）
		/// </summary>
		private const int SERVICE_TIMEOUT_SEC = 60;

		/// <summary>
		/// SYSTEMのSID
		/// </summary>
		private const string SID_SYSTEM = "S-1-5-18";

		/// <summary>
		/// AdministratorsのSID
		/// </summary>
		private const string SID_ADMINISTRATORS = "S-1-5-32-544";

		/// <summary>
		/// コマンドライン引数用にダブルクォートで囲みます。
		/// </summary>
		public static string quartStr(string s)
		{
			// Embedded double quotes are backslash-escaped, so a"b becomes "a\"b". Null becomes an
			// empty quoted string.
			return "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// SQLの文字列リテラルとしてシングルクォートで囲みます。
		/// </summary>
		public static string singleQuartStr(string s)
		{
			// Single quotes are doubled as SQL requires, so it's becomes 'it''s'. Null gives ''.
			return "'" + (s ?? "").Replace("'", "''") + "'";
		}

		/// <summary>
		/// 外部プログラムの出力をログに書き込みます。
		/// </summary>
		public static void LogWriteHandler(ApplicationLauncher proc, string message, bool isError)
		{
			if (isError)
			{
				logger.Error(message);
			}
			else
			{
				logger.Info(message);
			}
		}

		/// <summary>
		/// コマンドを実行し、終了コードと出力を返します。
		/// </summary>
		internal static int runTool(string cmd, string args, out List<string> output)
		{
			List<string> lines = new List<string>();
			using (ApplicationLauncher app = new ApplicationLauncher(cmd))
			{
				app.IsConsoleRead = true;
				// Lines from stdout and stderr go into the same list, and the isError flag is
				// dropped.
				app.ConsoleMessageReceived += (proc, message, isError) => lines.Add(message);
				logger.Debug(cmd + " " + args);
				app.start(args);
				app.waitForExit();
				output = lines;
				return app.getExitCode();
			}
		}

		/// <summary>
		/// コマンドを実行し、出力をログに書き込みます。終了コードが0以外ならWin32Exceptionを投げます。
		/// </summary>
		internal static void execTool(string cmd, string args)
		{
			// Output lines reach the log at Info or Error level through LogWriteHandler.
			ApplicationLauncher app = new ApplicationLauncher(cmd, args);
			app.IsConsoleRead = true;
			app.ConsoleMessageReceived += new ConsoleReadEventHandler(LogWriteHandler);
			app.exec();
		}

		/// <summary>
		/// サービスの状態（RUNNING、STOPPEDなど）を返します。存在しなければnull。
		/// </summary>
		private static string getServiceState(string name)
		{
			List<string> output;
			// sc.exe reports error 1060 for an unknown service, and that case maps to null. Any
			// other failure throws with the tool output.
			int code = runTool("sc.exe", "query " + quartStr(name), out output);
			if (code != 0)
			{
				if (output.Any(l => l.Contains("FAILED 1060")))
				{
					return null;
				}
				throw new InvalidOperationException("サービスの状態を取得できません：" + name + " " + string.Join(" ", output));
			}
			// Takes the first line shaped like "STATE : 4 RUNNING", skips the numeric code and
			// returns the word after it.
			Match m = output.Select(l => Regex.Match(l, @"^\s*STATE\s*:\s*\d+\s+(\w+)")).FirstOrDefault(x => x.Success);
			if (m == null)
			{
				throw new InvalidOperationException("サービスの状態を解析できません：" + name);
			}
			return m.Groups[1].Value;
		}

		/// <summary>
		/// サービスが指定の状態になるまで待ちます。
		/// </summary>
		private static void waitForServiceState(string name, string state)
		{
			// A service already in the target state returns at once, and otherwise the state is
			// polled every 500 ms. A missing service yields null, which never matches, so the wait
			// ends in TimeoutException after about 60 seconds.
			DateTime end = DateTime.Now.AddSeconds(SERVICE_TIMEOUT_SEC);
			while (!state.Equals(getServiceState(name)))
			{
				if (DateTime.Now > end)
				{
					throw new System.TimeoutException(string.Format("サービス{0}が{1}になりませんでした", name, state));
				}
				Thread.Sleep(500);
			}
		}

		/// <summary>
		/// サービスが存在するか判定します。
		/// </summary>
		public static bool isServiceExist(string name)
		{
			return getServiceState(name) != null;
		}

		/// <summary>
		/// サービスを起動し、起動完了まで待ちます。起動済みのサービスは何もしません。
		/// </summary>
		public static void startService(string name, string[] args)
		{
			// Any other state, including a pending one or null for a missing service, goes on to
			// sc start.
			if ("RUNNING".Equals(getServiceState(name)))
			{
				logger.InfoFormat("サービス{0}は起動済みです", name);
				return;
			}
			StringBuilder sb = new StringBuilder("start ").Append(quartStr(name));
			// Each service argument is quoted separately after the name, as in start "svc" "-x".
			// Null args means none are added.
			foreach (string arg in args ?? new string[0])
			{
				sb.Append(" ").Append(quartStr(arg));
			}
			logger.Info("サービスを起動します：" + name);
			List<string> output;
			if (runTool("sc.exe", sb.ToString(), out output) != 0)
			{
				throw new InvalidOperationException("サービスを起動できません：" + name + " " + string.Join(" ", output));
			}
			waitForServiceState(name, "RUNNING");
		}

		/// <summary>
		/// サービスを停止し、停止完了まで待ちます。存在しないか停止済みのサービスは何もしません。
		/// </summary>
		public static void stopService(string name)
		{
			string state = getServiceState(name);
			if (state == null || state.Equals("STOPPED"))
			{
				logger.InfoFormat("サービス{0}は{1}のため停止しません", name, state ?? "存在しない");
				return;
			}
			logger.Info("サービスを停止します：" + name);
			List<string> output;
			if (runTool("sc.exe", "stop " + quartStr(name), out output) != 0)
			{
				throw new InvalidOperationException("サービスを停止できません：" + name + " " + string.Join(" ", output));
			}
			// When StopServiceTimeOut is enabled for testing, this throws after the stop request
			// has been sent and before the wait.
			ErrorGenerator.GetInstance().riseError(EnumError.StopServiceTimeOut);
			waitForServiceState(name, "STOPPED");
		}

		/// <summary>
		/// フォルダの継承を切り、SYSTEMとAdministratorsだけにフルアクセスを与えます。
		/// </summary>
		public static void setSecureAccessAuthority(string path)
		{
			// /inheritance:r drops inherited entries. Each /grant:r replaces the SID's explicit
			// rights with full control that subfolders and files inherit. /T recurses, /C
			// continues past errors and /Q hides success messages. The * makes icacls read the
			// name as a SID.
			string args = string.Format("{0} /inheritance:r /grant:r *{1}:(OI)(CI)F /grant:r *{2}:(OI)(CI)F /T /C /Q",
				quartStr(path), SID_SYSTEM, SID_ADMINISTRATORS);
			execTool("icacls.exe", args);
		}

		/// <summary>
		/// caclsの形式でアクセス権を設定します。
		/// </summary>
		/// <param name="path">対象のパス</param>
		/// <param name="options">caclsのオプション（"/E /T /G" など）</param>
		/// <param name="user">ユーザー</param>
		/// <param name="perm">与える権限（R、W、C、F）。/Dや/Rではnull</param>
		public static void setAccessAuthority(string path, string options, string user, string perm)
		{
			// With perm null only the user is passed, for options that take no permission.
			// Otherwise the target is user:perm, for example Users:R.
			string target = perm == null ? user : user + ":" + perm;
			execTool("cacls.exe", quartStr(path) + " " + options + " " + quartStr(target));
		}

		/// <summary>
		/// パス（存在しなければ存在する上位のフォルダ）で、SIDにフルアクセス権があるか判定します。
		/// </summary>
		public static bool checkAccessAuthority(string path, SecurityIdentifier sid)
		{
			DirectoryInfo dir = new DirectoryInfo(path);
			// A missing path is checked on its nearest existing ancestor, so C:\a\b with only C:\a
			// present is checked on C:\a.
			while (!dir.Exists)
			{
				dir = dir.Parent;
			}
			List<string> output;
			if (runTool("icacls.exe", quartStr(dir.FullName), out output) != 0)
			{
				throw new InvalidOperationException("アクセス権を取得できません：" + dir.FullName);
			}
			bool allowed = false;
			foreach (string line in output)
			{
				// icacls prints the path only before the first entry. It is stripped there, and
				// each line is trimmed down to "NAME:(flags)".
				string ace = (line.StartsWith(dir.FullName) ? line.Substring(dir.FullName.Length) : line).Trim();
				int sep = ace.IndexOf(':');
				// The text before the first colon, minus a leading *, must equal the SID string.
				// Entries listed by account name are not matched.
				if (sep < 0 || !ace.Substring(0, sep).TrimStart('*').Equals(sid.Value, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				// A deny entry for the SID returns false at once, even if a full-control allow was
				// seen earlier.
				if (ace.Contains("(DENY)"))
				{
					return false;
				}
				allowed |= ace.Contains("(F)");
			}
			logger.InfoFormat("{0}の{1}へのフルアクセス権：{2}", dir.FullName, sid.Value, allowed);
			return allowed;
		}

		/// <summary>
		/// ファイルがあれば削除します。
		/// </summary>
		public static void deleteFile(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
				logger.Info("ファイルを削除しました：" + path);
			}
			else
			{
				logger.Info("ファイルが見つかりません：" + path);
			}
		}

		/// <summary>
		/// postgresql.confの接続設定（listen_addresses、port、max_connections）を書き換えます。
		/// </summary>
		public static void SaveDBSettingsFile(string postgresqlConfPath, string server, string port, int maxConnections)
		{
			Dictionary<string, string> values = new Dictionary<string, string>
			{
				{ "listen_addresses", singleQuartStr(server) },
				{ "port", port },
				{ "max_connections", maxConnections.ToString() },
			};
			// Each setting replaces the first line that sets it, commented or not, so "#port =
			// 5432" becomes active. Settings that are not found are appended at the end.
			List<string> lines = new List<string>(File.ReadAllLines(postgresqlConfPath));
			foreach (KeyValuePair<string, string> kv in values)
			{
				string line = kv.Key + " = " + kv.Value;
				int i = lines.FindIndex(l => Regex.IsMatch(l, @"^\s*#?\s*" + kv.Key + @"\s*="));
				if (i < 0)
				{
					lines.Add(line);
				}
				else
				{
					lines[i] = line;
				}
			}
			File.WriteAllLines(postgresqlConfPath, lines);
			logger.InfoFormat("DB設定ファイルを保存しました：{0} server={1} port={2} max_connections={3}", postgresqlConfPath, server, port, maxConnections);
		}

		/// <summary>
		/// DLLを登録します。
		/// </summary>
		public static void RegistDll(string path)
		{
			execTool("regsvr32.exe", "/s " + quartStr(path));
			logger.Info("DLLを登録しました：" + path);
		}

		/// <summary>
		/// 範囲内で待ち受けに使われておらず、定義済みでもないポートをn個返します。返したポートは定義済みに加えます。
		/// </summary>
		public static int[] getFreePorts(string server, int from, int to, int n, ref List<int> defined)
		{
			ErrorGenerator.GetInstance().riseError(EnumError.GetFreePorts);
			// Only ports with an active TCP listener on this machine count as used. server appears
			// only in the error message.
			HashSet<int> used = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port));
			List<int> result = new List<int>();
			// Scans upward from from through to and stops once n ports are found. For example,
			// 5000 to 5005 with 5001 listening, 5003 defined and n=2 gives 5000 and 5002.
			for (int port = from; port <= to && result.Count < n; port++)
			{
				if (!used.Contains(port) && !defined.Contains(port))
				{
					result.Add(port);
				}
			}
			if (result.Count < n)
			{
				throw new InvalidOperationException(string.Format("{0}で{1}～{2}の空きポートが{3}個ありません", server, from, to, n));
			}
			// defined grows only on success, so repeated calls with the same list never return a
			// port twice.
			defined.AddRange(result);
			return result.ToArray();
		}
	}
}
