/*
 * Installs and configures a PostgreSQL instance whose tools live under InstallPath\pgsql, leaving
 * the steps that differ between setups to subclasses. InstallDBService checks the settings,
 * prepares the data directory, optionally runs cluster initialization, removes a leftover
 * postmaster.pid and writes postgresql.conf. CreateDBData then runs createdb, adds the pgroonga
 * and pg_bigm extensions, sets the role password and replaces pg_hba.conf, restoring the old file
 * if that stage fails. The public properties are shared state that the helpers read on every call,
 * so they must be set before any of those methods run. The exec* helpers build a SQLExector or
 * ApplicationLauncher around psql or another bundled tool from these properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;

namespace Configuration
{
    /// <summary>
    /// メッセージング用データベースの作成クラス
    /// </summary>
    abstract class AbstDBInstaller
    {

        /// <summary>
        /// Does no work; every setting arrives through the properties after construction.
        /// </summary>
        protected AbstDBInstaller()
        {
        }

        /// <summary>
        /// One logger is shared by all subclasses; it is created in this class's static
        /// initializer, so it is keyed to AbstDBInstaller rather than to the subclass.
        /// </summary>
        protected static readonly log4net.ILog logger =
   log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each subclass supplies this value; nothing in this class reads it.
        /// </summary>
        public abstract string FeatureType { get; }
        /// <summary>
        /// DB の初期化
        /// </summary>
        public abstract void InitializeDB();
        /// <summary>
        /// データベースに設定するアカウントを設定
        /// </summary>
        public abstract void SetAuthority();
        /// <summary>
        /// PostgreSQL が動くディレクトリを初期化する。
        /// </summary>
        public abstract void PrepareDBDataDirectory();
        /// <summary>
        /// All tool paths below are built from InstallPath, so it must be set before any of them is
        /// read; for example InstallPath C:\X gives C:\X\pgsql\bin\pg_ctl.exe.
        /// </summary>
        protected string pg_Path { get { return Path.Combine(InstallPath, "pgsql"); } }
        protected string pg_ctlPath { get { return Path.Combine(pg_Path, "bin\\pg_ctl.exe"); } }
        protected string pg_createDBPath { get { return Path.Combine(pg_Path, "bin\\createdb"); } }
        protected string pg_initDBPath { get { return Path.Combine(pg_Path, "bin\\initdb.exe"); } }
        protected string pg_psqlPath { get { return Path.Combine(pg_Path, "bin\\psql.exe"); } }
        protected string pg_createlangPath { get { return Path.Combine(pg_Path, "bin\\createlang.exe"); } }

        /// <summary>
        /// データベースをインストールする PATH
        /// </summary>
        public string InstallPath { get; set; }
        /// <summary>
        /// バックアップデータを格納するルートディレクトリ
        /// </summary>
        public string BackupRootPath { get; set; }
        /// <summary>
        /// DB データの格納場所
        /// </summary>
        public string DBDataPath { get; set; }
        /// <summary>
        /// データベースに設定するユーザ名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// データベースに設定するパスワード
        /// </summary>
        public string UserPass { get; set; }
        /// <summary>
        /// DB サーバが起動しているマシンのホスト名
        /// </summary>
        public string ServerName { get; set; }
        /// <summary>
        /// DB にアクセスするポート
        /// </summary>
        public string Port { get; set; }
        /// <summary>
        /// 作成データベース名
        /// </summary>
        public string DBName { get; set; }
        /// <summary>
        /// インストール時のデータベース Service 名
        /// </summary>
        public string ServiceName { get; set; }
        /// <summary>
        /// データベースに設定するログイン用の Directory
        /// </summary>
        public string UserHomePath { get; set; }
        /// <summary>
        /// libpq 使用時のデータベース Service の最大接続数
        /// </summary>
        public int maxConnectionsCustom { get { return 300; } }
        /// <summary>
        /// X2Busの標準データベース Service に最大接続数
        /// </summary>
        private int maxConnections { get { return 100; } }

        /// <summary>
        /// メッセージング用データベースサービスのインストールを実行
        /// </summary>
        public void InstallDBService(bool execInitDB, bool useLibpq)
        {
            // Validation runs first so that a missing setting fails before any directory or file
            // is touched.
            CheckParameter();

            // The data directory is prepared before initialization because initialization writes
            // the cluster into DBDataPath.
            PrepareDBDataDirectory();

            // DB データ(クラスタ)を初期化
            if (execInitDB)
            {
                // Subclasses can implement this with ExecuteInitializeDB, which runs initdb
                // against DBDataPath.
                InitializeDB();
            }

            // The PID file from an earlier server run is deleted so a stale lock does not stop the
            // next start on this data directory.
            String filePidPath = Path.Combine(DBDataPath, "postmaster.pid");
            if (File.Exists(filePidPath))
            {
                logger.Info("postmaster.pid ファイルを削除します。");
                File.Delete(filePidPath);
            }

            // The connection limit is 100 by default and 300 when useLibpq is true.
            int maxCon = maxConnections;
            if (useLibpq)
            {
                maxCon = maxConnectionsCustom;
            }
            // Server name, port and the chosen limit are passed to
            // ConfigurationUtil.SaveDBSettingsFile for the postgresql.conf inside the data
            // directory.
            ConfigurationUtil.SaveDBSettingsFile(
                 Path.Combine(DBDataPath, "postgresql.conf")
                , ServerName, Port, maxCon
            );
        }

        public void UnInstallService()
        {

        }

        /// <summary>
        /// X2Bus 用のデータベースを作成する
        /// </summary>
        public void CreateDBData()
        {
            // Only InstallPath, UserName, ServerName and Port are checked here; an empty install
            // path raises ApplicationException and the others ArgumentNullException.
            if (InstallPath == null || InstallPath.Equals(""))
            {
                throw new ApplicationException(
                    "インストールパスがセットされていません"
                );
            }
            if (UserName == null || UserName.Equals(""))
            {
                throw new ArgumentNullException(
                    "UserNameがセットされていません"
                );
            }
            if (ServerName == null || ServerName.Equals(""))
            {
                throw new ArgumentNullException(
                    "ServerNameがセットされていません"
                );
            }
            if (Port == null || Port.Equals(""))
            {
                throw new ArgumentNullException(
                    "Portがセットされていません"
                );
            }

            // DB データベースの作成
            try
            {
                ErrorGenerator.GetInstance().riseError(EnumError.DbData);
                StringBuilder sb = new StringBuilder();
                // template0 is used because createdb only accepts an encoding or locale that
                // differs from template1 when it copies from template0. With UserName u,
                // ServerName localhost, Port 5432 and DBName d, the arguments are "-E UTF8 -l
                // japanese -T template0 -O u -U u -h localhost -p 5432 d".
                sb.Append("-E UTF8");
                sb.Append(" -l japanese -T template0");
                sb.Append(" -O ").Append(UserName);
                sb.Append(" -U ").Append(UserName);
                sb.Append(" -h ").Append(ServerName);
                sb.Append(" -p ").Append(Port);
                sb.Append(" ").Append(DBName);

                // Console output from createdb is read and forwarded line by line to
                // ConfigurationUtil.LogWriteHandler.
                var exec = new Common.ApplicationLauncher(pg_createDBPath, sb.ToString());
                exec.IsConsoleRead = true;
                exec.ConsoleMessageReceived += new Common.ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
                exec.exec();

                // The extensions are created through execQuery, which connects to DBName, so they
                // run only after createdb has made that database.
                execQuery("CREATE EXTENSION pgroonga");
                execQuery("CREATE EXTENSION pg_bigm");
            }
            catch (Exception err)
            {
                // A failure in createdb or in either extension surfaces as this single exception
                // with code INS0110 and the original as inner exception.
                throw new Exception("DBデータの作成中にエラーがありました。[INS0110]", err);
            }

            // postgres のパスワードを設定し、pg_hba.conf を更新する。
            String filepath = Path.Combine(DBDataPath, "pg_hba.conf");
            // Any earlier backup is removed first because File.Move throws when its destination
            // already exists.
            String filebak = filepath + ".bak";
            File.Delete(filebak);
            // The writer is declared outside the try block so the catch block can close it and
            // release the file before restoring the backup.
            StreamWriter writer = null;
            try
            {
                logger.Info("データベースパスワードの設定");
                ErrorGenerator.GetInstance().riseError(EnumError.DbPass);

                // Double quotes in the role name and single quotes in the password are doubled for
                // SQL quoting, and a null password becomes empty. For example, role a"b and
                // password it's give alter role "a""b" encrypted password 'it''s'.
                String sql = string.Format("alter role \"{0}\" encrypted password '{1}'"
                             , UserName.Replace("\"", "\"\""), (UserPass ?? "").Replace("'", "''"));
                // This step connects to template1 rather than the new database.
                Configuration.database.SQLExector exec = new Configuration.database.SQLExector
                {
                    ExecutorPath = this.pg_psqlPath,
                    UserName = UserName,
                    Host = ServerName,
                    Port = Port,
                    DatabaseName = "template1",
                    Queries = new string[] { sql }
                };
                // The password is set before pg_hba.conf is replaced because the new file requires
                // md5 password logins.
                exec.Execute();

                // パスワードの設定に成功した場合
                File.Move(filepath, filebak);

                writer = new StreamWriter(filepath, false, Encoding.GetEncoding("Shift_JIS"));
                writer.Write("host    all         all         127.0.0.1/32          md5");
                writer.Close();
            }
            catch (Exception err)
            {
                // The writer is closed before the cleanup below so the new pg_hba.conf can be
                // deleted.
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
                // 生成したファイルを削除し、元のファイルに戻す
                if (File.Exists(filepath) && File.Exists(filebak))
                {
                    File.Delete(filepath);
                }
                if (File.Exists(filebak))
                {
                    File.Move(filebak, filepath);
                }
                // Wraps the failure with code INS0112 and keeps the cause as inner exception.
                throw new Exception("DBデータ設定の更新に失敗しました。[INS0112]", err);
            }
        }

        /// <summary>
        /// Grants the account named by UserName access to the pgsql tree under InstallPath;
        /// UserName and UserPass must both be non-empty.
        /// </summary>
        public void CreateUser()
        {
            logger.Info("アカウント追加:" + UserName);
            if (InstallPath == null || InstallPath.Equals(""))
            {
                throw new ApplicationException(
                    "インストールパスがセットされていません"
                );
            }
            if (UserName == null || UserName.Equals(""))
            {
                throw new ArgumentNullException("UserName");
            }
            if (UserPass == null || UserPass.Equals(""))
            {
                throw new ArgumentNullException("UserPass");
            }

            // PostgreSQL ユーザが参照、実行する権限を設定
            // アクセス権の NTFS チェック
            try
            {
                // DriveInfo is built from pg_Path, so the file-system type checked is that of the
                // drive holding the install.
                DriveInfo info = new DriveInfo(pg_Path);

                if (info.DriveFormat.ToUpper().Equals("NTFS"))
                {
                    logger.InfoFormat(
                        "{0} にアクセス権を設定します。アカウント名：{1}", pg_Path, UserName
                    );
                    ErrorGenerator.GetInstance().riseError(EnumError.SetAccessAuthority);
                    // Two calls are made in order on pg_Path: the first with option string "/E /T
                    // /D" and no permission value, then the second with "/E /T /G" and "R".
                    ConfigurationUtil.setAccessAuthority(pg_Path, "/E /T /D", UserName, null);
                    ConfigurationUtil.setAccessAuthority(pg_Path, "/E /T /G", UserName, "R");
                }
                else
                {
                    logger.InfoFormat(
                        "{0} は NTFS ではないのでアクセス権の設定を行いません。：{1}"
                        , info.Name, info.DriveFormat
                        );
                }
            }
            catch (Exception)
            {
                // Any failure in this block, including an unreadable drive, becomes one exception
                // naming the path and code 0202, without the original as inner exception.
                throw new Exception(
                    "" + pg_Path + " へのアクセス権の設定中にエラーがありました。[0202]"
                );
            }
        }

        /// <summary>
        /// Works depth first: it clears the directory, then its files, then recurses into each
        /// subdirectory. Setting Normal replaces every attribute, not only ReadOnly, on each entry
        /// that was read-only.
        /// </summary>
        private void RemoveReadonlyAttribute(DirectoryInfo dirInfo)
        {
            //頂点フォルダの属性を削除
            if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                dirInfo.Attributes = FileAttributes.Normal;

            //フォルダ内のすべてのファイルの属性を削除
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    fileInfo.Attributes = FileAttributes.Normal;
            }

            //再帰を使用し、サブフォルダ内のすべてのファイル及びディレクトリの属性を削除
            foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories())
            {
                RemoveReadonlyAttribute(subDirInfo);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first empty value found is reported. Unlike
        /// CreateDBData, this also requires DBDataPath and UserPass.
        /// </summary>
        protected void CheckParameter()
        {
            if (InstallPath == null || InstallPath.Equals("")) {
                throw new ApplicationException("インストールパスがセットされていません");
            }
            if (DBDataPath == null || DBDataPath.Equals("")) {
                throw new ArgumentNullException("DBDataPathがセットされていません");
            }
            if (UserName == null || UserName.Equals("")) {
                throw new ArgumentNullException("UserNameがセットされていません");
            }
            if (UserPass == null || UserPass.Equals("")) {
                throw new ArgumentNullException("UserPassがセットされていません");
            }
            if (ServerName == null || ServerName.Equals("")) {
                throw new ArgumentNullException("ServerNameがセットされていません");
            }
            if (Port == null || Port.Equals("")) {
                throw new ArgumentNullException("Portがセットされていません");
            }
        }

        /// <summary>
        /// Runs initdb with UTF8 encoding and no locale, on the data directory and with UserName as
        /// the cluster's initial user; both values are passed through ConfigurationUtil.quartStr.
        /// </summary>
        protected void ExecuteInitializeDB()
        {
            StringBuilder cmd = new StringBuilder();
            cmd.Append("-E UTF8 --no-locale");
            cmd.Append(" -D ").Append(ConfigurationUtil.quartStr(DBDataPath));
            cmd.Append(" -U ").Append(ConfigurationUtil.quartStr(UserName));

            var exec = new Common.ApplicationLauncher(pg_initDBPath, cmd.ToString());
            exec.IsConsoleRead = true;
            exec.ConsoleMessageReceived += new Common.ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            exec.exec();
        }

        /// <summary>
        /// SQLファイルを実行する
        /// </summary>
        /// <param name="filePath">SQLファイルのパス</param>
        public void execSQLFile(String filePath)
        {
            // Every option begins with a space, and only the file path is passed through quartStr.
            // With -q and -f, psql runs the file quietly against DBName.
            StringBuilder optionSb = new StringBuilder();
            optionSb.Append(" -U ").Append(UserName);
            optionSb.Append(" -h ").Append(ServerName);
            optionSb.Append(" -p ").Append(Port);
            optionSb.Append(" -d ").Append(DBName);
            optionSb.Append(" -q -f ").Append(ConfigurationUtil.quartStr(filePath));

            // The launcher is built with empty arguments, and the options are passed to exec
            // instead.
            var exec = new Common.ApplicationLauncher(pg_psqlPath, "");
            exec.IsConsoleRead = true;
            exec.ConsoleMessageReceived += new Common.ConsoleReadEventHandler(ConfigurationUtil.LogWriteHandler);
            exec.exec(optionSb.ToString());
        }

        /// <summary>
        /// SQLを実行する
        /// </summary>
        public void execSQL(string[] sql)
        {

            // Runs the statements against DBName as UserName, without passing a password.
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector
            {
                ExecutorPath = this.pg_psqlPath,
                UserName = UserName,
                Host = ServerName,
                Port = Port,
                DatabaseName = DBName,
                Queries = sql
            };
            exec.Execute();
        }
        /// <summary>
        /// SQLを実行する
        /// </summary>
        public void execSQLWithPassword(string[] sql)
        {
            // Same as execSQL, but also passes UserPass and UserHomePath to SQLExector.
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector
            {
                ExecutorPath = this.pg_psqlPath,
                UserName = UserName,
                Password = UserPass,
                Host = ServerName,
                Port = Port,
                DatabaseName = DBName,
                Queries = sql,
                UserHomePath = UserHomePath
            };
            exec.Execute();
        }
        /// <summary>
        /// SQLFileを実行する
        /// </summary>
        public void execSQLWithPassword(System.IO.FileInfo[] sqlFiles)
        {
            // The same connection settings as the password overload above, but it runs whole SQL
            // files instead of statement strings.
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector
            {
                ExecutorPath = this.pg_psqlPath,
                UserName = UserName,
                Password = UserPass,
                Host = ServerName,
                Port = Port,
                DatabaseName = DBName,
                SqlFiles = sqlFiles,
                UserHomePath = UserHomePath
            };
            exec.Execute();
        }
        /// <summary>
        /// CreateDBData uses this to add extensions; it returns the text from
        /// SQLExector.ExecuteQuery and passes no password.
        /// </summary>
        public string execQuery(string sql)
        {
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector();
            exec.ExecutorPath = this.pg_psqlPath;
            exec.UserName = UserName;
            exec.Host = ServerName;
            exec.Port = Port;
            exec.DatabaseName = DBName;
            exec.Queries = new String[] { sql };

            return exec.ExecuteQuery();
        }
        public string execQueryWithPassword(string sql)
        {
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector();
            exec.ExecutorPath = this.pg_psqlPath;
            exec.UserName = UserName;
            exec.Password = UserPass;
            exec.Host = ServerName;
            exec.Port = Port;
            exec.DatabaseName = DBName;
            exec.Queries = new String[] { sql };
            exec.UserHomePath = UserHomePath;
            return exec.ExecuteQuery();
        }
        public List<string[]> execQueryWithPasswordList(string sql)
        {
            // Passing null for both separators leaves SQLExector's own separator defaults in
            // place.
            return execQueryWithPasswordList(sql, null, null);
        }
        /// <summary>
        /// Each separator overrides the SQLExector default only when it is non-null; the rows come
        /// back from ExecuteQueryList.
        /// </summary>
        public List<string[]> execQueryWithPasswordList(string sql, string[] fieldSeparator, string[] recordSeparator)
        {
            Configuration.database.SQLExector exec = new Configuration.database.SQLExector();
            if (fieldSeparator != null)
            {
                exec.FieldSeparator = fieldSeparator;
            }
            if (recordSeparator != null)
            {
                exec.RecordSeparator = recordSeparator;
            }
            exec.ExecutorPath = this.pg_psqlPath;
            exec.UserName = UserName;
            exec.Password = UserPass;
            exec.Host = ServerName;
            exec.Port = Port;
            exec.DatabaseName = DBName;
            exec.Queries = new String[] { sql };
            exec.UserHomePath = UserHomePath;
            return exec.ExecuteQueryList();
        }

        public int execCommand(string cmd, string args, out string consoleOut)
        {
            // cmd is resolved relative to pg_Path; for example bin\pg_ctl.exe becomes
            // InstallPath\pgsql\bin\pg_ctl.exe. The using block disposes the launcher when the
            // method returns.
            using (var exec = new Common.ApplicationLauncher(Path.Combine(pg_Path, cmd))) {
                exec.IsConsoleRead = true;
                StringBuilder sb = new StringBuilder();
                // Standard output and error lines are both appended, since isError is ignored.
                exec.ConsoleMessageReceived += new Common.ConsoleReadEventHandler((proc, message, isError) => {
                    sb.AppendLine(message);
                });
                exec.start(args);
                // The method waits for the process to exit before reading the collected text and
                // the exit code.
                exec.waitForExit();

                consoleOut = sb.ToString();
                return exec.getExitCode();
            }
        }
    }
}
