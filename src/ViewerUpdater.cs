/*
 * Runs versioned viewer update steps by reflection. Each public method of ViewerUpdater tagged
 * with UpdaterInfAttribute is an update step, and update() picks those whose version is newer than
 * the current one. It runs them in ascending version order and reports whether any step asked for
 * a reboot. UpdaterInfAttribute carries the version triple plus reboot, database-server and
 * pgroonga flags, and VersionComp orders the steps. checkSettingFiles separately retries opening
 * the viewer config file until a timeout.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Threading;

namespace Configuration
{
	/// <summary>
	///  更新属性
	///  更新処理に付与する属性
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public class UpdaterInfAttribute : Attribute
	{
		/// <summary>
		/// Holds major, minor and build in that order; getVersion hands out this same array, so
		/// VersionComp and the log lines read indices 0 to 2 directly.
		/// </summary>
		private int[] _ver;

		/// <param name="major">メジャーバージョン</param>
		/// <param name="minor">マイナーバージョン</param>
		/// <param name="build">ビルド番号</param>
		public UpdaterInfAttribute(int major, int minor, int build)
		{
			_ver = new int[3];
			_ver[0] = major;
			_ver[1] = minor;
			_ver[2] = build;

			// These defaults apply unless the attribute usage sets the named property: no reboot,
			// database server required and no pgroonga reinstall; of these, update() reads only
			// IsReboot.
			IsReboot = false;
			IsDBServerWorking = true;
			IsPgrnUpdate = false;
		}

		public int[] getVersion()
		{
			return _ver;
		}

		/// <summary>
		/// 再起動要求
		/// あるバージョン以降はバージョン内のupdaterで再起動不要になる場合はfalseに設定する
		/// </summary>
		public bool IsReboot
		{
			get; set;
		}

		/// <summary>
		/// データベースサーバー稼働フラグ
		/// あるバージョン以降はバージョン内のupdaterでデータベースサーバー稼働が不要になる場合はfalseに設定する
		/// </summary>
		public bool IsDBServerWorking
		{
			get;set;
		}

		/// <summary>
		/// true の場合は、pgroongaの再インストールが実行される
		/// </summary>
		public bool IsPgrnUpdate
		{
			get; set;
		}
	}

	/// <summary>
	/// 更新マネージャ（ビューワ用）
	/// 更新する場合は当クラスに処理を記載し、更新処理にはUpdaterInfAttributeを付与することで、
	/// 更新処理が実行される。バージョン順に処理が実行される。
	/// </summary>
	public class ViewerUpdater : AbstConfiguration
	{

		/// <summary>
		/// Runs only when the current version is below 2.2.0; IsReboot = false means this step
		/// never turns update()'s result to true.
		/// </summary>
		[UpdaterInf(2, 2, 0, IsReboot = false)]
		public void update2_2_0()
		{
			logger.Info("古いOSSライセンス文書を削除します");
			deleteOssDir("postgresql-9.3.8");
			deleteOssDir("pgroonga-0.6.0");
		}

		protected override string getConfigName()
		{
			return "アップデート";
		}


		/// <summary>
		/// Replace removes every U_ occurrence, not just a leading one, so U_DbInit becomes DbInit
		/// before it reaches ErrorGenerator.
		/// </summary>
		protected override void setErrorMode(string errNames)
		{
			ErrorGenerator.GetInstance().setErrorMode(errNames.Replace("U_", ""));
		}

		/// <summary>
		/// 更新を実行する
		/// </summary>
		/// <returns>再起動要求を返す</returns>
		public bool update()
		{
			try
			{
				logger.InfoFormat("アップデート実行::{0}", CurrentVersion.Trim());

				// The debug line and the version filter below read three elements, so the current
				// version must yield at least major, minor and build.
				int[] vernum = getCurrentVersionNum();
				logger.DebugFormat("ver:{0}.{1}.{2}", vernum[0], vernum[1], vernum[2]);

				// バージョン番号順に更新実行メソッドが実行される様に、SortedDictionary使用
				bool result = false;
				// Iteration follows VersionComp, so steps 2.2.0 and 2.3.0 run in that order
				// whatever their declaration order in the class.
				foreach (KeyValuePair<UpdaterInfAttribute, MethodInfo> kv in getUpdateMethods(vernum))
				{
					int[] ver = kv.Key.getVersion();
					string vstr = string.Format("{0}.{1}.{2}", ver[0], ver[1], ver[2]);
					logger.InfoFormat("アップデート処理開始：" + vstr);
					try
					{
						kv.Value.Invoke(this, null);
					}
					catch (TargetInvocationException tie)
					{
						// MethodInfo.Invoke wraps a step's exception in TargetInvocationException;
						// it is unwrapped here and tagged with the failing version, and no later
						// step runs.
						throw new Exception(string.Format("{3} バージョン：{0}.{1}.{2}[VIN****]", ver[0], ver[1], ver[2], tie.InnerException.Message), tie.InnerException);
					}

					// 再起動が必要な場合はresultにtrueを設定する。
					result |= kv.Key.IsReboot;
				}
				// True if at least one step that ran had IsReboot set; with no pending steps the
				// loop body never runs and false is returned.
				return result;
			}
			catch (Exception ex)
			{
				// After logging, throw; rethrows the same exception with its original stack trace.
				logger.Error("アップデートエラー", ex);
				throw;
			}
			finally
			{
				// Runs on success and on failure, after the last step or after the first failing
				// one.
				stopService(SERVICE_ID_MAINTENANCE);
			}
		}

		/// <summary>
		/// 実行するアップデートメソッドを取得する
		/// </summary>
		/// <param name="vernum">バージョン</param>
		/// <returns>アップデートメソッド</returns>
		public SortedDictionary<UpdaterInfAttribute, MethodInfo> getUpdateMethods(int[] vernum)
		{

			// GetMethods without binding flags returns only public methods, so a private or
			// protected method carrying UpdaterInf is never found.
			MethodInfo[] mInfs = this.GetType().GetMethods();

			// バージョン番号順に更新実行メソッドが実行される様に、SortedDictionary使用
			SortedDictionary<UpdaterInfAttribute, MethodInfo> rets = new SortedDictionary<UpdaterInfAttribute, MethodInfo>(new VersionComp());

			foreach (MethodInfo mInf in mInfs)
			{
				// UpdaterInfがついている場合は、対象とする。
				UpdaterInfAttribute atr = mInf.GetCustomAttribute<UpdaterInfAttribute>();
				if (atr != null)
				{
					// Only steps strictly newer than the current version are kept; a step equal to
					// the current version is skipped.
					if (isVerUp(vernum, atr.getVersion()))
					{
						try
						{
							// UpdaterInfAttributeがあるメソッドを追加する
							rets.Add(atr, mInf);
						}
						catch (ArgumentException)
						{
							// SortedDictionary.Add throws ArgumentException when VersionComp
							// returns 0, that is, when two steps declare the same version; the
							// error names the method being added.
							throw new Exception("【プログラムエラー】UpdaterInf属性のバージョン番号が重複しています:" + mInf.Name);
						}
					}
				}
			}

			return rets;
		}

		/// <summary>
		/// i2がi1に対して新しければ、trueを返す。
		/// </summary>
		/// <param name="i1">現在のバージョン</param>
		/// <param name="i2">比較対象のバージョン(現在のバージョン < 比較対象バージョン)の場合はtrueを返す。</param>
		/// <returns>i2がi1に対して新しければ、trueを返す。</returns>
		private static bool isVerUp(int[] i1, params int[] i2)
		{
			// (i1 < i2) == trueなら、更新対象となる
			return Common.Utility.Compare(i1, i2) < 0;
		}
		/// <summary>
		/// 設定ファイルを開けるかどうかチェックする
		/// </summary>
		/// <returns>開ければtrueを返す</returns>
		public bool checkSettingFiles(int timeoutSec)
		{
			logger.InfoFormat("設定ファイルチェック::{0}",timeoutSec);

			List<string> confFileList = new List<string>
			{
				Viewer_exeConfigPath
			};

			DateTime start = DateTime.Now;
			// Retries every 5 seconds until all listed files open or timeoutSec elapses; the time
			// is checked only before each round, so with timeoutSec 12 rounds start near 0, 5 and
			// 10 s and the method returns near 15 s. With timeoutSec 0 or less no round runs and
			// false is returned.
			while ((DateTime.Now - start).TotalSeconds < timeoutSec)
			{
				// Iterates over a copy because files that open are removed from confFileList
				// inside the loop, which would break an enumerator over the list itself.
				foreach (string item in new List<string>(confFileList))
				{
					logger.DebugFormat("ファイルチェック：{0}", item);
					// A missing file stays in the list and is looked for again in the next round.
					if (File.Exists(item))
					{
						try
						{
							// Opening for ReadWrite while sharing only Read fails when another
							// process holds the file with a conflicting access or share mode; the
							// stream is closed at once, since only openability matters.
							new FileStream(item, FileMode.Open, FileAccess.ReadWrite, FileShare.Read).Close();
							//開けたら成功とする
							confFileList.Remove(item);
						}
						catch (Exception ex)
						{
							logger.Debug("Open失敗：" + item, ex);
						}
					}
					else
					{
						logger.InfoFormat("ファイルが見つかりません：{0}", item);
					}
				}

				// Leaving here skips the 5-second sleep once every file has opened.
				if (confFileList.Count == 0)
				{
					break;
				}
				// 処理が終わらなかった場合は数秒待ってから再度実行する
				Thread.Sleep(5000);
			}
			foreach (string item in confFileList)
			{
				logger.WarnFormat("ファイルを開けませんでした：{0}", item);
			}

			// False when any file still failed at timeout; each such file was logged as a warning
			// just above.
			return confFileList.Count == 0;

		}

		/// <summary>
		/// バージョン比較
		/// </summary>
		private class VersionComp : IComparer<UpdaterInfAttribute>
		{
			/// <summary>
			/// Orders keys by Common.Utility.Compare on the version arrays; only the version
			/// decides, so two attributes with equal versions collide even if their flags differ.
			/// </summary>
			public int Compare(UpdaterInfAttribute x, UpdaterInfAttribute y)
			{
				return Common.Utility.Compare(x.getVersion(), y.getVersion());
			}
		}
	}
}
