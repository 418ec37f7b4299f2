/*
 * Serves as the shared base for installer components. It keeps connection, path and version
 * settings as public strings and fills them from the agent and viewer setting files. It writes
 * them back into setting objects and uses them to register Windows services, run the PostgreSQL
 * server and check or enable Windows audit policies. Callers set installPath, FolderPrograms and
 * the 64-bit flag through their setters first, because the path properties derive from them on
 * every read. setCmdLine must run before setLogger, since the log threshold is fixed from
 * Debug_Mode when the appender is built. Subclasses supply setErrorMode, which receives the plain
 * command-line options, and getConfigName, which names the component in the start, complete and
 * failure log lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common;
using Configuration.database;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using log4net;
using System.Diagnostics.Eventing.Reader;

namespace Configuration
{
    /// <summary>
    /// 各種コンポーネントコンフィグレーションクラスの抽象クラスです。
    /// </summary>
    public abstract class AbstConfiguration
    {
        /// <summary>
        /// ロガー
        /// </summary>
        protected static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 現在処理中の機能種別を保持します。
        /// </summary>
        private string currentFeatureType = "";

        /// <summary>
        /// 開始日時を表します。
        /// </summary>
        public DateTime StartDate = DateTime.Now;
 
        /// <summary>
        /// インストール前のバージョンを保持
        /// </summary>
        public String CurrentVersion = "";

        /// <summary>
        /// TMPのルートパスを保持します。
        /// </summary>
        public String TmpRootPath = "";

        /// <summary>
        /// テーブルメンテナンス時間
        /// </summary>
        public String TableMaintenance_W = "";

        /// <summary>
        /// アーカイブメンテナンス実行可否
        /// </summary>
        public String ArcMaintenance = "";

        /// <summary>
        /// メンテナンス日
        /// </summary>
        public String Install_DOW = "";
        
        /// <summary>
        /// イベント監視面
        /// </summary>
        public String ESVExecInterval = "";

        /// <summary>
        /// イベント監視面件数
        /// </summary>
        public String ESVExecLimit = "";

        /// <summary>
        /// サーバー名を保持します。
        /// </summary>
        public String ServerName = "";

        /// <summary>
        /// データベースユーザーを保持します。
        /// </summary>
        public String UserName = "";

        /// <summary>
        /// データベースパスワードを保持します。
        /// </summary>
        internal String UserPass = "";

        /// <summary>
        /// データベースのデータルートパスを保持します。
        /// </summary>
        public String DBDataRootPath = "";

        /// <summary>
        /// データベース名を保持します。
        /// </summary>
        public String DBName = "";

        /// <summary>
        /// データベースポートを保持します。
        /// </summary>
        public String PortDatabase = "";
        
        /// <summary>
        /// WCFポートを保持します。
        /// </summary>
        public String PortWCF = "";

        /// <summary>
        /// ユーザー名保存
        /// </summary>
        public bool IsSaveConnectionInfo = true;

        /// <summary>
        /// デバッグモード
        /// </summary>
        protected bool Debug_Mode;

        /// <summary>
        /// エージェント設定
        /// </summary>
        Dictionary<string, string> AgentCfgOpt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Folder name under DBDataRootPath used by DBDataConfPath, so the backup folder is a
        /// sibling of the per-database folder that DBDataPath names, not inside it.
        /// </summary>
        public const string BACKUP_CONF_DIRECTORY_NAME = "backup_conf";

        /// <summary>
        /// 監査ポリシーファイルのパスを保持します。
        /// </summary>
        public String AuditCsv_Path = "";

        /// <summary>
        /// インストール実行中のVVAULTのバージョンを保持
        /// </summary>
        public String Version = "";
        /// <summary>
        /// 無効になっている監査ポリシーの名称リスト。
        /// </summary>
        protected ArrayList DisablePolicies = new ArrayList();


        /// <summary>
        /// バージョンファイル名称
        /// </summary>
        protected const string VERSION_FILE_NAME = "version.conf";

        /// <summary>
        /// エージェント起動ファイル名称
        /// </summary>
        protected const string AGENTSERVICE_EXE_FILENAME = "VVAULTAUDITAgent.exe";

        /// <summary>
        /// エージェント起動ファイル名称
        /// </summary>
        protected const string AGENTSERVICE_CONFIG_FILENAME = "VVAULTAUDITAgent.config";

        /// <summary>
        /// エラー処理モード実行A
        /// </summary>
        /// <param name="name">実行機能名</param>
        protected abstract void setErrorMode(string name);

        /// <summary>
        /// 設定項目名を KEY-VALUE 形式で返却する
        /// </summary>
        /// <returns>設定値情報</returns>
        protected abstract string getConfigName();

        /// <summary>
        /// 現在のバージョン情報取得
        /// </summary>
        /// <returns>現在のバージョン情報</returns>
        protected int[] getCurrentVersionNum()
        {
            logger.DebugFormat("現在のバージョンは{0}です", CurrentVersion.Trim());
            // A blank CurrentVersion returns null instead of being parsed, so callers get null
            // rather than an ArgumentException when no earlier version is known.
            if (CurrentVersion.Trim().Equals(""))
            {
                return null;
            }
            return convStrToVer(CurrentVersion);
        }

        /// <summary>
        /// string to int[]
        /// </summary>
        /// <param name="verStr">文字列</param>
        /// <returns>数値配列</returns>
        protected int[] convStrToVer(string verStr)
        {
            int[] verNum = new int[3];
            string[] tmpver = verStr.Trim().Split('.');
            if (tmpver.Length < 3)
            {
                throw new ArgumentException("バージョン表記が不正です：" + verStr.Trim());
            }
            verNum[0] = int.Parse(tmpver[0]);//MAJOR
            verNum[1] = int.Parse(tmpver[1]);//MINOR
            verNum[2] = int.Parse(tmpver[2]);//PATCH
            return verNum;
        }

        /// <summary>
        /// バージョン情報比較
        /// </summary>
        /// <param name="verStr">バージョン文字列</param>
        /// <returns>比較結果</returns>
        public int CompareCurrentVer(string verStr)
        {
            // Both sides become three-number arrays before Utility.Compare. loadAgentSettingFile
            // treats a negative result of the same comparison as the current version being below
            // 2.1.0. A blank CurrentVersion passes null as the first argument.
            return Utility.Compare(getCurrentVersionNum(), convStrToVer(verStr));
        }

        /// <summary>
        /// loadAgentSettingFile stores the parent of the agent's Tmp_Dir in TmpRootPath, and
        /// setAgentSettingByCurrent writes this value back. Tmp_Dir D:\data\tmp yields TmpRootPath
        /// D:\data and returns as D:\data\tmp, while a temp folder with another last name is
        /// rewritten to end in tmp.
        /// </summary>
        public string TmpPath => Path.Combine(TmpRootPath, "tmp");

        /// <summary>
        /// データベースのデータパスを返却します。
        /// </summary>
        /// <returns>データベースのデータパス</returns>
        public string DBDataPath => Path.Combine(DBDataRootPath, DBName);

        /// <summary>
        /// WCF の http URL を返却します。
        /// </summary>
        public string WcfURL => string.Format("http://{0}:{1}", ServerName, PortWCF);

        /// <summary>
        /// エージェントサービスID_メイン
        /// </summary>
        public string SERVICE_ID_MAIN
        {
            // Besides naming the service, this value is the process name checked by
            // isServiceProcessExist, and startServiceEx and stopService compare against it before
            // calling riseError. It equals the agent executable's file name without .exe.
            get
            {
                return "VVAULTAUDITAgent";
            }
        }

        /// <summary>
        /// エージェントサービス表示名_メイン
        /// </summary>
        public string SERVICE_DISPLAY_MAIN
        {
            get
            {
                return "VVAULT AUDIT Agent";
            }
        }

        /// <summary>
        /// エージェントサービスID_メンテナンス
        /// </summary>
        public string SERVICE_ID_MAINTENANCE
        {
            // Used both as the sc.exe service name and as the -N name passed to pg_ctl runservice
            // in CreateMaintService.
            get
            {
                return "VVAULTAUDITMaintenance";
            }
        }

        /// <summary>
        /// エージェントサービス表示名_メンテナンス
        /// </summary>
        public string SERVICE_DISPLAY_MAINTENANCE
        {
            get
            {
                return "VVAULT AUDIT Maintenance";
            }
        }

        /// <summary>
        /// エージェントサービス名_データベース
        /// </summary>
        public string DB_VRT_NAME
        {
            get
            {
                return "VVAULTAUDITDatabase";
            }
        }

        /// <summary>
        /// ビューアプロセス名
        /// </summary>
        public string VIEWER_PROCESS_NAME
        {
            // Passed to Process.GetProcessesByName, which matches process names without the .exe
            // extension.
            get
            {
                return "VVAULTAUDITViewer";
            }
        }

        /// <summary>
        /// アプケーションサーバプロセス名
        /// </summary>
        public string APPSRV_PROCESS_NAME
        {
            get
            {
                return "VVAULTAUDITAppServer";
            }
        }

        /// <summary>
        /// データレジスタプロセス名
        /// </summary>
        public string DATREG_PROCESS_NAME
        {
            get
            {
                return "VVAULTAUDITDataRegister";
            }
        }

        /// <summary>
        /// ESVプロセス名
        /// </summary>
        public string EVTSUV_PROCESS_NAME
        {
            get
            {
                return "VVAULTAUDITEventSurveillant";
            }
        }

        /// <summary>
        /// 機能を設定します
        /// </summary>
        public string CurrentFeatureType
        {
            set
            {
                // The raw string is stored before Enum.Parse converts it for ErrorGenerator. A
                // value that is not an EnumFeature member name, matched case-sensitively, makes
                // Enum.Parse throw ArgumentException, and null throws ArgumentNullException.
                currentFeatureType = value;
                ErrorGenerator.GetInstance().CurrentFeatureType = (EnumFeature)Enum.Parse(typeof(EnumFeature), value);
            }

            get { return currentFeatureType; }
        }

        /// <summary>
        /// インストールのパスを保持します。
        /// </summary>
        protected string installPath { get; private set; }

        /// <summary>
        /// インストールパスをセットします。
        /// </summary>
        /// <param name="installPath">インストールのパス</param>
        public void setInstallPath(string installPath)
        {
            // LogPath, pg_Path, the agent file paths, CreateMaintService and deleteOssDir all
            // combine this value, so it must be set before any of them are used. Path.Combine
            // throws ArgumentNullException while it is still null.
            this.installPath = installPath;
        }

        /// <summary>
        /// プログラム保存先パスを保持します。
        /// </summary>
        protected string FolderPrograms { get; private set; }

        /// <summary>
        /// プログラム保存先パスをセットします。
        /// </summary>
        /// <param name="path">プログラム保存先パス</param>
        public void setFolderPrograms(string path)
        {
            // deleteShortcut and getShortcutDir build the Start menu folder from this value.
            FolderPrograms = path;
        }

        /// <summary>
        /// ログのパスを返却します。
        /// </summary>
        /// <returns>ログのパス</returns>
        public string LogPath => Path.Combine(installPath, "logs");

        /// <summary>
        /// アプリケーションデータパスを返却します。
        /// </summary>
        /// <returns>アプリケーションデータパス</returns>
        public string CommonAppdataPath => Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRAVOLIA\VVAULT AUDIT");

        /// <summary>
        /// PostgreSQLのパスを返却します。
        /// </summary>
        /// <returns>PostgreSQLのパス</returns>
        protected string pg_Path => Path.Combine(installPath, "pgsql");

        /// <summary>
        /// PostgreSQLの"pg_ctl.exe"のパスを返却します。
        /// </summary>
        /// <returns>PostgreSQLの"pg_ctl.exe"のパス</returns>
        protected string pg_ctlPath => Path.Combine(pg_Path, @"bin\pg_ctl.exe");

        /// <summary>
        /// バックアップ資材格納フォルダのパスを返却します。
        /// </summary>
        /// <returns>バックアップ資材格納フォルダのパス</returns>
        public string DBDataConfPath => Path.Combine(DBDataRootPath, BACKUP_CONF_DIRECTORY_NAME);

        /// <summary>
        /// エージェントサービスの起動ファイルパスを返却します。
        /// </summary>
        /// <returns>エージェントサービスの起動ファイルパス</returns>
        protected string AgentService_exePath => Path.Combine(installPath, AGENTSERVICE_EXE_FILENAME);

        /// <summary>
        /// エージェントサービスの起動ファイル設定パスを返却します。
        /// </summary>
        /// <returns>エージェントサービスの起動ファイル設定パス</returns>
        protected string AgentService_exeConfigPath => Path.Combine(installPath, AGENTSERVICE_CONFIG_FILENAME);

        /// <summary>
        /// ビューアの起動ファイル設定パスを返却します。
        /// </summary>
        /// <returns>ビューアの起動ファイル設定パス</returns>
        protected string Viewer_exeConfigPath => Path.Combine(CommonAppdataPath, @"VVAULTAUDITViewer.config");

        /// <summary>
        /// コンポーネントが保持する設定項目を返却します。
        /// </summary>
        /// <returns>コンポーネントが保持する設定項目</returns>
        public ArrayList getConfigList()
        {
            // The order here is the contract for setConfigList: 0 server, 1 user, 2 password, 3
            // database name, 4 data root, 5 temp root, 6 database port, 7 WCF port, 8 version.
            // Reordering one method without the other breaks the round trip.
            return new ArrayList(){
                ServerName,
            	UserName,
                UserPass,
                DBName,
                DBDataRootPath,
                TmpRootPath,
                PortDatabase,
                PortWCF,
                Version
            };
        }

        /// <summary>
        /// 設定項目をセットします。
        /// </summary>
        /// <param name="list">設定項目のリスト</param>
        public void setConfigList(ArrayList list)
        {
            if (list == null || list.Count == 0)
            {
                throw new ArgumentNullException("list"); // 必須
            }

            // Entries are read by position in getConfigList order, so the list needs at least nine
            // entries; a shorter list throws ArgumentOutOfRangeException from the indexer. Any
            // entry that is not a string becomes null through the as casts.
            ServerName = list[0] as String;
            UserName = list[1] as String;
            UserPass = list[2] as String;
            DBName = list[3] as String;
            DBDataRootPath = list[4] as String;
            TmpRootPath = list[5] as String;
            PortDatabase = list[6] as String;
            PortWCF = list[7] as String;
            Version = list[8] as String;
        }

        /// <summary>
        /// ユーザーのパスワードを保持します。
        /// </summary>
        /// <param name="pass">ユーザーのパスワード</param>
        public virtual void setUserPass(string pass)
        {
            // Subclasses may override this. The base only stores the value, which later flows into
            // setAgentSettingByCurrent, the DBSetting objects and getDBInstaller.
            UserPass = pass;
        }

        /// <summary>
        /// DotNetのinstallutil.exeのパスを返却します。
        /// </summary>
        /// <returns>DotNetのinstallutil.exeのパス</returns>
        protected string dotnet_instutilPath
        {
            get
            {
                // GetRuntimeDirectory returns the folder of the running CLR. When is64bit is set,
                // every occurrence of Framework is replaced, so a directory under
                // ...\Microsoft.NET\Framework\ maps to the matching one under Framework64.
                string path = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
                if (is64bit)
                {
                    path = path.Replace(@"Framework", @"Framework64");
                }
                return Path.Combine(path, "installutil.exe");
            }
        }

        /// <summary>
        /// 64bitOSのフラグを保持します。
        /// </summary>
        protected bool is64bit { get; private set; }

        /// <summary>
        /// 64bitOSのフラグをセットします。
        /// </summary>
        /// <param name="is64bit">64bitOSのフラグ</param>
        public void set64bit(bool is64bit)
        {
            // is64bit stays false until this is called, and dotnet_instutilPath reads it on each
            // access.
            this.is64bit = is64bit;
        }

        /// <summary>
        /// コマンドラインに渡された機能を保持します
        /// </summary>
        /// <param name="command">コンソールパラメータ</param>
        public void setCmdLine(string command)
        {
            // A null, empty or whitespace command leaves AgentCfgOpt, Debug_Mode and the error
            // mode unchanged.
            if (String.IsNullOrWhiteSpace(command))
            {
                return;
            }
            ConsoleParamList args = new ConsoleParamList();
            args.AddAll(command.Split());//setCmdLine　引数に指定したコンソールコマンドのオプションをリストに追加
            // Collects option values that are neither agent settings, debug flags nor slash
            // options. Each is prefixed with a space, so values a and b become " a b".
            string cmdOptStr = "";

            foreach (var item in args)
            {
                // Checks run in this order, so an entry whose key contains -agentcfg in any case
                // is never treated as a debug flag or feature option. Its value is kept only if it
                // splits into exactly two parts at '=': Basic.DBRegDelayMode=X stores key
                // Basic.DBRegDelayMode with value X, and the dictionary ignores key case.
                if (item.Key != null && item.Key.ToLower().Contains("-agentcfg"))
                {
                    string[] kv = item.Value.Split('=');
                    if (kv.Length == 2)
                        AgentCfgOpt.Add(kv[0], kv[1]);
                }
                else if (item.Value.ToLower().Contains("_debug"))
                {
                    // Any value containing _debug in any case turns on debug mode. setLogger reads
                    // this flag for the log threshold, and startLog reports it.
                    Debug_Mode = true;
                }
                else if (item.Value[0] != '/')
                {
                    // Values starting with '/' fall through every branch and are dropped; the
                    // remaining ones form the feature text for setErrorMode.
                    cmdOptStr = cmdOptStr + " " + item.Value;
                }
            }
            if (!String.IsNullOrWhiteSpace(cmdOptStr))
            {
                // setErrorMode is called only when at least one such value was found, and the text
                // still has its leading space.
                this.setErrorMode(cmdOptStr);//実行機能のみ設定
            }
        }

        /// <summary>
        /// ログファイルパスを保持する
        /// </summary>
        protected string LogDirPath { get; private set; }

        /// <summary>
        /// ログを設定します。
        /// </summary>
        /// <param name="filepath">ログファイルのパス</param>
        public void setLogger(string filepath)
        {
            // The pattern gives timestamp, level padded to five characters, message and newline.
            // The true argument makes the appender append to an existing file instead of
            // overwriting it.
            log4net.Layout.ILayout layout = new log4net.Layout.PatternLayout("%d %-5p - %m%n");
            log4net.Appender.FileAppender appender = new log4net.Appender.FileAppender(layout, filepath, true);
            // Debug_Mode must already be set by setCmdLine here, because the threshold is fixed
            // when the appender is created.
            appender.Threshold = Debug_Mode ? log4net.Core.Level.Debug : log4net.Core.Level.Info;
            PrivacyModeLogger.IS_PRIVACY = false;
            appender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();//Minimalはプロセス間の同時出力が可能
            // ActivateOptions applies the threshold and locking model. BasicConfigurator then
            // attaches the appender to the root logger, which this class's static logger writes
            // through.
            appender.ActivateOptions();

            log4net.Config.BasicConfigurator.Configure(appender);

            // Only the directory of the log file is kept, exposed through LogDirPath.
            LogDirPath = Path.GetDirectoryName(filepath);
        }

        /// <summary>
        /// ログの開始処理を行います。
        /// </summary>
        public void startLog()
        {
            // startLog, completeLog and compErrLog all pass CurrentFeatureType to
            // FeatureUtil.GetName, so the feature should be set before any of them runs.
            string featureName = FeatureUtil.GetName(CurrentFeatureType);
            logger.InfoFormat("{0}の{1}を開始します", featureName, this.getConfigName());
            logger.InfoFormat("製品バージョン:{0}", Version);
            if (Debug_Mode)
            {
                logger.Info("デバッグモード");
            }
        }

        /// <summary>
        /// ログの完了処理を行います。
        /// </summary>
        public void completeLog()
        {
            string featureName = FeatureUtil.GetName(CurrentFeatureType);
            logger.InfoFormat("{0}の{1}を完了しました", featureName, this.getConfigName());
        }

        /// <summary>
        /// ログの完了処理を行います。
        /// </summary>
        public void compErrLog()
        {
            string featureName = FeatureUtil.GetName(CurrentFeatureType);
            logger.InfoFormat("{0}の{1}に失敗しました", featureName, this.getConfigName());    
        }

        /// <summary>
        /// installutilを使用してアプリケーションのインストールを行います。
        /// </summary>
        /// <param name="exeFileName">インストールの起動ファイルパス</param>
        /// <param name="serviceName">サービス名</param>
        /// <param name="displayName">サービス表示名</param>
        public void InstallApplication(string exeFileName, string serviceName, string displayName)
        {
            // Builds installutil arguments such as /LogFile="" /DisplayName="Name"
            // /ServiceName="Id" "C:\app\svc.exe". The display name, service name and executable
            // path are wrapped in quotes so values with spaces stay one argument each.
            StringBuilder sb = new StringBuilder("");
            sb.Append("/LogFile=\"\" ");
            sb.Append("/DisplayName=\"").Append(displayName);
            sb.Append("\" ");
            sb.Append("/ServiceName=\"").Append(serviceName);
            sb.Append("\" ");
            sb.Append("\"" + exeFileName + "\"");
            logger.Info("サービス登録を実行します。");
            logger.Info(dotnet_instutilPath + " " + sb.ToString());
            ApplicationLauncher app = new ApplicationLauncher(dotnet_instutilPath, sb.ToString());
            // The handler is attached and IsConsoleRead set before exec, so the tool's console
            // output goes through ConfigurationUtil.LogWriteHandler.
            app.ConsoleMessageReceived += new ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            app.IsConsoleRead = true;//専用ログに出すため
            app.exec();
        }

        /// <summary>
        /// install utilを使用してアプリケーションのアンインストールを行います。
        /// </summary>
        /// <param name="exeFileName">アンインストールの起動ファイルパス</param>
        /// <param name="serviceName">サービス名</param>
        public void UninstallApplication(string exeFileName, string serviceName)
        {
            // Same argument layout as InstallApplication, prefixed with /u and without
            // /DisplayName.
            StringBuilder sb = new StringBuilder("");
            sb.Append("/u ");//install option
            sb.Append("/LogFile=\"\" ");//install option
            sb.Append("/ServiceName=\"").Append(serviceName);
            sb.Append("\" ");
            sb.Append("\"" + exeFileName + "\"");
            logger.Info("サービス削除を実行します。");
            logger.Info(dotnet_instutilPath + " " + sb.ToString());
            ApplicationLauncher app = new ApplicationLauncher(dotnet_instutilPath, sb.ToString());
            app.IsConsoleRead = true;//専用ログに出すため
            app.ConsoleMessageReceived += new ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            app.exec();
        }

        /// <summary>
        /// sc.exeを使用してサービスのインストールを行います。
        /// </summary>
        /// <param name="serviceName">サービス名</param>
        /// <param name="displayName">サービス名表示名</param>
        /// <param name="command">プロダクトのパス</param>
        /// <param name="type">サービス種別</param>
        /// <param name="start">起動モード</param>
        public void InstallService(string serviceName, string displayName, string command, string type, string start)
        {
            // sc.exe takes each option as name= followed by a space and the value, which is why
            // every option text ends in "= ". The result looks like create Id binpath= ... type=
            // own start= demand DisplayName= ..., with command and display name passed through
            // ConfigurationUtil.quartStr.
            string cmd = "sc.exe";
            StringBuilder sb = new StringBuilder("");
            sb.Append("create ");
            sb.Append(serviceName);
            sb.Append(" binpath= ").Append(ConfigurationUtil.quartStr(command));
            sb.Append(" type= ").Append(type);
            sb.Append(" start= ").Append(start);
            sb.Append(" DisplayName= ").Append(ConfigurationUtil.quartStr(displayName));
            logger.Info("サービス登録を実行します。");
            logger.Info(cmd + " " + sb.ToString());
            ApplicationLauncher app = new ApplicationLauncher(cmd, sb.ToString());
            app.IsConsoleRead = true;//専用ログに出すため
            app.ConsoleMessageReceived += new ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            app.exec();
        }

        /// <summary>
        /// sc.exeを使用してサービスのアンインストールを行います。
        /// </summary>
        /// <param name="serviceName">アンインストールするサービス名</param>
        public void UninstallService(String serviceName)
        {
            string cmd = "sc.exe";
            StringBuilder sb = new StringBuilder("");
            // Produces delete "Id"; the quotes keep a name with spaces as one argument for sc.exe.
            sb.Append("delete \"").Append(serviceName);
            sb.Append("\"");
            logger.Info("サービス削除を実行します。");
            logger.Info(cmd + " " + sb.ToString());
            ApplicationLauncher app = new ApplicationLauncher(cmd, sb.ToString());
            app.IsConsoleRead = true;//専用ログに出すため
            app.ConsoleMessageReceived += new ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            app.exec();
        }

        /// <summary>
        /// 指定サービスをデマンド起動に設定を変更します。
        /// </summary>
        /// <param name="serviceName">変更するサービス名</param>
        public void ChangeServiceDemand(string serviceName)
        {
            // The existence check comes first, so a missing service is logged and raises an
            // Exception naming it. An existing one gets sc.exe config Id start= demand through
            // ConfigureService.
            if (ConfigurationUtil.isServiceExist(serviceName))
            {
                this.ConfigureService(serviceName, "", "", "", "demand");
            }
            else
            {
                logger.Error(serviceName + "サービスが存在しません。");
                throw new Exception(serviceName + "サービスが存在しません。");
            }
        }

        /// <summary>
        /// 指定サービスを無効に設定を変更します。
        /// </summary>
        /// <param name="serviceName">変更するサービス名</param>
        public void ChangeServiceDisabled(string serviceName)
        {
            logger.Info(serviceName + "サービスを無効にします。");
            // Same flow as ChangeServiceDemand with start= disabled; the intent is logged before
            // the check.
            if (ConfigurationUtil.isServiceExist(serviceName))
            {
                this.ConfigureService(serviceName, "", "", "", "disabled");
            }
            else
            {
                logger.Error(serviceName + "サービスが存在しません。");
                throw new Exception(serviceName + "サービスが存在しません。");
            }
        }
        /// <summary>
        /// 必要項目のみを設定するサービス設定を行います。
        /// </summary>
        /// <param name="serviceName">サービスの名称</param>
        /// <param name="displayName">サービス表示名</param>
        /// <param name="command">（空の場合は、元に維持：通常は不要）プロダクトのパス</param>
        /// <param name="type">（空の場合は、元に維持：通常は不要） サービス種別</param>
        /// <param name="start">（空の場合は、元に維持）起動モード</param>
        public void ConfigureService(string serviceName, string displayName,string command, string type, string start)
        {
            // Each null or empty argument is left out, so sc.exe changes only the given settings.
            // ConfigureService("Svc", "", "", "", "demand") runs sc.exe config Svc start= demand.
            string cmd = "sc.exe";
            StringBuilder sb = new StringBuilder("");
            sb.Append("config ");
            sb.Append(serviceName);

            if (!String.IsNullOrEmpty(command))
            {
                sb.Append(" binpath= ").Append(ConfigurationUtil.quartStr(command));
            }

            if (!String.IsNullOrEmpty(type))
            {
                sb.Append(" type= ").Append(type);
            }
            if (!String.IsNullOrEmpty(start))
            {
                sb.Append(" start= ").Append(start);
            }
            if (!String.IsNullOrEmpty(displayName))
            {
                sb.Append(" DisplayName= ").Append(ConfigurationUtil.quartStr(displayName));
            }
            logger.Info("サービスの設定を変更します。");
            logger.Info(cmd + " " + sb.ToString());
            ApplicationLauncher app = new ApplicationLauncher(cmd, sb.ToString());
            app.IsConsoleRead = true;//専用ログに出すため
            app.ConsoleMessageReceived += new ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            app.exec();
        }

        /// <summary>
        /// Registers the maintenance service as an own-process, demand-start service whose command
        /// runs pg_ctl runservice under that service name. It waits (-w) on the cluster at
        /// DBDataPath and logs to dblog.txt inside it. installPath, DBDataRootPath and DBName must
        /// be set first because they build these paths.
        /// </summary>
        public void CreateMaintService()
        {
            //デマンド起動でサービス作成
            string path = $"\"{pg_ctlPath}\" runservice -N \"{SERVICE_ID_MAINTENANCE}\" -w -D \"{DBDataPath}\" -l \"{DBDataPath}\\dblog.txt\"";
            InstallService(SERVICE_ID_MAINTENANCE, SERVICE_DISPLAY_MAINTENANCE, path, "own", "demand");
        }

        /// <summary>
        /// 設定ファイルを読み込みます
        /// </summary>
        public void readSettings()
        {
            try
            {
                // riseError is called with ReadSettings before loading. The agent file is read
                // before the viewer file, so a missing or unreadable agent file keeps the viewer
                // file from being read.
                ErrorGenerator.GetInstance().riseError(EnumError.ReadSettings);

                loadAgentSettingFile();//エージェントの設定ファイルを読み込み
                loadViewerSettingFile();//ビューアの設定ファイルを読み込み

            }
            catch (Exception ex)
            {
                logger.Error("設定ファイルの読み込みに失敗しました", ex);
                // throw; rethrows the same exception after logging, keeping its stack, so callers
                // see the underlying file or parse error.
                throw;
            }
        }

        /// <summary>
        /// エージェント設定ファイルを読み込み、設定クラスに値を展開
        /// </summary>
        /// <returns>展開結果を保持するAgentSettingクラスのインスタンス</returns>
        protected AgentSetting loadAgentSettingFile()
        {
            logger.Info("エージェントの設定ファイルを読み込みます");

            // AgentService_exeConfigPath is under installPath, so setInstallPath has to run first.
            // A missing file ends in the Exception below, not in a null result.
            FileInfo exeConfigFile = new FileInfo(AgentService_exeConfigPath);

            // インスタンス取得
            SettingManager sm = SettingManager.getInstance();
            AgentSetting config = null;
            if (exeConfigFile.Exists)
            {
                //設定を展開しひとまず保持
                config = sm.loadSettingFile<AgentSetting>(AgentService_exeConfigPath);
                // Numeric and boolean settings are kept as strings; setAgentSettingByCurrent
                // parses them back and skips any that are empty.
                TableMaintenance_W = config.Basic.Table_Maintenance_W.ToString();
                ESVExecInterval = config.ESV_Exec_Interval_M.ToString();
                ESVExecLimit = config.ESV_Exec_Limit.ToString();
                ArcMaintenance = config.Basic.Arc_Maintenance_Exec.ToString();
                Install_DOW = config.Install_DOW.ToString();
                string[] wcfinfo = config.Web.URI.Split(':');
                PortWCF = wcfinfo[wcfinfo.Length - 1];
                
                ServerName    = config.DB.Server;
                PortDatabase  = config.DB.Port;
                UserName      = config.DB.User_id;
                // Before version 2.1.0 the password is read from the old password field, copied
                // into planePassword, and the updated object is passed to updateOnlyCache. From
                // 2.1.0 on, planePassword is read directly. A non-blank CurrentVersion that is not
                // a dotted version makes getCurrentVersionNum throw here.
                if (Utility.Compare(this.getCurrentVersionNum(), new int[] {2,1,0}) < 0)
                {
                    logger.Info("DBパスワードの暗号化対応を実施します");
                    UserPass = config.DB.password;//APの古い設定を見る
                    config.DB.planePassword = UserPass;//新しい設定へ値を移行
                    sm.updateOnlyCache(config);
                }
                else
                {
                    UserPass      = config.DB.planePassword;//復号化された値
                }

                DBName        = config.DB.Database;

                DirectoryInfo d = new DirectoryInfo(config.DB.DB_Data_Dir);
                // Only the parent folder is kept, and DBDataPath later rebuilds the data folder as
                // DBDataRootPath plus DBName. With DB_Data_Dir D:\pgdata\audit and DBName audit,
                // the path round-trips unchanged.
                DBDataRootPath = d.Parent.FullName;

                DirectoryInfo t = new DirectoryInfo(config.Basic.Tmp_Dir);
                TmpRootPath = t.Parent.FullName;
            }
            else
            {
                throw new Exception("エージェントの設定ファイルが見つかりません");
            }
            return config;
        }

        /// <summary>
        /// 保持しているCurrent設定項目の値をAgent設定用インスタンスにセットする。
        /// </summary>
        /// <param name="agentsetting">Agent設定用インスタンス</param>
        protected void setAgentSettingByCurrent(AgentSetting agentsetting)
        {
            agentsetting.Basic.Tmp_Dir = TmpPath;
            // An empty string means no value was loaded, so the object's existing value stays.
            // Non-empty text is parsed and throws FormatException or OverflowException if invalid;
            // ESVExecInterval must fit a ushort (0 to 65535) and ESVExecLimit a uint.
            if (!TableMaintenance_W.Equals(""))
            {
                agentsetting.Basic.Table_Maintenance_W = int.Parse(TableMaintenance_W);
            }
            if (!ESVExecInterval.Equals(""))
            {
                agentsetting.ESV_Exec_Interval_M = ushort.Parse(ESVExecInterval);
            }
            if (!ESVExecLimit.Equals(""))
            {
                agentsetting.ESV_Exec_Limit = uint.Parse(ESVExecLimit);
            }
            if (!ArcMaintenance.Equals(""))
            {
                agentsetting.Basic.Arc_Maintenance_Exec = bool.Parse(ArcMaintenance);
            }
            if (!Install_DOW.Equals(""))
            {
                agentsetting.Install_DOW = int.Parse(Install_DOW);
            }
            // The database and WCF settings are written from the current fields every time. The
            // install and data directories come from pg_Path and DBDataPath rather than from the
            // values that were read.
            agentsetting.DB.DB_Install_Dir    = pg_Path;
            agentsetting.DB.DB_Data_Dir       = DBDataPath;
            agentsetting.DB.Server            = ServerName;
            agentsetting.DB.Port              = PortDatabase;
            agentsetting.DB.User_id           = UserName;
            agentsetting.DB.planePassword     = UserPass;
            agentsetting.DB.Database          = DBName;
            agentsetting.Web.URI              = string.Format("https://{0}:{1}", ServerName, PortWCF);
            // Only Basic.DBRegDelayMode is taken from the -agentcfg options. The key lookup
            // ignores case through the dictionary's comparer, and Enum.Parse ignores case through
            // its third argument.
            if (AgentCfgOpt.ContainsKey("Basic.DBRegDelayMode"))
            {
                logger.Info("DBRegDelayModeの設定を書き換えます。");
                try
                {
                    agentsetting.Basic.DBRegDelayMode = (PerformanceDelayMode)Enum.Parse(typeof(PerformanceDelayMode), AgentCfgOpt["Basic.DBRegDelayMode"], true);
                }
                catch (Exception ex)
                {
                    // A bad value is only logged, so the method still returns normally with the
                    // other settings applied.
                    logger.Error("設定ファイルの初期値変更に失敗しました。インストールを続行します。", ex);

                }
            }


        }

        /// <summary>
        /// ビューア設定ファイルを読み込み、設定クラスに値を展開
        /// </summary>
        /// <returns>展開結果を保持するViewerSettingクラスのインスタンス</returns>
        protected Layout.Setting.ViewerSetting loadViewerSettingFile()
        {
            logger.Info("ビューアの設定ファイルを読み込みます");
            // The viewer file lives under CommonAppdataPath, not installPath, and only
            // IsSaveConnectionInfo is taken from it.
            FileInfo exeConfigFile = new FileInfo(Viewer_exeConfigPath);

            // インスタンス取得
            SettingManager sm = SettingManager.getInstance();
            Layout.Setting.ViewerSetting config = null;
            if (exeConfigFile.Exists)
            {
                //設定を展開しひとまず保持
                config = sm.loadSettingFile<Layout.Setting.ViewerSetting>(Viewer_exeConfigPath);
                IsSaveConnectionInfo = config.IsSaveConnectionInfo;

            }
            else
            {
                throw new Exception("ビューアの設定ファイルが見つかりません");
            }
            return config;
        }

        /// <summary>
        /// ビューア設定ファイルに保持しているCurrent設定を適用
        /// </summary>
        /// <param name="viewersetting">Viewer設定用インスタンス</param>
        protected void setViewerSettingByCurrent(Layout.Setting.ViewerSetting viewersetting)
        {
            // AccessPoint carries host and port without a scheme, e.g. srv01:8443, unlike the
            // https URI written for the agent.
            viewersetting.AccessPoint = string.Format("{0}:{1}", ServerName, PortWCF);
            viewersetting.IsSaveConnectionInfo = IsSaveConnectionInfo;
        }

        /// <summary>
        /// バージョンファイルの作成
        /// </summary>
        /// <param name="parentPath">のデータ格納フォルダ</param>
        public void resetDBVersionFile(string parentPath)
        {
            try
            {
                // Opening with append false already truncates the file, and SetLength(0) keeps it
                // empty before the version text, which is written without a trailing newline.
                using (StreamWriter sw = new StreamWriter(Path.Combine(parentPath, VERSION_FILE_NAME), false))
                {
                    sw.BaseStream.SetLength(0);
                    sw.Write(Version);
                }
                logger.InfoFormat("バージョンファイルを保存しました Version[{0}]", Version);
            }
            catch (Exception ex)
            {
                logger.Error("バージョンファイルの作成に失敗しました。", ex);
                // Any failure, including a missing parentPath folder, is logged and rethrown as
                // ApplicationException with the cause as inner exception.
                throw new ApplicationException("バージョンファイルの作成に失敗しました。", ex);
            }
        }

        /// <summary>
        /// 監査ポリシー設定ファイルの存在確認を行います
        /// </summary>
        /// <returns>確認結果</returns>
        public bool checkAuditCsv()
        {
            logger.Info(string.Format("セキュリティポリシー設定ファイル({0})の確認をします。", AuditCsv_Path));

            // File.Exists returns false rather than throwing for a null, empty or inaccessible
            // path, so an unset AuditCsv_Path just reports the file as missing.
            bool retValue = File.Exists(AuditCsv_Path);
            if(retValue)
            {
                logger.Info("セキュリティポリシー設定ファイルが存在します。");
                return retValue;
            }
            logger.Info("セキュリティポリシー設定ファイルは存在しません。");
            return retValue;
        }

        /// <summary>
        /// 監査ポリシーの設定確認を行います
        /// </summary>
        /// <returns>確認結果</returns>
        public bool readAuditPolicy()
        {
            logger.Info("Windows監査ログの設定を確認します。");

            // Cleared first so getDisablePolicies reports only the outcome of this call.
            DisablePolicies.Clear();

            bool detailedFileShare = false;
            bool logon = false;

            AuditPolicyManager apm = new AuditPolicyManager();
            try
            {
                // 詳細なファイル共有の設定を確認する
                logger.Info("「詳細なファイル共有」のポリシー設定を確認します。");
                // File share auditing counts as on if either success or failure auditing is
                // enabled, while logon auditing below needs success.
                detailedFileShare = apm.readAuditPolicy(AuditPolicyManager.Audit_DetailedFile_Share, AuditPolicyManager.AuditEvent.SUCCESS)
                                  || apm.readAuditPolicy(AuditPolicyManager.Audit_DetailedFile_Share, AuditPolicyManager.AuditEvent.FAILURE);
                //（G）オブジェクトアクセスの監査 > （SC）詳細なファイル共有の監査
                if (!detailedFileShare)
                {
                    DisablePolicies.Add("詳細なファイル共有の監査");
                    logger.Info("「詳細なファイル共有の監査」が無効です。");
                }

                // ログオンの設定を確認する
                logger.Info("「ログオンの監査」のポリシー設定を確認します。");
                logon = apm.readAuditPolicy(AuditPolicyManager.Audit_Logon_Logon, AuditPolicyManager.AuditEvent.SUCCESS);
                //（A）アカウントログオンイベント > （SC）ログオンの監査
                if (!logon)
                {
                    DisablePolicies.Add("ログオンの監査");
                    logger.Info("「ログオンの監査」が無効です。");
                }
            }
            catch (Exception ex)
            {
                // Reading stops at the first error, and policy names added before it stay in
                // DisablePolicies.
                logger.Error("監査ポリシーの読み込みに失敗しました。[INS0103]", ex);
                throw new Exception("監査ポリシーの読み込みに失敗しました。[INS0103]", ex);
            }

            // Both flags are already computed, so the non-short-circuit & gives the same result as
            // &&: true only when both policies are on.
            bool retValue = detailedFileShare & logon;
            if(retValue)
            {
                logger.Info("Windows監査ログが有効です。");
                return retValue;
            }
            logger.Info("Windows監査ログが無効です。");
            return retValue;
        }

        /// <summary>
        /// 監査ポリシーの設定確認で発見した無効な監査ポリシーの名称リスト情報を取得する。
        /// </summary>
        public string getDisablePolicies()
        {
            if(DisablePolicies.Count > 0)
            {
                // ToArray(typeof(string)) needs string entries, and readAuditPolicy adds only
                // string literals. With both policies off, the result is the two names joined by a
                // comma with no space.
                string[] disableArray= (string[])this.DisablePolicies.ToArray(typeof(string));
                return string.Join(",", disableArray);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 監査ポリシーの設定を有効にします
        /// </summary>
        public void enableAuditPolicy()
        {
            logger.Info("Windows監査ログの設定をします。");

            AuditPolicyManager apm = new AuditPolicyManager();
            try
            {
                //詳細なファイル共有の設定を有効にする
                if (!apm.readAuditPolicy(AuditPolicyManager.Audit_DetailedFile_Share, AuditPolicyManager.AuditEvent.SUCCESS)
                 && !apm.readAuditPolicy(AuditPolicyManager.Audit_DetailedFile_Share, AuditPolicyManager.AuditEvent.FAILURE))
                {
                    // Only reached when neither success nor failure auditing is on; a subcategory
                    // with either one already enabled is left as it is.
                    logger.Info("「詳細なファイル共有」ポリシーを設定します。");
                    AuditPolicyManager.AUDIT_POLICY_INFORMATION p = new AuditPolicyManager.AUDIT_POLICY_INFORMATION();
                    p.AuditSubCategoryGuid = AuditPolicyManager.Audit_DetailedFile_Share;
                    p.AuditingInformation  = 3;//0x00000003 //成功と失敗の両方を有効
                    apm.ModificationAuditPolicy(p);
                }
                //ログオンの設定を有効にする
                if (!apm.readAuditPolicy(AuditPolicyManager.Audit_Logon_Logon, AuditPolicyManager.AuditEvent.SUCCESS))
                {
                    // Only success auditing for logon is read and set; failure auditing for logon
                    // is neither checked nor changed.
                    logger.Info("「ログオンの監査」ポリシーを設定します。");
                    AuditPolicyManager.AUDIT_POLICY_INFORMATION p = new AuditPolicyManager.AUDIT_POLICY_INFORMATION();
                    p.AuditSubCategoryGuid = AuditPolicyManager.Audit_Logon_Logon;
                    p.AuditingInformation = 1;//0x00000001 //成功を有効
                    apm.ModificationAuditPolicy(p);
                }
            }
            catch(Exception ex)
            {
                // A failure on the first policy means the second one is not attempted.
                logger.Error("監査ポリシーの設定に失敗しました。[INS0118]", ex);
                throw new Exception("監査ポリシーの設定に失敗しました。[INS0118]", ex);
            }
        }

        /// <summary>
        /// イベントログの最大ログサイズの設定確認を行います
        /// </summary>
        /// <param name="logsize_gb">ログサイズ</param>
        /// <returns>確認結果</returns>
        public bool checkMaxLogSize(string logsize_gb)
        {
            // Gigabytes are converted to bytes with 1024^3, so "4" gives 4 × 1,073,741,824 =
            // 4,294,967,296. A non-numeric string throws from long.Parse before the try, so it is
            // not wrapped with the INS0125 message.
            long logsize = long.Parse(logsize_gb) * (long)Math.Pow(1024d, 3d);
            bool retValue = false;
            logger.Info("イベントログの最大ログサイズ設定を確認します。");
            try
            {
                // The check targets the Security event log. As the messages below state, true
                // means its maximum size is at least logsize.
                retValue = WindowsAuditChecker.isLogSizeLarge("Security", logsize);
            }
            catch (Exception ex)
            {
                logger.Error("最大ログサイズの読み込みに失敗しました。[INS0125]", ex);
                throw new Exception("最大ログサイズの読み込みに失敗しました。[INS0125]", ex);
            }

            if(retValue)
            {
                logger.Info("最大ログサイズは" + logsize_gb + "GB以上です。");
            }
            else
            {
                logger.Info("最大ログサイズは" + logsize_gb + "GB未満です。");
            }

            return retValue;
        }

        /// <summary>
        /// イベントログの最大ログサイズを変更します
        /// </summary>
        /// <param name="logsize_gb">ログサイズ</param>
        public void changeMaxLogSize(string logsize_gb)
        {
            // Same gigabyte-to-byte conversion as checkMaxLogSize, so "2" gives 2,147,483,648
            // bytes.
            long logsize = long.Parse(logsize_gb) * (long)Math.Pow(1024d, 3d);

            logger.Info("イベントログの最大ログサイズを" + logsize_gb + "GBに設定します。");
            try
            {
                // EventLogConfiguration supplies the log name and its current LogMode, so
                // EventLogUtil.setConfig receives the existing mode together with the new size.
                // The using block disposes the configuration object.
                using (EventLogConfiguration log = new EventLogConfiguration("Security"))
                {
                    EventLogUtil.setConfig(log.LogName, log.LogMode, logsize);
                }
            }
            catch (Exception ex)
            {
                logger.Error("最大ログサイズの変更に失敗しました。[INS0126]", ex);
                throw new Exception("最大ログサイズの変更に失敗しました。[INS0126]", ex);
            }
        }

        /// <summary>
        /// 指定したサービスを起動します。
        /// </summary>
        /// <param name="name">起動したいサービスキー SERVICE_ID_MAIN など</param>
        public void startService(String name)
        {
            // A null argument array is passed on to ConfigurationUtil.startService unchanged.
            this.startServiceEx(name, null);
        }

        /// <summary>
        /// 指定したサービスを起動します。
        /// </summary>
        /// <param name="name">起動したいサービスキー SERVICE_ID_MAIN など</param>
        /// <param name="arg">起動時引数</param>
        public void startServiceEx(String name, String[] arg)
        {
            try {
                // riseError runs only for the main agent service and inside the try, so its
                // exception is logged like a start failure; a null name throws there and is logged
                // the same way.
                if (name.Equals(SERVICE_ID_MAIN)) ErrorGenerator.GetInstance().riseError(EnumError.StartServiceDB);
                ConfigurationUtil.startService(name,arg);
            } catch (Exception ex) {
                logger.Error("サービスの起動に失敗しました："+name, ex);
                throw;
            }
        }

        /// <summary>
        /// データベースサービスを起動します。
        /// </summary>
        public virtual void startDBService()
        {
            //起動
            DBSetting dbSetting = new DBSetting();
            // The DBSetting is built from the current fields on each call, so settings must be
            // loaded or set before starting the database.
            dbSetting.DB_Install_Dir = this.pg_Path;
            dbSetting.DB_Data_Dir    = this.DBDataPath;
            dbSetting.Server         = this.ServerName;
            dbSetting.Port           = this.PortDatabase;
            dbSetting.User_id        = this.UserName;
            dbSetting.planePassword  = this.UserPass;
            dbSetting.Database       = this.DBName;
            try
            {
                // A server that is already running returns early, skipping the start and the
                // completion log line.
                if (PgCtrl.status(dbSetting))
                {
                    //ステータスの確認
                    return;
                }

                logger.Info("データベースサービス開始：" + DBDataPath);
                PgCtrl.start(dbSetting);
            }
            catch (Exception ex)
            {
                logger.Error("データベースサービスの開始に失敗しました。[INS0109]", ex);
                throw new Exception("データベースサービスの開始に失敗しました。[INS0109]", ex);
            }
            logger.Info("データベースサービスを開始しました。");
        }

        /// <summary>
        /// 指定したサービスを停止します。
        /// </summary>
        /// <param name="name">停止したいサービスキー SERVICE_ID_MAIN など</param>
        public void stopService(String name)
        {
            // Unlike startServiceEx, riseError runs before the try here, so an exception from it
            // is not logged by this method.
            if (name.Equals(SERVICE_ID_MAIN)) ErrorGenerator.GetInstance().riseError(EnumError.StopServiceDB);
            try {
                ConfigurationUtil.stopService(name);
            } catch (Exception ex) {
                logger.Error("サービスの停止に失敗しました："+name, ex);
                throw;
            }
        }

        /// <summary>
        /// データベースサービスを停止します。
        /// </summary>
        public void stopDBService()
        {
            // Mirrors startDBService: the same DBSetting is built, and a server that is not
            // running returns without calling stop.
            DBSetting dbSetting = new DBSetting();
            dbSetting.DB_Install_Dir = this.pg_Path;
            dbSetting.DB_Data_Dir    = this.DBDataPath;
            dbSetting.Server         = this.ServerName;
            dbSetting.Port           = this.PortDatabase;
            dbSetting.User_id        = this.UserName;
            dbSetting.planePassword  = this.UserPass;
            dbSetting.Database       = this.DBName;

            //停止処理
            try
            {
                if (!PgCtrl.status(dbSetting))
                {
                    //ステータスの確認
                    return;
                }
                logger.Info("データベースサービス停止：" + DBDataPath);
                PgCtrl.stop(dbSetting,false);
           }
            catch (Exception ex)
            {
                logger.Error("データベースサービスの停止に失敗しました。[INS0113]", ex);
                throw new Exception("データベースサービスの停止に失敗しました。[INS0113]", ex);
            }
            logger.Info("データベースサービスを停止しました");

        }

        /// <summary>
        /// 指定したサービスが存在するか判定する
        /// </summary>
        /// <param name="name">存在をチェックするサービスキーの設定値</param>
        /// <returns>Trueならサービス存在、Falseなら存在しない</returns>
        public bool isServiceExist(String name)
        {
            return ConfigurationUtil.isServiceExist(name);
        }

        /// <summary>
        /// 出力設定のチェックを行い、ログに値を出力します。
        /// </summary>
        public void printoutSettings()
        {
            // The password is left out of this listing. DBDataPath is derived, so it shows
            // DBDataRootPath combined with DBName.
            logger.Info("--------------- 各種設定の一覧を表示します。 ---------------");
            logger.InfoFormat("サーバー名：{0}", ServerName);
            logger.InfoFormat("DBユーザ名：{0}", UserName);
            logger.InfoFormat("エージェントサービス サービスポート：{0}", PortWCF);
            logger.InfoFormat("エージェントサービス DB サービスポート：{0}", PortDatabase);
            logger.InfoFormat("エージェントサービス DB データ保存先パス：{0}", DBDataPath);
            logger.Info("--------------- 各種設定の一覧表示を終了します。 ---------------");
        }

        /// <summary>
        /// DBInstallerの実体を取得します。
        /// </summary>
        /// <returns>DBInstaller</returns>
        internal DBInstaller getDBInstaller()
        {
            // Copies the current fields into a new DBInstaller at call time, so later
            // reassignments on this object do not reach an installer already returned.
            DBInstaller dBInstaller = new DBInstaller();
            dBInstaller.InstallPath = installPath;
            dBInstaller.DBDataPath = DBDataPath;
            dBInstaller.DBName = DBName;
            dBInstaller.UserName = UserName;
            dBInstaller.UserPass = UserPass;
            dBInstaller.ServerName = ServerName;
            dBInstaller.Port = PortDatabase;

            return dBInstaller;
        }

        /// <summary>
        /// エージェントプロセスが起動しているか確認する。
        /// </summary>
        /// <returns>エージェントプロセスの起動状態</returns>
        public bool isServiceProcessExist()
        {
            // Any running process with that name counts, whether or not it was started as the
            // service.
            if( System.Diagnostics.Process.GetProcessesByName(SERVICE_ID_MAIN).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// ビューアプロセスが起動しているか確認する。
        /// </summary>
        /// <returns>ビューアプロセスの起動状態</returns>
        public bool isViewerProcessExist()
        {
            if (System.Diagnostics.Process.GetProcessesByName(VIEWER_PROCESS_NAME).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// アプリケーションサーバプロセスが起動しているか確認する。
        /// </summary>
        /// <returns>アプリケーションサーバプロセスの起動状態</returns>
        public bool isAppSrvProcessExist()
        {
            logger.Info("プロセスチェック" + APPSRV_PROCESS_NAME);
            if (System.Diagnostics.Process.GetProcessesByName(APPSRV_PROCESS_NAME).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// イベントサバイブプロセスが起動しているか確認する。
        /// </summary>
        /// <returns>イベントサバイブプロセスの起動状態</returns>
        public bool isEvtSrvProcessExist()
        {
            logger.Info("プロセスチェック" + EVTSUV_PROCESS_NAME);
            if (System.Diagnostics.Process.GetProcessesByName(EVTSUV_PROCESS_NAME).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// データレジスタプロセスが起動しているか確認する。
        /// </summary>
        /// <returns>データレジスタプロセスの起動状態</returns>
        public bool isDatRegProcessExist()
        {
            logger.Info("プロセスチェック" + DATREG_PROCESS_NAME);
            if (System.Diagnostics.Process.GetProcessesByName(DATREG_PROCESS_NAME).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set only after execSQLWithPassword returns, so the statements run at most once per
        /// instance and a failed run can be retried.
        /// </summary>
        private bool execPgroongaSetting = false;
        /// <summary>
        ///  PGroonga設定を実行する
        /// </summary>
        internal void setPGRoongaSetting(AbstDBInstaller dbInstaller)
        {
            if (execPgroongaSetting == true) return;
            logger.InfoFormat("PGRoonga設定変更　{0}", DBName);

            ErrorGenerator.GetInstance().riseError(EnumError.PGroongaSetting);
            // Double quotes inside the name are doubled so it stays one quoted identifier: a"b
            // becomes "a""b". A null DBName is treated as empty.
            string quotedName = (DBName ?? "").Replace("\"", "\"\"");
            List<string> sql = new List<string>();
            // These are per-database PGroonga settings set with ALTER DATABASE, which PostgreSQL
            // applies to sessions opened after the change.
            sql.Add($"ALTER DATABASE \"{quotedName}\" SET pgroonga.lock_timeout = 30000;");
            sql.Add($"ALTER DATABASE \"{quotedName}\" RESET pgroonga.log_type;");
            sql.Add($"ALTER DATABASE \"{quotedName}\" SET pgroonga.log_level = 'none';");
            dbInstaller.execSQLWithPassword(sql.ToArray());
            execPgroongaSetting = true;
        }

        /// <summary>
        /// スタートメニューに登録したショートカットを削除します。
        /// </summary>
        /// <param name="fileName">ショートカットファイル名</param>
        internal void deleteShortcut(String fileName)
        {
            // FolderPrograms must be set with setFolderPrograms first.
            // ConfigurationUtil.deleteFile receives the full path under the product's Start menu
            // folder.
            string fullPath = Path.Combine(this.FolderPrograms, @"VVAULT AUDIT", fileName);
            logger.Info("ショートカット削除 " + fullPath);
            ConfigurationUtil.deleteFile(fullPath);
        }

        /// <summary>
        /// スタートメニューに登録したフォルダ情報を取得する
        /// </summary>
        internal DirectoryInfo getShortcutDir() { 
            string fullPath = Path.Combine(this.FolderPrograms, @"VVAULT AUDIT");
            DirectoryInfo dir = new DirectoryInfo(fullPath);
            // A missing folder throws InvalidOperationException instead of returning a
            // DirectoryInfo whose Exists is false.
            if (dir.Exists == false)
            {
                throw new InvalidOperationException("スタートメニューのフォルダが見つかりません："+ fullPath);
            }
            return dir;
        }

        /// <summary>
        /// 指定したディレクトリを削除します。
        /// </summary>
        /// <param name="dirName">ディレクトリ名</param>
        internal void deleteOssDir(String dirName)
        {
            // Deletes recursively under installPath's about\includes_oss folder. A missing
            // directory is only logged as an error, while a failed delete is wrapped and thrown.
            string fullPath = Path.Combine(installPath, @"about\includes_oss", dirName);
            logger.Info("OSSディレクトリ削除 " + fullPath);
            if (Directory.Exists(fullPath))
            {
                try
                {
                    Directory.Delete(fullPath, true);
                }
                catch (Exception ex)
                {
                    logger.Error("OSSディレクトリの削除に失敗しました。", ex);
                    throw new Exception("OSSディレクトリの削除に失敗しました。", ex);
                }
            }
            else
            {
                logger.Error(fullPath + "が見つかりませんでした");
            }
        }

        /// <summary>
        /// ネットワークドライブへの接続
        /// </summary>
        /// <param name="path">接続先</param>
        /// <param name="userName">ユーザ名</param>
        /// <param name="passWd">パスワード</param>
        public void ConnectDir(string path, string userName, string passWd)
        {
            //新規のネットワークドライブ接続
            FSSecurityUtil.driveConnect(path, userName, passWd);
        }

        /// <summary>
        /// リソースの解放
        /// </summary>
        public virtual void Dispose() { }
    }
}
