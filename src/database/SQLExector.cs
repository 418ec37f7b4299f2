/*
 * Runs SQL through the psql client as an external process. Callers set the connection properties
 * and either Queries or SqlFiles, then call Execute, ExecuteQuery or ExecuteQueryList. Each of
 * these gets the shared argument string from createCommandBase, which validates the properties
 * first, then adds its own output flags and hands off to exec. exec launches psql once per query
 * and once per file and turns psql's error output into exceptions. When a password is set, exec
 * also writes a pgpass file and removes it again in its finally block.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;

using Common;

namespace Configuration.database
{
	/// <summary>
	/// libpqのpsqlを使って、SQLを実行するクラス
	/// </summary>
	public class SQLExector
	{

		private static readonly ILog logger = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		private static Encoding src = Encoding.GetEncoding("Shift_JIS");

		private static Encoding dest = Encoding.UTF8;

		/// <summary>
		/// psqlプログラムのパス
		/// </summary>
		public string ExecutorPath
		{
			get;set;
		}

		/// <summary>
		/// データベースのユーザ
		/// </summary>
		public string UserName
		{
			get;set;
		}

		/// <summary>
		/// データベースのパスワード
		/// </summary>
		public string Password
		{
			get; set;
		}

		/// <summary>
		/// データベースのホスト
		/// </summary>
		public string Host
		{
			get; set; 
		}

		/// <summary>
		/// ポート番号
		/// </summary>
		public string Port
		{
			get;set;
		}

		/// <summary>
		/// データベース名
		/// </summary>
		public string DatabaseName
		{
			get; set; 
		}

		/// <summary>
		/// HOME_PATH
		/// </summary>
		public string UserHomePath
		{
			get; set;
		}

		/// <summary>
		/// 入力SQL文字列
		/// </summary>
		public string[] Queries
		{
			get; set;
		}

		/// <summary>
		/// 入力SQLファイル
		/// </summary>
		public FileInfo[] SqlFiles
		{
			get; set; 
		}

		//一行出力のカラム区切り文字
		public string[] FieldSeparator =
			new string[] { "\u000B", "\u000B" };

		//複数行出力のレコード区切り文字
		public string[] RecordSeparator =
			new string[] { null, Environment.NewLine };

		/// <summary>
		/// パラメータをチェックする
		/// </summary>
		private void CheckParameter()
		{
			// Collects every missing property so one ArgumentException names them all; Password
			// and UserHomePath are optional, and empty Queries pass as long as SqlFiles has at
			// least one entry.
			List<string> errors = new List<string>();
			if (ExecutorPath == null || ExecutorPath.Equals(""))
			{
				errors.Add("ExecutorPath");
			}
			if (UserName == null || UserName.Equals(""))
			{
				errors.Add("UserName");
			}
			if (Host == null || Host.Equals(""))
			{
				errors.Add("Host");
			}
			if (Port == null || Port.Equals(""))
			{
				errors.Add("Port");
			}
			if (DatabaseName == null || DatabaseName.Equals(""))
			{
				errors.Add("DatabaseName");
			}
			if (Queries == null || Queries.Length == 0)
			{
				if (SqlFiles == null || SqlFiles.Length == 0)
				{
					errors.Add("Queries or SqlFiles");
				}
			}
			if (0 < errors.Count)
			{
				throw new ArgumentException("以下のパラメータが不足しています。\n" + string.Join(", ", errors));
			}
		}

		/// <summary>
		/// psqlコマンドの共通引数を作成する
		/// </summary>
		private StringBuilder createCommandBase()
		{
			// Validation runs here, so each public Execute method throws before any process
			// starts.
			CheckParameter();

			StringBuilder args = new StringBuilder();

			// ユーザー名
			args.Append(" -U ").Append(ConfigurationUtil.quartStr(UserName));

			// DBサーバホスト
			args.Append(" -h ").Append(ConfigurationUtil.quartStr(Host));

			// DBサーバポート
			args.Append(" -p ").Append(ConfigurationUtil.quartStr(Port));

			// 接続先DB名
			args.Append(" -d ").Append(ConfigurationUtil.quartStr(DatabaseName));

			// 出力詳細オプション
			args.Append(" -v VERBOSITY=verbose ");
			// The VERBOSITY=verbose setting makes psql include the SQLSTATE code in error lines,
			// which the ERROR: parsing in exec relies on.
			return args;
		}

		/// <summary>
		/// psqlを実行する
		/// </summary>
		/// <param name="arg"></param>
		/// <param name="creh"></param>
		/// <param name="ignorError"></param>
		private void exec(string arg, ConsoleReadEventHandler creh, bool ignorError)
		{
			// One launcher per call; all queries and files of this call share it, its handlers and
			// the captured error state.
			ApplicationLauncher al = new ApplicationLauncher(ExecutorPath, "");
			//psqlに送る文字列のエンコード設定
			al.setEncoding(Encoding.UTF8);

			// set env PGPASSWORD.
			if (Password != null)
			{
				// The password goes into the PGPASSWORD environment variable and, when
				// UserHomePath is set, also into a pgpass file.
				al.setEnvironment("PGPASSWORD", Password);

				// pgpassファイルを作る
				CreatePasswordFile();
			}

			// エラーメッセージ検知用
			string errmsg = null;
			string errcode = null;

			try
			{
				al.IsConsoleRead = true;
				// errmsg and errcode keep only the last matching stderr line, since each one
				// overwrites them; with ignorError every stderr line is just logged.
				al.ConsoleMessageReceived += (ApplicationLauncher proc, string message, bool isError) =>
				{
					if (isError)
					{
						if (ignorError)
						{
							logger.Error(message);
						}
						else
						{
							if (message.StartsWith("psql:"))
							{
								// psql: FATAL:　パスワードエラーとかで落ちる
								// psql: could not connect to server: No such file or directory のは、ホストIPアドレスまたはホスト名が間違っている
								errmsg = message + " DBへの接続設定などを確認して下さい";
								// Connection-level failures carry no SQLSTATE, so the code is left
								// empty.
								errcode = "";
							}
							else if (message.StartsWith("ERROR:"))
							{
								// With verbose output a line such as ERROR:  42P01: relation "t"
								// does not exist splits into ERROR, 42P01 and the text, giving
								// code 42P01; only the text up to the next colon is kept. Without
								// a code, the text sits at index 1.
								String[] errormsg = message.Split(':');
								if (errormsg.Length > 2)
								{
									errmsg = errormsg[2];
									errcode = errormsg[1];
								}
								else
								{
									errmsg = errormsg[1];
									errcode = "";
								}

							}
							else
							{
								logger.Debug(message);
							}
						}
					}
					else
					{
						logger.Debug(message);
					}
				};

				if (creh != null)
				{
					// The caller's handler is added after the internal one, so both see every
					// line.
					al.ConsoleMessageReceived += creh;
				}

				// queriesの要素単位でクエリの実行を行う
				if (Queries != null)
				{
					// Each non-empty query is a separate psql run with -c, so queries do not share
					// one session or transaction.
					for (int i = 0; i < Queries.Length; i++)
					{
						if (Queries[i] != null && !Queries[i].Equals(""))
						{
							try
							{
								al.exec(arg + " -c " + ConfigurationUtil.quartStr(Queries[i]));
							}
							catch (Win32Exception ex)
							{
								// Captured psql error text takes precedence and becomes a
								// FailDBControleException carrying the SQLSTATE; otherwise the
								// exception's ErrorCode is mapped by convErrCode.
								if (errmsg != null)
								{
									throw new FailDBControleException(errmsg.Trim(), errcode.Trim());
								}
								else
								{
									errmsg = convErrCode(ex.ErrorCode);
									if (ignorError)
									{
										logger.Warn(errmsg, ex);
									}
									else
									{
										throw new InvalidOperationException(errmsg, ex);
									}
								}
							}
						}
					}
				}

				// SQLFilesの要素単位でクエリの実行を行う
				if (SqlFiles != null)
				{
					for (int i = 0; i < SqlFiles.Length; i++)
					{
						if (SqlFiles[i] != null)
						{
							// 実行しようとしているSQLファイルのパスが存在しない場合は例外をスローする
							if (!SqlFiles[i].Exists)
							{
								throw new FileNotFoundException("SQLファイルが存在しません：" + SqlFiles[i].FullName);
							}

							try
							{
								al.exec(arg + " -f " + ConfigurationUtil.quartStr(SqlFiles[i].FullName));
							}
							catch (Win32Exception ex)
							{
								if (errmsg != null)
								{
									throw new FailDBControleException(errmsg.Trim(), errcode.Trim());
								}
								else
								{
									errmsg = convErrCode(ex.ErrorCode);
									if (ignorError)
									{
										logger.Warn(errmsg, ex);
									}
									else
									{
										throw new InvalidOperationException(errmsg, ex);
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				// pgpassファイルを削除する
				if (Password != null)
				{
					// Runs even when a query or file fails, so the password file does not outlive
					// the call.
					DeletePasswordFile();
				}
			}
		}
		/// <summary>
		/// Maps 1, 2 and 3 to their labels and any other value to the unexpected-code label.
		/// </summary>
		private String convErrCode(int ErrorCode)
		{
			String message;
			switch (ErrorCode)
			{
				case 1:
					message = "psqlエラー";
					break;
				case 2:
					message = "DB接続エラー";
					break;
				case 3:
					message = "スクリプトエラー";
					break;
				default:
					message = "psqlエラー(予期しないコード)";
					break;
			}
			return message;
		}


		/// <summary>
		/// SQL実行
		/// </summary>
		public void Execute()
		{
			StringBuilder arg = createCommandBase();

			// クエリー実行のみ
			arg.Append(" -q");

			// With -q and no extra handler, output reaches only the debug log.
			exec(arg.ToString(), null, false);
		}

		/// <summary>
		/// 結果を取得する（カラム数は1のみサポート
		/// </summary>
		public String ExecuteQuery()
		{
			StringBuilder arg = createCommandBase();

			// FieldSeparator[0] is what psql is told to print between columns; by default both
			// indices hold a vertical tab.
			if (FieldSeparator[0] != null)
			{
				arg.Append(" -F ").Append(FieldSeparator[0]);
			}

			// -A フィールドセパレータで区切る。
			// -q psqlのログ出力を抑制する
			// -t ヘッダ、フッタ情報を抑制する事で一行出力可にする
			// 詳しくは　https://www.postgresql.jp/document/9.6/html/app-psql.html
			arg.Append(" -A -q -t");

			// Every stdout line overwrites ret, so with several rows the last wins (rows 1 and 2
			// give "2"). With several columns the whole line, separators included, is returned,
			// and with no output the result is null.
			string ret = null;

			exec(arg.ToString(), delegate (ApplicationLauncher proc, string message, bool isError)
			{
				if (!isError)
				{
					ret = message.Trim();
				}
			}, false);

			return ret;
		}

		/// <summary>
		/// 結果を一覧で取得する
		/// </summary>
		public List<String[]> ExecuteQueryList()
		{
			StringBuilder arg = createCommandBase();

			if (FieldSeparator[0] != null)
			{
				arg.Append(" -F ").Append(FieldSeparator[0]);
			}
			// RecordSeparator[0] is null by default, so -R is omitted and psql ends records with
			// its default newline.
			if (RecordSeparator[0] != null)
			{
				arg.Append(" -R ").Append(RecordSeparator[0]);
			}

			// -A フィールドセパレータで区切る。
			// -q psqlのログ出力を抑制する
			// -t ヘッダ、フッタ情報を抑制する事で一行出力可にする
			// 詳しくは　https://www.postgresql.jp/document/9.6/html/app-psql.html
			arg.Append(" -A -q -t");

			// 検索結果
			List<string[]> strList = new List<string[]>();

			// -1 marks that no row has been seen yet; the first non-empty row fixes the column
			// count.
			int cols = -1;

			exec(arg.ToString(), delegate (ApplicationLauncher proc, string message, bool isError)
			{
				if (!isError)
				{
					// Output is split with FieldSeparator[1], so it must match the [0] value
					// passed to psql; for example a<VT>b gives [a, b].
					string[] reclist = message.Split(new string[] { FieldSeparator[1] }, StringSplitOptions.None);
					if (reclist.Length == 1)
					{
						if (reclist[0] == null || reclist[0].Equals(""))
						{
							// 空行を無視する
							return;
						}
					}
					if (cols > 0 && cols != reclist.Length)
					{
						// A later row of another width, such as c after a<VT>b (1 versus 2
						// columns), throws from inside the output handler.
						throw new InvalidOperationException("カラム数が途中で変化　old=" + cols +	" new=" + reclist.Length);
					}
					cols = reclist.Length;
					strList.Add(reclist);
				}
			}, false);

			return strList;
		}

		/// <summary>
		/// パスワードファイル作成
		/// </summary>
		private void CreatePasswordFile()
		{
			// Without a home path no file is written, which leaves PGPASSWORD as the only
			// credential source.
			if (string.IsNullOrEmpty(UserHomePath))
			{
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(PasswordFilePath));
			// CheckParameter has already rejected empty Host, Port, DatabaseName and UserName, and
			// this runs only when Password is non-null, so no field is null here.
			string[] fields = { Host, Port, DatabaseName, UserName, Password };
			// Writes one host:port:database:user:password line, escaping backslashes before colons
			// so the added escapes are not doubled: a:b becomes a\:b and a\b becomes a\\b.
			// WriteAllText replaces any existing file.
			File.WriteAllText(PasswordFilePath, string.Join(":", Array.ConvertAll(fields, f => f.Replace("\\", "\\\\").Replace(":", "\\:"))) + "\n");
		}

		/// <summary>
		/// パスワードファイル（libpqのpgpass形式）のパス
		/// </summary>
		private string PasswordFilePath => Path.Combine(UserHomePath, "postgresql", "pgpass.conf");

		/// <summary>
		/// パスワードファイル削除
		/// </summary>
		private void DeletePasswordFile()
		{
			// Deletes the file whenever it exists, including one that was present before the run
			// and overwritten by CreatePasswordFile.
			if (!string.IsNullOrEmpty(UserHomePath) && File.Exists(PasswordFilePath))
			{
				File.Delete(PasswordFilePath);
			}
		}
	}
}
