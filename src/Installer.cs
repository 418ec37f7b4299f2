/*
 * Performs the individual setup steps of an audit agent install: reserving ports, preparing
 * folders, creating a PostgreSQL service and schema, registering Windows services, writing agent
 * and viewer setting files, issuing a server certificate, and restoring data from archive dumps
 * with pg_restore. The steps share connection and path fields from AbstConfiguration, plus
 * IsMainDBReuse, the reserved port list and the Arc_* properties. The archive steps depend on call
 * order: SetArcSettings must set Arc_Dir_Path before ArcVersionCheck or ImportTableFromArc look
 * for dumps. ImportTableFromArc restores the setting_files rows that CreateAgentSettings later
 * writes out, and it sets the Arc_Table_Number that ImportMonitoringTableFromArc uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;

using Common;
using Common.crypto;
using Configuration.database;

using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

using Microsoft.Win32;

using Bravolia.Audit;
using Bravolia.Audit.Compression;
using Bravolia.Audit.DB;

namespace Configuration
{
	/// <summary>
	/// Each public step logs, and reports failure by throwing an exception whose message carries a
	/// bracketed code such as [INS0104].
	/// </summary>
	public class Installer : AbstConfiguration
	{
		/// <summary>
		/// Every "I_" in the names is removed before they reach ErrorGenerator, so "I_DbTable" is
		/// passed on as "DbTable".
		/// </summary>
		protected override void setErrorMode(string errNames)
		{
			ErrorGenerator.GetInstance().setErrorMode(errNames.Replace("I_", ""));
		}

		protected override string getConfigName()
		{
			return "インストール";
		}

		/// <summary>
		/// When true, dbCreate passes false as the first argument of InstallDBService, and
		/// CreateAgentSettings loads the agent settings kept in the DB data folder instead of
		/// building new ones.
		/// </summary>
		public bool IsMainDBReuse = false;

		#region 入力値をセットするメソッド
		/// <summary>
		/// The input goes into DBSetting.password and UserPass takes planePassword back, so any
		/// conversion between the two forms is done by DBSetting.
		/// </summary>
		public override void setUserPass(string pass)
		{
			DBSetting setting = new DBSetting();
			setting.password = pass;
			UserPass = setting.planePassword;
		}
		#endregion

		#region 空きポート取得
		/// <summary>
		/// インストール前に予約するポートのリスト
		/// </summary>
		private List<int> definedPortList = new List<int>();

		/// <summary>
		/// 自分自身で決定したポート番号を定義するための、メソッド。
		/// </summary>
		public void setDefinedPortList()
		{
			// Cleared first so that calling this again does not add the same ports a second time.
			definedPortList.Clear();

			// Empty ports are skipped and a non-numeric port throws FormatException; with PortWCF
			// "8443" and an empty PortDatabase, the list becomes [8443].
			if (!string.IsNullOrEmpty(PortWCF))
			{
				definedPortList.Add(int.Parse(PortWCF));
			}
			if (!string.IsNullOrEmpty(PortDatabase))
			{
				definedPortList.Add(int.Parse(PortDatabase));
			}

		}
		#endregion

		/// <summary>
		/// 使用可能な、空きポートを返します。
		/// </summary>
		/// <param name="from">引き継ぐ使用可能なポート番号の下限値</param>
		/// <param name="to">引き継ぐ使用可能なポート番号の上限値</param>
		/// <param name="n">抽出したいポートの数</param>
		/// <returns>抽出したポート番号のリスト</returns>
		public int[] getFreePorts(int from, int to, int n)
		{
			// definedPortList is passed by ref so the utility can leave out ports already chosen.
			// Any failure is logged, and the exception thrown here carries only a fixed message,
			// without the original as inner exception.
			int[] result;

			//サーバの利用可能ポートから、定義済みポートを除外した、
			//新規取得ポート番号のリストを作成する。
			try {
				logger.Info("空きポートを取得します。");
				result = ConfigurationUtil.getFreePorts(ServerName, from, to, n, ref definedPortList);

				logger.Info("取得ポート：");
				foreach (int port in result)
				{
					logger.Info(port);
				}

				return result;
			}
			catch (Exception ex)
			{
				logger.Error(ex.Message, ex);
				throw new Exception("空きポートの取得に失敗しました。");
			}
		}

		/// <summary>
		/// 一時保存フォルダを作成
		/// Sessionファイルを一時保存する
		/// </summary>
		public void CreateTempDirectory()
		{
			// Access rights and folder compression are applied on every call, including when the
			// folder already exists.
			try
			{
				if (!Directory.Exists(TmpPath))
				{
					logger.InfoFormat("一時ファイル出力ディレクトリを新規作成します。パス：{0}",
						TmpPath);
					Directory.CreateDirectory(TmpPath);
				}
				//アクセス権追加
				logger.Info(TmpPath + "にアクセス権を設定");
				ConfigurationUtil.setSecureAccessAuthority(TmpPath);

				//圧縮属性を追加
				logger.Info(TmpPath + "に圧縮属性を設定");
				FileSystemCompression compress = FileSystemCompression.Create(TmpPath);
				compress.Compress(true, CompressOption.CompressFolderTreeOnly);

			}
			catch (Exception e)
			{
				logger.Error("一時ファイル出力ディレクトリにアクセスできません。[INS0104]", e);
				throw new InvalidOperationException("一時ファイル出力ディレクトリにアクセスできません。[INS0104]", e);
			}
		}

		/// <summary>
		/// The inf folder sits directly under installPath. Only the error log records the path, not
		/// the exception message.
		/// </summary>
		public void CreateInfDirectory()
		{
			var dirpath = Path.Combine(installPath, "inf");
			try
			{
				if (!Directory.Exists(dirpath))
				{
					logger.InfoFormat("情報ファイル出力ディレクトリを新規作成します。パス：{0}", dirpath);
					Directory.CreateDirectory(dirpath);
				}
				//アクセス権追加
				logger.Info(dirpath + "にアクセス権を設定");
				ConfigurationUtil.setSecureAccessAuthority(dirpath);
			}
			catch (Exception e)
			{
				logger.Error("情報ファイル保存ディレクトリにアクセスできません。[INS0117]" + "\r\n" + dirpath, e);
				throw new InvalidOperationException("情報ファイル保存ディレクトリにアクセスできません。[INS0117]", e);
			}
		}

		/// <summary>
		/// データベースを作成する
		/// </summary>
		public void dbCreate()
		{
			// First installs the database service with the current connection fields, then
			// registers pgevent.dll from pg_Path's lib folder. A failure in the first phase is
			// logged with its message only and rethrown unchanged.
			logger.Info("データベース作成");
			DBInstaller installer = new DBInstaller();
			try
			{
				installer.InstallPath = installPath;
				installer.DBDataPath = DBDataPath;
				installer.UserName = UserName;
				installer.UserPass = UserPass;
				installer.ServerName = ServerName;
				// The service is installed on the port in PortDatabase, so that port should
				// already be fixed, for example from getFreePorts.
				installer.Port = PortDatabase;
				// 連続インストールの場合は既存のメインDBサービスを削除できないため再利用する
				installer.InstallDBService(!this.IsMainDBReuse, true);
			}
			catch (Exception ex)
			{
				logger.Error(ex.Message);
				throw;
			}

			string path;

			try
			{
				path = Path.Combine(pg_Path, @"lib\pgevent.dll");
				ConfigurationUtil.RegistDll(path);
			}
			catch (Exception e)
			{
				String message = "DLLの登録に失敗しました。[INS0108]";
				logger.Error(message, e);
				throw new Exception(message, e);
			}
		}

		/// <summary>
		/// dataディレクトリがSYSTEMからアクセスできるかをチェック
		/// </summary>
		public void checkDBFolderAuth()
		{
			// Checks DBDataPath against the LocalSystem well-known SID. A missing right stops the
			// install with INS0134 before any data is created.
			SecurityIdentifier sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			if (!ConfigurationUtil.checkAccessAuthority(DBDataPath, sys))
			{
				string message = "DBデータの保存先フォルダまたはその上位フォルダに、SYSTEMに対するフルアクセス権が設定されていません。[INS0134]";
				logger.Error(message);
				throw new Exception(message);
			}
		}

		/// <summary>
		/// DBデータを作成する
		/// </summary>
		public void dbData()
		{
			// Order: create the database cluster data, apply pgroonga settings, run the function
			// DDL, run the schema statements, flush pgroonga, then write the version file. Any
			// error is logged once more in the outer catch and rethrown.
			try
			{
				logger.Info("メインＤＢデータを作成します。");

				AbstDBInstaller dbInst = new DBInstaller();
				dbInst.InstallPath = installPath;
				dbInst.DBDataPath = DBDataPath;
				dbInst.DBName = DBName;
				dbInst.UserName = UserName;
				dbInst.UserPass = UserPass;
				dbInst.ServerName = ServerName;
				dbInst.Port = PortDatabase;
				dbInst.CreateDBData();

				// テーブル作成
				try
				{
					logger.Info("テーブル作成");
					ErrorGenerator.GetInstance().riseError(EnumError.DbTable);

					// pgroonga パラメータの設定
					this.setPGRoongaSetting(dbInst);

					// The DDL file is read from the folder of the running assembly, not from
					// installPath.
					string curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

					FileInfo[] functionFiles = { new FileInfo(Path.Combine(curDir, "VAudit_function.ddl")) };

					dbInst.execSQLWithPassword(functionFiles);

					// Each ';'-separated piece of the schema resource is sent as its own
					// statement, so the resource may use ';' only to end a statement.
					String[] createSql = Configuration.Properties.Resources.VAudit_create.Split(';');

					dbInst.execSQLWithPassword(createSql);

					// Runs after all tables are created, so the flush covers their indexes.
					dbInst.execSQLWithPassword(new[] { "SELECT pgroonga.command('io_flush');" });
				}
				catch (Exception e)
				{
					throw new Exception("テーブルの作成中にエラーがありました。[INS0111]", e);
				}

				//メインＤＢデータ保存フォルダにバージョンファイルを出力
				try
				{
					// The version file goes into DBDataConfPath, the same folder
					// CreateAgentSettings later uses for the agent config copy.
					logger.InfoFormat("メインＤＢに設定ファイル管理ディレクトリを作成：{0}", DBDataConfPath);
					Directory.CreateDirectory(DBDataConfPath);

					logger.InfoFormat("メインＤＢバージョンファイルを出力：{0}", Path.Combine(DBDataConfPath, VERSION_FILE_NAME));
					this.resetDBVersionFile(DBDataConfPath);
				}
				catch (Exception e)
				{
					logger.Error("バックアップディレクトリの作成に失敗しました。[INS0130]", e);
					throw new Exception("バックアップディレクトリの作成に失敗しました。[INS0130]", e);
				}


			}
			catch (Exception e)
			{
				logger.Error(e.Message, e);
				throw;
			}

		}

		/// <summary>
		/// A service already registered under SERVICE_ID_MAIN is stopped and uninstalled first, so
		/// the install below registers it fresh from AgentService_exePath.
		/// </summary>
		public void AgentService()
		{
			logger.Info("アプリケーションサービスをインストールします。");

			// インストール済みの場合は、削除する
			if (ConfigurationUtil.isServiceExist(SERVICE_ID_MAIN))
			{
				try
				{
					logger.Info("サービスがすでに存在するため削除します");
					ConfigurationUtil.stopService(SERVICE_ID_MAIN);
					UninstallService(SERVICE_ID_MAIN);
				}
				catch (Exception e)
				{
					logger.Error("既存サービスの削除中にエラーがありました。[INS0114]", e);
					throw new Exception("既存サービスの削除中にエラーがありました。[INS0114]");
				}
			}

			//アプリケーションサービスを登録
			try {
				ErrorGenerator.GetInstance().riseError(EnumError.AgentService);
				InstallApplication(AgentService_exePath, SERVICE_ID_MAIN, SERVICE_DISPLAY_MAIN);
			}
			catch (Exception e)
			{
				logger.Error("エージェントサービスの登録中にエラーがありました。[INS0115]", e);
				throw new Exception("エージェントサービスの登録中にエラーがありました。[INS0115]", e);
			}
		}

		/// <summary>
		/// Same remove-then-install pattern as AgentService. The maintenance service is set
		/// disabled right after it is created.
		/// </summary>
		public void MaintService()
		{
			logger.Info("メンテナンスサービスをインストールします。");

			// インストール済みの場合は、削除する
			if (ConfigurationUtil.isServiceExist(SERVICE_ID_MAINTENANCE))
			{
				try
				{
					logger.Info("サービスがすでに存在するため削除します");
					ConfigurationUtil.stopService(SERVICE_ID_MAINTENANCE);
					UninstallService(SERVICE_ID_MAINTENANCE);
				}
				catch (Exception e)
				{
					logger.Error("既存のメンテナンスサービスの削除中にエラーがありました。[INS0132]", e);
					throw new Exception("既存のメンテナンスサービスの削除中にエラーがありました。[INS0132]");
				}
			}

			//メンテナンスサービスを登録
			try
			{
				CreateMaintService();
				ChangeServiceDisabled(SERVICE_ID_MAINTENANCE);
			}
			catch (Exception e)
			{
				logger.Error("メンテナンスサービスの登録中にエラーがありました。[INS0133]", e);
				throw new Exception("メンテナンスサービスの登録中にエラーがありました。[INS0133]", e);
			}
		}

		//アプリケーションデータディレクトリの作成
		public void PrepareAppDataDirectory()
		{
			// Only creates the folder. Unlike the temp and inf folders, no access rights or
			// compression are set. CreateViewerSettings calls this first.
			try
			{
				if (!Directory.Exists(CommonAppdataPath))
				{
					logger.InfoFormat("アプリケーションデータディレクトリを新規作成します。パス：{0}",
						CommonAppdataPath);
					Directory.CreateDirectory(CommonAppdataPath);
				}
			}
			catch (Exception e)
			{
				logger.Error("アプリケーションデータディレクトリにアクセスできません。", e);
				throw new InvalidOperationException("アプリケーションデータディレクトリにアクセスできません。");
			}
		}

		/// <summary>
		/// エージェントの設定ファイルを初期化します。
		/// </summary>
		public void CreateAgentSettings()
		{
			// Picks one of three sources: the copy saved in DBDataConfPath when reusing the DB,
			// the archive's settings when an archive path is set, or a new default AgentSetting.
			// The current screen inputs are then applied, and the result is saved both to
			// DBDataConfPath and to the service's config path.
			logger.Info("エージェントの設定ファイルを初期化します。");

			try
			{
				SettingManager manager = SettingManager.getInstance();
				AgentSetting setting = new AgentSetting();

				// 再利用する場合は設定コピー
				var configPath = Path.Combine(DBDataConfPath, AGENTSERVICE_CONFIG_FILENAME);

				// A missing backup file is an error in reuse mode. These three inputs are then
				// blanked before setAgentSettingByCurrent runs below.
				if (this.IsMainDBReuse)
				{
					logger.InfoFormat("再利用DBフォルダから設定ファイルを読み込みます: {0}", configPath);
					if (File.Exists(configPath))
					{
						setting = manager.loadSettingFile<AgentSetting>(configPath);
					}
					else
					{
						throw new Exception("バックアップ設定ファイルが見つかりません");
					}

					TableMaintenance_W = "";
					ArcMaintenance = "";
					Install_DOW = "";
				}
				else if (!string.IsNullOrEmpty(this.Arc_Dir_Path))
				{
					// Reads setting_files, so ImportTableFromArc must already have restored that
					// table.
					logger.InfoFormat("DBテーブルから設定ファイルを書き出します: {0}",
						this.Arc_Dir_Path);
					this.SaveSettingFilesFromArc();
					Install_DOW = "";

					setting = manager.getSetting<AgentSetting>();
					setting.Basic.Arc_Dir = Arc_Dir_Path;
					setting.Basic.Arc_Dir_NasUserName = Arc_User_Name;
					setting.Basic.Arc_Dir_NasPassword = Arc_User_Pass;
					// A UNC path marks network storage: "\\nas\arc" gives Network, while "D:\arc"
					// gives Local.
					setting.Basic.Arc_Dir_StorageType = this.Arc_Dir_Path.StartsWith(@"\\") ? (int)AgentSetting.STORAGE_TYPE.Network : (int)AgentSetting.STORAGE_TYPE.Local;
				}

				// この画面で入力した項目を反映
				this.setAgentSettingByCurrent(setting);

				// Copy kept with the main DB data, and read back by the reuse branch above on a
				// later install.
				manager.saveSettingFile<AgentSetting>(configPath, setting);
				ErrorGenerator.GetInstance().riseError(EnumError.SaveAgentSettings);

				//アプリケーションサービスの設定ファイルは、どの動作モードの場合でも変更できるように、常に更新しておく。
				manager.saveSettingFile<AgentSetting>(AgentService_exeConfigPath, setting);
			}
			catch (Exception e)
			{
				logger.Error("エージェントサービス設定ファイルの初期化に失敗しました。[INS0116]", e);
				throw new Exception("エージェントサービス設定ファイルの初期化に失敗しました。[INS0116]", e);
			}
		}

		/// <summary>
		/// ルート証明書をインストールします
		/// </summary>
		public void rootCertificate()
		{
			// RootPath is set to installPath before Install runs.
			try
			{
				logger.Info("ルート証明書をインストールします。");
				RootCertificate cert = new RootCertificate();
				cert.RootPath = installPath;
				cert.Install();
				logger.Info("ルート証明書のインストールが完了しました。");
			}
			catch (Exception e)
			{
				logger.Error("ルート証明書のインストールに失敗しました。[INS0001]", e);
				throw new Exception("ルート証明書のインストールに失敗しました。[INS0001]", e);
			}
		}

		/// <summary>
		/// Builds a 2048-bit RSA key, an end-entity certificate for ServerName valid for ten years
		/// from today's midnight, and a PKCS#12 file. The steps then install that file and bind its
		/// thumbprint to the WCF port. Each inner failure gets its own code from INS0119 to
		/// INS0121.
		/// </summary>
		public void serverCertificate()
		{
			logger.Info("サーバー証明書を生成します。");
			try
			{
				// 現在の日付時刻をとる
				DateTime today = DateTime.Today;
				logger.Info("today " + today.ToString("o")); // "o" : 往復書式 yyyy-MM-ddTHH:mm:ss.fffffffK

				// Static path, read later in this method by writeTo and setCert.
				CertificateSetting.CertFilePath = Path.Combine(installPath, CertificateSetting.CertFileName);

				// RSAキーペアの生成
				RsaKeyPair subjectKey = RsaKeyPair.createRandomKeyPair(2048);

				X509Parametor param = new X509Parametor();

				param.CommonName = ServerName;

				// ToBinary of a local-time DateTime can be negative, so Math.Abs keeps the serial
				// number non-negative.
				X509Cert cert = X509Cert.GenerateEndEntityCert("SHA256WithRSAEncryption", subjectKey, Math.Abs(today.ToBinary()),
					today, today.AddYears(10), param);

				// 生成したキーペアとルート証明書をまとめて、PKCS#12形式に出力する
				Pkcs12 p = new Pkcs12();
				p.set(subjectKey, "VVAULT AUDIT Agent Certificate", cert);

				try
				{
					p.writeTo(CertificateSetting.CertFilePath, CertificateSetting.CertPassWD.ToCharArray());
				}
				catch (Exception e)
				{
					throw new Exception("サーバー証明書の生成に失敗しました。[INS0119]", e);
				}

				// 証明書のインストール
				string thumbprint = null;
				try
				{
					thumbprint  = CertUtil.setCert(CertificateSetting.CertFilePath, CertificateSetting.CertPassWD);
				}
				catch (Exception e)
				{
					throw new Exception("サーバー証明書をインストールできません。[INS0120]", e);
				}

				// ポートに証明書をバインドする
				int wcfPort = int.Parse(PortWCF);
				try
				{
					CertUtil.setPortCert(wcfPort, thumbprint);
				}
				catch (Exception e)
				{
					throw new Exception(string.Format("サーバー証明書をポート{0}にバインドできません。[INS0121]", wcfPort), e);
				}

			}
			catch (Exception e)
			{
				logger.Error("サーバー証明書エラー", e);
				throw;
			}

		}

		#region ビューアの設定作成

		/// <summary>
		/// ビューアの設定ファイルを初期化します。
		/// </summary>
		public void CreateViewerSettings()
		{
			// setViewerSettingByCurrent runs before the try, so a failure there is not reported as
			// INS0201.
			PrepareAppDataDirectory();

			logger.Info("ビューアの設定ファイルを初期化します。");
			var setting = new Layout.Setting.ViewerSetting();
			this.setViewerSettingByCurrent(setting);
			var manager = SettingManager.getInstance();
			try
			{
				ErrorGenerator.GetInstance().riseError(EnumError.SaveViewerSettings);
				manager.saveSettingFile<Layout.Setting.ViewerSetting>(Viewer_exeConfigPath, setting);
			}
			catch (Exception e)
			{
				logger.Error("VVAULT AUDIT Viewerの設定ファイル初期化に失敗しました。[INS0201]", e);
				throw new Exception("VVAULT AUDIT Viewerの設定ファイル初期化に失敗しました。[INS0201]", e);
			}
		}

		#endregion

		/// <summary>
		/// Name prefixes of the archive dumps: main dumps are prefix + number + ".dmp3", and
		/// monitoring dumps use the second prefix + number + ".dmp".
		/// </summary>
		private const string arcNameHeader = "vvaultaudit_arc_";
		private const string arcNameHeaderAM = "vvaultmonitor_arc_";

		#region アーカイブ復元関連

		/// <summary>
		/// 復元アーカイブディレクトリのパスを取得/設定します。
		/// </summary>
		public string Arc_Dir_Path { get; private set; }

		/// <summary>
		/// 復元アーカイブディレクトリへの接続ユーザー名を取得/設定します。
		/// </summary>
		public string Arc_User_Name { get; private set; }

		/// <summary>
		/// 復元アーカイブディレクトリへの接続するパスワードを取得/設定します。
		/// </summary>
		public string Arc_User_Pass { get; private set; }

		/// <summary>
		/// アーカイブテーブルから読込んだ番号
		/// </summary>
		public string Arc_Table_Number { get; private set; }

		/// <summary>
		/// 復元ディレクトリの設定を行います。
		/// </summary>
		/// <param name="path">復元対象ディレクトリのパス</param>
		/// <param name="user">復元対象ディレクトリ接続ユーザー</param>
		/// <param name="pswd">復元対象ディレクトリパスワード</param>
		public void SetArcSettings(String path, String user, String pswd)
		{
			// Trailing '\0' characters are trimmed, and GetFullPath resolves a relative path
			// against the current directory. With current directory C:\work, "arc\0" becomes
			// "C:\work\arc". An empty user forces an empty password. The properties are stored
			// only after ConnectDir succeeds.
			logger.Debug("アーカイブパス：" + path);
			path = System.IO.Path.GetFullPath(path.TrimEnd('\0')); // 絶対パスに変更

			if (!string.IsNullOrEmpty(user))
			{
				user = user.TrimEnd('\0');
			}

			if (!string.IsNullOrEmpty(pswd))
			{
				pswd = pswd.TrimEnd('\0');
			}

			if (string.IsNullOrEmpty(user))
			{
				pswd = "";
			}
			try
			{
				ConnectDir(path, user, pswd);
			}
			catch (Exception e)
			{
				logger.Error("アーカイブフォルダにアクセスできません。[INS0135]", e);
				throw new Exception("アーカイブフォルダにアクセスできません。[INS0135]", e);
			}

			this.Arc_Dir_Path = path;
			this.Arc_User_Name = user;
			this.Arc_User_Pass = pswd;
		}

		/// <summary>
		/// 復元対象ディレクトリから最新のアーカイブファイルを取得
		/// </summary>
		/// <returns></returns>
		private FileInfo getNewestInArcDir()
		{
			// Picks the newest main dump by the first run of eight digits in its name. From
			// vvaultaudit_arc_00000012.dmp3 and vvaultaudit_arc_00000009.dmp3, the first wins with
			// 12. Eight digits always fit in an int. maxValue starts at -1 so 00000000 can still
			// be chosen, and on a tie the file found first is kept.
			DirectoryInfo dirInfo = new DirectoryInfo(this.Arc_Dir_Path);

			FileInfo[] arcFiles = dirInfo.GetFiles(arcNameHeader + "*.dmp3");

			if (arcFiles.Length == 0)
			{
				logger.ErrorFormat("アーカイブフォルダ({0})内にdmp3ファイルがありません。[INS0136]", Arc_Dir_Path);
				throw new Exception("アーカイブフォルダ内にdmp3ファイルがありません。[INS0136]");
			}

			FileInfo ret = null;
			int maxValue = -1;
			Regex rx = new Regex(@"\d{8}", RegexOptions.IgnoreCase);
			foreach (FileInfo a in arcFiles)
			{
				Match m = rx.Match(a.Name);
				if (m.Success)
				{
					int num = int.Parse(m.Value);
					if (maxValue < num)
					{
						ret = a;
						maxValue = num;
					}
				}
				else
				{
					logger.WarnFormat("ファイル名が不正なため、無視します：{0}", a.Name);
				}
			}

			if (ret == null)
			{
				logger.ErrorFormat("アーカイブフォルダ({0})内のdmp3ファイルが正しくありません。[INS0137]", Arc_Dir_Path);
				throw new Exception("アーカイブフォルダ内のdmp3ファイルが正しくありません。[INS0137]");
			}

			return ret;
		}

		/// <summary>
		/// アーカイブファイルをデータベースにインポートする
		/// </summary>
		public void ImportTableFromArc()
		{
			// Restores the newest dump into the new database. setting_files is restored first
			// because the agent setting in it chooses the text index type. Empty tables are then
			// created, the remaining tables are filled with data only, sequences are moved past
			// the restored ids, and log rows of other archive tables are marked deleted.
			try
			{
				DBInstaller pg = this.getDBInstaller();

				// 最新のアーカイブを選択
				FileInfo newarc = getNewestInArcDir();

				//  インポート前 のテーブルバージョンチェック。
				logger.InfoFormat("復元対象テーブル抽出開始 " + newarc.Name);

				this.restoreTable(newarc.FullName, DBQueryUtil.getTableName(typeof(SettingFiles)));

				EventLogTableBean getdata = new EventLogTableBean();
				getdata.table_type = typeof(ShareContentAccess).FullName;
				// The number is the whole file name minus the prefix, so it must be all digits.
				// "vvaultaudit_arc_00000012" gives 12.
				getdata.table_number = int.Parse(Path.GetFileNameWithoutExtension(newarc.FullName).Replace(arcNameHeader, ""));

				DBQueryUtil.Table aTable = DBQueryUtil.getTable(typeof(ShareContentAccess));
				DBQueryUtil.Table aTableAM = DBQueryUtil.getTable(typeof(MonitoringDetection));
				string restoreTableName = getdata.getTableName();
				string restoreTableAM = getdata.getTableNameAM();

				// Line breaks in setting_txt are replaced with spaces before the text is parsed.
				var settingList = pg.execQueryWithPasswordList("select filename, regexp_replace(setting_txt, '(\\r\\n|\\r|\\n)', ' ', 'g') from setting_files");
				AgentSetting set = null;
				foreach (var val in settingList)
				{
					SettingFiles rec = new SettingFiles();
					rec.filename = Path.GetFileName(val[0]);
					rec.setting_txt = val[1];
					if (rec.filename == AGENTSERVICE_CONFIG_FILENAME)
					{
						set = rec.getSettingObj<AgentSetting>();
					}
				}

				// FTSがオプションされている場合は、テキストインデックスを作る
				string indexCmd = "";
				if (aTable.tattr.CreateFTSindex != null)
				{
					// Needs an agent config row in setting_files whenever an FTS index is defined.
					// Otherwise set stays null here.
					int idxType = set.Basic.IndexType;
					indexCmd = aTable.tattr.CreateFTSindex[idxType];
				}

				pg.execSQLWithPassword(new String[] {
						String.Format(aTable.tattr.CreateSQL + indexCmd, restoreTableName),
						String.Format(aTableAM.tattr.CreateSQL, restoreTableAM)});

				//  別のテーブルのインポート
				List<string> otherimporttableList = new List<string>()
				{
					DBQueryUtil.getTableName(typeof(EventLogTableBean)),
					DBQueryUtil.getTableName(typeof(DataCountLogBean)),
				};
				// This table's history sequence is reset after the restore loop below.
				string tableAMRule = DBQueryUtil.getTableName(typeof(AccessMonitoringRuleEditOnly));
				otherimporttableList.Add(DBQueryUtil.getTableName(typeof(AccessMonitoringRuleLog)));
				otherimporttableList.Add(tableAMRule);

				otherimporttableList.Add(restoreTableName);

				foreach (var aimport in otherimporttableList)
				{
					restoreTable(newarc.FullName, aimport);
				}
				// Sets each sequence to the largest restored id so that new rows continue after
				// the archived ones.
				pg.execSQLWithPassword(new[] { "select setval('" + restoreTableName + "_id_seq', (select max(id) from " + restoreTableName + "))" });
				pg.execSQLWithPassword(new[] { "select setval('" + tableAMRule + "_history_id_seq', (select max(history_id) from " + tableAMRule + "))" });

				logger.InfoFormat("{0}以外の全テーブルのログステータスを削除済みに変更", restoreTableName);

				// In every other table_number, rows whose status is not OK become Delete. Rows of
				// the restored table and rows already OK keep their status.
				pg.execSQLWithPassword(new[] { "UPDATE event_log_table SET data_status = " + (int)EventLogStatus.Delete + " where table_number <> " + getdata.table_number.ToString() + " and data_status <> " + ((int)EventLogStatus.OK).ToString()
				});

				// Kept for ImportMonitoringTableFromArc, which names its dump and filter from it.
				Arc_Table_Number = getdata.table_number.ToString();
			}
			catch (Exception e)
			{
				logger.Error("アーカイブのDBインポート失敗", e);
				throw;
			}
		}

		/// <summary>
		/// アーカイブファイルから検知テーブルを復元
		/// 
		/// ・検知テーブルが作成される前のバージョンからのアップグレードにも対応
		/// 　軸となるテーブル(event_log_#####)の検知ステータスが不正であれば、全ての検知ステータスを削除済みにする
		/// </summary>
		public void ImportMonitoringTableFromArc()
		{
			// The status update in the finally block always runs. If rules exist and the dump was
			// restored, the clause reads " where table_number <> 12 and monitoring_data_status <>
			// OK-value". If there are no rules, or the rule query fails, every non-OK row,
			// including those of the restored table, becomes Delete.
			string wherePhrase = " where ";
			string monitoringFilename = arcNameHeaderAM + Arc_Table_Number + ".dmp";
			DBInstaller pg = this.getDBInstaller();
			try
			{
				try
				{
					var ruleList = pg.execQueryWithPasswordList(QueryAccessMonitoringRule.select);

					if (ruleList.Count > 0)
					{
						logger.DebugFormat("検知ルールが{0}個存在しています。", ruleList.Count);

						//  対象ファイルのフルパスを取得
						FileInfo file = new FileInfo(Path.Combine(this.Arc_Dir_Path, monitoringFilename));

						logger.InfoFormat("検知アーカイブファイル({0})から検知テーブルをインポート", file.FullName);

						// A missing monitoring dump is an error only when rules exist.
						if (file.Exists)
						{
							// The monitoring table name is built from the MonitoringDetection type
							// name and Arc_Table_Number.
							String restoreTableAM = DBQueryUtil.getTableName(typeof(MonitoringDetection).ToString(), Arc_Table_Number);

							restoreTable(file.FullName, restoreTableAM);
						}
						else
						{
							throw new Exception("アーカイブファイルが見つかりませんでした。");
						}

						wherePhrase = wherePhrase + "table_number <> " + Arc_Table_Number + " and ";
					}
				}
				finally
				{
					wherePhrase = wherePhrase + "monitoring_data_status <> " + ((int)MonitoringDetectionStatus.OK).ToString();
					logger.InfoFormat("検知ステータスを削除済みに変更");

					pg.execSQLWithPassword(new[] { "UPDATE event_log_table SET monitoring_data_status = " + (int)MonitoringDetectionStatus.Delete + wherePhrase	});
				}
			}
			catch (Exception e)
			{
				logger.Error("「アクセス検知データ」の復元に失敗しました。", e);
				throw new Exception(string.Format("アクセス検知データ（ファイル名：{0}）の復元に失敗しました。\r\n　{1}", monitoringFilename, e.Message));
			}
		}

		/// <summary>
		/// DBの指定テーブルをインポートする
		/// </summary>
		/// <param name="dfpath"></param>
		/// <param name="table_name"></param>
		private void restoreTable(String dfpath, String table_name)
		{
			// Runs pg_restore in custom format (-Fc) with data only (-a) for one table (-t). It
			// passes the password through PGPASSWORD and uses -w so the tool never waits for a
			// prompt. Output goes to the log, and any exit code other than 0 throws INS0138.
			int exitCode = -1;
			logger.InfoFormat("アーカイブファイル({0})から{1}テーブルをインポート", dfpath, table_name);

			//  pg_restoreの呼出し
			using (ApplicationLauncher pg_restore = new ApplicationLauncher(Path.Combine(installPath, @"pgsql\bin\pg_restore.exe")))
			{
				pg_restore.setEnvironment("PGPASSWORD", UserPass);
				pg_restore.IsConsoleRead = true;
				pg_restore.ConsoleMessageReceived += delegate(ApplicationLauncher proc, string message, bool isError)
				{
					logger.Info(message);
				};

				// For table event_log_table the arguments read " -Fc -d DBName -h ServerName -p
				// PortDatabase -U UserName -t event_log_table -w -a" plus the quoted dump path,
				// with " -v" added when debug logging is on.
				StringBuilder sb = new StringBuilder(" -Fc");

				if (logger.IsDebugEnabled)
				{
					sb.Append(" -v");
				}

				sb.Append(" -d ").Append(DBName);
				sb.Append(" -h ").Append(ServerName);
				sb.Append(" -p ").Append(PortDatabase);
				sb.Append(" -U ").Append(UserName);
				sb.Append(" -t ").Append(table_name);
				sb.Append(" -w -a ");
				sb.Append(" \"").Append(dfpath).Append("\"");

				pg_restore.start(sb.ToString());
				pg_restore.waitForExit();
				exitCode = pg_restore.getExitCode();

				logger.InfoFormat("{1}テーブルのリストアが{0}で終了しました", pg_restore.getExitCode(), table_name);
			}

			if (exitCode != 0)
			{
				logger.ErrorFormat("アーカイブファイルからデータをインポートするのに失敗しました。[INS0138] code:{0}, table:{1}", exitCode, table_name);
				throw new Exception("アーカイブファイルからデータをインポートするのに失敗しました。[INS0138]");
			}
		}

		/// <summary>
		/// アーカイブテーブル(setting_files)から設定ファイルを出力する
		/// </summary>
		private void SaveSettingFilesFromArc()
		{
			// Only two file names are written out: the agent config goes to the service's config
			// path, and the MA servers config goes under installPath. Other rows are logged and
			// skipped. Rows are matched by file name only.
			var ret = this.getDBInstaller().execQueryWithPasswordList("select filename, regexp_replace(setting_txt, '(\\r\\n|\\r|\\n)', ' ', 'g') from setting_files");
			SettingManager smanager = SettingManager.getInstance();

			foreach (String[] val in ret)
			{
				SettingFiles rec = new SettingFiles();
				rec.filename = Path.GetFileName(val[0]);
				rec.setting_txt = val[1];

				logger.InfoFormat("{0}出力開始", rec.filename);
				switch (rec.filename)
				{
					case AGENTSERVICE_CONFIG_FILENAME:
						//アプリケーションサービスの設定ファイルは、どの動作モードの場合でも変更できるように、常に更新しておく。
						logger.InfoFormat("{0}へ出力します", AgentService_exeConfigPath);

						smanager.saveSettingFile(AgentService_exeConfigPath, rec.getSettingObj<AgentSetting>());
						break;
					case "VVAULTAUDITMAServers.config":
						string maaPath = Path.Combine(installPath, rec.filename);

						logger.InfoFormat("{0}へ出力します", maaPath);

						smanager.saveSettingFile(maaPath, rec.getSettingObj<MASetting>());
						break;
					default:
						logger.DebugFormat("出力対象外の設定ファイルです {0}", rec.filename);
						break;
				}
			}

		}

		/// <summary>
		/// アーカイブファイルのバージョンをチェック
		/// </summary>
		public void ArcVersionCheck()
		{
			// Compares the installer's Version string with the version read from the newest dump,
			// for example "2.1.0". They must be exactly equal as strings. When no version table is
			// found, getArcVersion returns null and the check fails with INS0139.
			try
			{
				FileInfo newarc = this.getNewestInArcDir();

				string arcVer = this.getArcVersion(newarc);

				if (Version.Equals(arcVer))
				{
					logger.DebugFormat("アーカイブファイルバージョンが一致しました：{0}", arcVer);
				}
				else
				{
					logger.ErrorFormat("アーカイブファイル({0})のバージョンがインストーラと一致しません。バージョン{1}のインストーラを使用して下さい。[INS0139]", newarc.FullName, arcVer);
					throw new Exception(string.Format("アーカイブファイル({0})のバージョンがインストーラと一致しません。バージョン{1}のインストーラを使用して下さい。[INS0139]", newarc.FullName, arcVer));
				}
			}
			catch (Exception e)
			{
				logger.Error("アーカイブのバージョンチェック失敗", e);
				throw;
			}
		}

		/// <summary>
		/// Lists the dump's table of contents with pg_restore -l and looks for TABLE entries named
		/// version_X_Y_Z, keeping the highest. Returns null if none is found.
		/// </summary>
		private string getArcVersion(FileInfo newarc)
		{
			// バージョン確認結果
			string ret = null;

			using (ApplicationLauncher pg_restore = new ApplicationLauncher(Path.Combine(this.installPath, @"pgsql\bin\pg_restore.exe")))
			{
				pg_restore.IsConsoleRead = true;
				pg_restore.ConsoleMessageReceived += delegate(ApplicationLauncher proc, string message, bool isError)
				{
					// コメント行
					if (message.StartsWith(";"))
					{
						// Lines starting with ';' are comments in the listing.
						return;
					}

					// 先頭が「;」でなくて、スペースで分ける
					String[] key = message.Split(' ');
					// A line such as "215; 1259 16386 TABLE public version_2_1_0 postgres" splits
					// into tokens where index 3 is "TABLE" and index 5 is the table name.
					if (key.Length < 4 || !key[3].Equals("TABLE"))
					{
						return;
					}

					// バージョン用のテーブル名ではないな
					if (!key[5].StartsWith("version_"))
					{
						return;
					}

					// 確認する
					String[] verParts = key[5].Split('_');
					// A later entry replaces the stored version unless the stored one is higher.
					// Version 2.1.0 followed by 2.0.5 keeps "2.1.0".
					if (ret != null)
					{
						int[] numRet = convStrToVer(ret);
						int[] tableVer = { int.Parse(verParts[1]), int.Parse(verParts[2]), int.Parse(verParts[3]) };

						// 確認済みバージョンより小さければスルー
						if (Common.Utility.Compare(numRet, tableVer) > 0)
						{
							return;
						}
					}

					//登録
					ret = string.Format("{0}.{1}.{2}", verParts[1], verParts[2], verParts[3]);
				};

				// -l only lists the archive contents and restores nothing, so no connection
				// options are needed.
				StringBuilder sb = new StringBuilder(" -l ");
				sb.AppendFormat(@"""{0}""", newarc.FullName);
				pg_restore.start(sb.ToString());
				pg_restore.waitForExit();
			}

			return ret;
		}


		#endregion
	}

}
