/*
 * Starts an external program and reports its exit code, optionally passing each stdout and stderr
 * line to ConsoleMessageReceived. Environment, encoding and IsConsoleRead must be set before
 * start, and waitForExit and getExitCode need start to have run. exec chains the three and throws
 * ExitCodeException on a nonzero code. On Unix-type platforms the Windows-style argument string is
 * split by CommandLineToArgvW rules and each piece is re-quoted in single quotes, so callers keep
 * writing Windows quoting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

using log4net;

namespace Common
{
	/// <summary>
	/// コンソール出力を1行ずつ受け取るハンドラ
	/// </summary>
	/// <param name="proc">実行中のランチャー</param>
	/// <param name="message">出力された1行</param>
	/// <param name="isError">標準エラー出力の行ならtrue</param>
	public delegate void ConsoleReadEventHandler(ApplicationLauncher proc, string message, bool isError);

	/// <summary>
	/// 外部プログラムを起動するクラス
	/// </summary>
	public class ApplicationLauncher : IDisposable
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private readonly string path;
		private readonly string args;
		/// <summary>
		/// Applied on top of the inherited environment at each start, with later values for the
		/// same name winning.
		/// </summary>
		private readonly Dictionary<string, string> environment = new Dictionary<string, string>();
		private Encoding encoding;
		/// <summary>
		/// Null until start, and set back to null by Dispose.
		/// </summary>
		private Process process;

		/// <summary>
		/// 出力を読み取り、ConsoleMessageReceivedに渡すかどうか
		/// </summary>
		public bool IsConsoleRead { get; set; }

		/// <summary>
		/// 出力1行ごとに発生するイベント
		/// </summary>
		public event ConsoleReadEventHandler ConsoleMessageReceived;

		public ApplicationLauncher(string path) : this(path, "")
		{
		}

		public ApplicationLauncher(string path, string args)
		{
			this.path = path;
			this.args = args;
		}

		/// <summary>
		/// 起動するプロセスの環境変数を設定します。
		/// </summary>
		public void setEnvironment(string name, string value)
		{
			environment[name] = value;
		}

		/// <summary>
		/// 出力を読み取るエンコーディングを設定します。
		/// </summary>
		public void setEncoding(Encoding encoding)
		{
			this.encoding = encoding;
		}

		/// <summary>
		/// コンストラクタの引数で実行し、終了まで待ちます。
		/// </summary>
		public void exec()
		{
			exec(args);
		}

		/// <summary>
		/// 指定の引数で実行し、終了まで待ちます。終了コードが0以外ならWin32Exceptionを投げます。
		/// </summary>
		public void exec(string args)
		{
			start(args);
			waitForExit();
			int code = getExitCode();
			if (code != 0)
			{
				// The code becomes both the NativeErrorCode and the HResult of the exception.
				throw new ExitCodeException(code, string.Format("{0} が終了コード {1} で終了しました", path, code));
			}
		}

		/// <summary>
		/// 指定の引数でプロセスを起動します。
		/// </summary>
		public void start(string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(path, toPlatformArguments(args ?? ""));
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			// Without IsConsoleRead nothing is redirected, and the child writes straight to this
			// process's console.
			psi.RedirectStandardOutput = IsConsoleRead;
			psi.RedirectStandardError = IsConsoleRead;
			// The encoding only matters for redirected streams. Null keeps the default.
			if (IsConsoleRead && encoding != null)
			{
				psi.StandardOutputEncoding = encoding;
				psi.StandardErrorEncoding = encoding;
			}
			foreach (KeyValuePair<string, string> kv in environment)
			{
				// EnvironmentVariables starts as a copy of this process's environment, so these
				// entries add or override variables.
				psi.EnvironmentVariables[kv.Key] = kv.Value;
			}
			logger.DebugFormat("実行：{0} {1}", path, args);

			process = new Process();
			process.StartInfo = psi;
			if (IsConsoleRead)
			{
				// Handlers are attached before Start, and BeginOutputReadLine and
				// BeginErrorReadLine can only be called after it.
				process.OutputDataReceived += (sender, e) => onReceived(e.Data, false);
				process.ErrorDataReceived += (sender, e) => onReceived(e.Data, true);
			}
			process.Start();
			if (IsConsoleRead)
			{
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}
		}

		private void onReceived(string line, bool isError)
		{
			// Null Data marks the end of a stream, so it is dropped and handlers only see real
			// lines.
			if (line == null)
			{
				return;
			}
			// The output and error readers fire on separate threads, and the lock makes handlers
			// run one at a time.
			lock (this)
			{
				ConsoleMessageReceived?.Invoke(this, line, isError);
			}
		}

		/// <summary>
		/// プロセスの終了と出力の読み取りの完了を待ちます。
		/// </summary>
		public void waitForExit()
		{
			// With async reads active, this overload also waits until both streams reach their
			// end.
			process.WaitForExit();
		}

		/// <summary>
		/// 終了コードを返します。
		/// </summary>
		public int getExitCode()
		{
			return process.ExitCode;
		}

		public void Dispose()
		{
			if (process != null)
			{
				process.Dispose();
				process = null;
			}
		}

		/// <summary>
		/// Windowsのコマンドライン規則で区切った引数を、Unixで動く実行環境向けに引用し直します。
		/// </summary>
		private static string toPlatformArguments(string commandLine)
		{
			// Windows receives the command line unchanged.
			if (Environment.OSVersion.Platform != PlatformID.Unix)
			{
				return commandLine;
			}
			StringBuilder sb = new StringBuilder();
			foreach (string arg in splitWindowsArguments(commandLine))
			{
				// '\'' closes the quote, adds an escaped quote and reopens, so it's becomes
				// 'it'\''s'.
				sb.Append(" '").Append(arg.Replace("'", "'\\''")).Append("'");
			}
			return sb.ToString();
		}

		/// <summary>
		/// CommandLineToArgvWと同じ規則で引数を区切ります。
		/// </summary>
		private static List<string> splitWindowsArguments(string commandLine)
		{
			List<string> result = new List<string>();
			StringBuilder current = new StringBuilder();
			bool inQuotes = false;
			bool hasArg = false;
			for (int i = 0; i < commandLine.Length; i++)
			{
				char c = commandLine[i];
				// A run of n backslashes before a quote yields n/2 backslashes. Odd n makes the
				// quote literal and even n lets it toggle quoting: three then a quote gives one
				// backslash and a literal quote, two then a quote gives one backslash and a
				// toggle.
				if (c == '\\')
				{
					int n = 0;
					while (i < commandLine.Length && commandLine[i] == '\\')
					{
						n++;
						i++;
					}
					if (i < commandLine.Length && commandLine[i] == '"')
					{
						current.Append('\\', n / 2);
						if (n % 2 == 1)
						{
							current.Append('"');
						}
						else
						{
							inQuotes = !inQuotes;
						}
					}
					else
					{
						current.Append('\\', n);
						// The while loop leaves i on the first non-backslash character, and
						// stepping back stops the for loop's i++ from skipping it.
						i--;
					}
					hasArg = true;
				}
				else if (c == '"')
				{
					// Setting hasArg lets a pair of quotes produce an empty argument: a "" b gives
					// a, an empty string, then b.
					inQuotes = !inQuotes;
					hasArg = true;
				}
				else if ((c == ' ' || c == '\t') && !inQuotes)
				{
					// Runs of spaces or tabs outside quotes end at most one argument, so extra
					// whitespace is skipped.
					if (hasArg)
					{
						result.Add(current.ToString());
						current.Clear();
						hasArg = false;
					}
				}
				else
				{
					current.Append(c);
					hasArg = true;
				}
			}
			// Adds the last argument, which has no trailing space to end it.
			if (hasArg)
			{
				result.Add(current.ToString());
			}
			return result;
		}

		/// <summary>
		/// ErrorCodeに終了コードを持つWin32Exception
		/// </summary>
		private class ExitCodeException : Win32Exception
		{
			/// <summary>
			/// HResult is set as well, so callers reading either property get the exit code.
			/// </summary>
			public ExitCodeException(int code, string message) : base(code, message)
			{
				HResult = code;
			}
		}
	}
}
