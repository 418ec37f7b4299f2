/*
 * Upgrades an installed audit system from its recorded version. update() selects every public
 * method tagged UpdaterInf whose version is above the current one and runs them through reflection
 * in version order, starting or stopping the maintenance DB service as each tag asks. It then
 * saves the changed agent and viewer settings and rewrites the DB version file. A second set of
 * methods rebuilds the database: backupAllTables dumps tables to the temporary folder,
 * renameDBFolder moves the data and install folders aside, createNewDB builds a fresh instance,
 * restoreAllTables reloads the dumps and endDBUpdate deletes the leftovers. These steps share
 * tableList, sharetableList, createFileList and moveDirList on one instance, and Dispose uses what
 * moveDirList and createFileList still hold to move folders back and delete dumps.
 */
namespace Configuration
{
    using Common;
    using Configuration.database;
    using Layout.Setting;
    using Microsoft.Win32;
    using Bravolia.Audit;
    using Bravolia.Audit.Compression;
    using Bravolia.Audit.DB;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Holds the upgrade steps as methods tagged with UpdaterInf, each taking the agent and viewer
    /// settings so it can change them in memory, plus the DB rebuild helpers. Most state is per
    /// instance, but isResetMonitoringStatusExecuted and _updateTabNum are static and so stay set
    /// for the rest of the process across every Updater created.
    /// </summary>
    public class Updater : AbstConfiguration
    {
        /// <summary>
        /// Original DB folder path mapped to its "_bk" copy. An entry is added only after
        /// Directory.Move succeeded, so Dispose moves back only folders that were really moved, and
        /// endDBUpdate deletes only real copies.
        /// </summary>
        private Dictionary<string, string> moveDirList = new Dictionary<string, string>();
        /// <summary>
        /// Static, so once ResetMonitoringStatus has run in this process, every later call returns
        /// at once, whether it comes from another instance or from update3_0_1 after update3_0_0 in
        /// the same run.
        /// </summary>
        private static bool isResetMonitoringStatusExecuted = false;
        /// <summary>
        /// Dump file paths from backupAllTables; each path is added before its dump is attempted,
        /// so Dispose also deletes a partly written file when the dump failed.
        /// </summary>
        private List<string> createFileList = new List<string>();
        /// <summary>
        /// Starts with the five fixed tables to dump; backupAllTables appends every log table it
        /// selects, restoreAllTables removes those it restores in its first loop, and endDBUpdate
        /// deletes the dumps of what remains and clears it.
        /// </summary>
        private List<string> tableList = new List<string> { 
            "event_log_table", 
            "data_count_log", 
            "warn_obstacle_log",
            "warn_obstacle",
            "win_logon"
        };
        /// <summary>
        /// Type and number of each log table selected by backupAllTables; restoreAllTables
        /// recreates and reloads each one before the fixed tables, and endDBUpdate deletes their
        /// dumps.
        /// </summary>
        private List<EventLogTableBean> sharetableList = new List<EventLogTableBean>();
        /// <summary>
        /// Static cache of getUpdateTableNumbers; filled on the first call and returned unchanged
        /// afterwards, so the table type passed on that first call decides the rows for the whole
        /// process.
        /// </summary>
        private static List<string[]> _updateTabNum = null;
        /// <summary>
        /// When true, update() skips the PGroonga extension update and update3_0_0 skips altering
        /// each log table.
        /// </summary>
        public bool ExecDBUpdate;

        /// <summary>
        /// Empty body; when selected it still makes update() start the maintenance service before
        /// invoking it.
        /// </summary>
        [UpdaterInf(1, 0, 1, IsReboot=false, IsDBServerWorking=true)]
        public void update1_0_1(AgentSetting asetting, ViewerSetting vsetting)
        {
           
        }

        /// <summary>
        /// Sets both free-space warning thresholds to 1; the agent setting changes only in memory
        /// here and reaches disk when update() saves it after every selected step has succeeded.
        /// </summary>
        [UpdaterInf(1, 1, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update1_1_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("警告閾値変更");
            asetting.Warn_Data_Free_GB = 1;
            asetting.Warn_Arc_Free_GB = 1;
        }

        [UpdaterInf(1, 2, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update1_2_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("DBデータディレクトリのアクセス権を更新します");
            // Access rights on the DB data folder and on the temporary output folder are reset
            // before the PGroonga settings and the DDL are applied.
            ConfigurationUtil.setSecureAccessAuthority(DBDataPath);
            logger.Info("一時ファイル出力ディレクトリのアクセス権を更新します");
            ConfigurationUtil.setSecureAccessAuthority(TmpPath);
            setPGRoongaSetting(getDBInstaller());
            // The resource script is cut at every ';' and run one statement at a time with
            // skipIfExist true, so a CREATE INDEX, ADD COLUMN or CREATE TRIGGER that fails because
            // its object already exists is logged and skipped rather than ending the update.
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_1_2_0.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);
        }


        [UpdaterInf(2, 0, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update2_0_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("PGROONGAの設定を更新します");
            setPGRoongaSetting(getDBInstaller());
            logger.Info("古いスタートメニューショートカットを削除します");
            deleteShortcut("ユーザーマニュアル.lnk");
        }

        [UpdaterInf(2, 1, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update2_1_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.InfoFormat("event_log_table.data_statusの{0}より前のものを削除に移行します", ShiftEventTableNumber);
            string sqlBase = "update event_log_table set data_status={0} where table_number<{1}";
            // The status is written as its integer value and the threshold as a plain int straight
            // into the SQL text, so every event_log_table row numbered below ShiftEventTableNumber
            // gets the Delete status.
            string[] sql = new string[] { string.Format(sqlBase, (int)EventLogStatus.Delete, ShiftEventTableNumber) };
            this.updateDB(sql);
            logger.Info("古いOSSライセンス文書を削除します");
            deleteOssDir("postgresql-9.3.8");
            deleteOssDir("pgroonga-0.6.0");
        }

        /// <summary>
        /// Empty body, but IsPgrnUpdate makes update() run updatePGroonga once, before any step,
        /// whenever this version is selected and ExecDBUpdate is false.
        /// </summary>
        [UpdaterInf(2, 2, 0, IsReboot=false, IsDBServerWorking=true, IsPgrnUpdate=true)]
        public void update2_2_0(AgentSetting asetting, ViewerSetting vsetting)
        {
        }

        [UpdaterInf(3, 0, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update3_0_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("不要なpdbファイルを削除します");
            ConfigurationUtil.deleteFile(System.IO.Path.Combine(installPath, "Bravolia.Audit.pdb"));

            logger.Info("メール設定を更新します");
            // Report mail takes the old mail's send switch for both its sending and notifying
            // flags; the recipient moves over and is cleared from the old mail setting only when
            // one is set, so an empty recipient leaves ReportMail.to untouched.
            asetting.ReportMail.sendMail = asetting.Mail.sendMail;
            asetting.ReportMail.isSendNotifingMail = asetting.Mail.sendMail;
            if (!String.IsNullOrEmpty(asetting.Mail.to))
            {
                asetting.ReportMail.to = asetting.Mail.to;
                asetting.Mail.to = "";
            }

            logger.Info("DBファンクションを更新します");
            // The function DDL file is read from the folder of the running assembly, not from
            // installPath, and run as a file through the installer.
            string install_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            FileInfo[] file_functions_file = new FileInfo[] { 
                new FileInfo(Path.Combine(install_path, "VAudit_function.ddl"))
            };
            this.updateDB(file_functions_file);

            logger.Info("DB定義を更新します");
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_3_0_0.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);

            // Skipped when ExecDBUpdate is true; otherwise every ShareContentAccess log table
            // listed by getUpdateTableNumbers gets the group-names column and two PGroonga
            // indexes.
            if (!this.ExecDBUpdate)
            {
                logger.Info("各ログテーブルの定義を更新します");
                //群名取得用インデックスの追加
                string base_sql = "ALTER TABLE {0} ADD COLUMN subject_group_names text;";
                // Each statement keeps {0} as the table-name slot; updateLogTable fills it with
                // string.Format per table, so for a table named t the new index is t_group_names
                // on t.
                base_sql += "CREATE INDEX {0}_group_names ON {0} USING pgroonga (lower(subject_group_names)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');";

                //ドメインインデックスの更新
                base_sql += "DROP INDEX IF EXISTS {0}_domain_name;";
                base_sql += "CREATE INDEX {0}_domain_name ON {0} USING pgroonga (lower(subject_domain_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');";

                // Already-existing column and table errors are ignored per statement, so a rerun
                // over a table that already has the column still reaches the index statements; the
                // two index names are then flushed per table.
                this.updateLogTable(typeof(ShareContentAccess), base_sql.Split(new char[] { ';' }), new string[] { FailDBControleException.COLUMN_ALREADY_EXISTS, FailDBControleException.TABLE_ALREADY_EXISTS }, new string[] { "{0}_group_names", "{0}_domain_name" });
            }
            // Also called by update3_0_1; the static flag lets only the first of the two do the
            // work in one process.
            ResetMonitoringStatus();
        }

        /// <summary>
        /// Brings every ShareContentAccess log table into line with the monitoring tables:
        /// depending on its data status, a detection table is created for it and its monitoring
        /// status is written by primary key. Rows whose status is not named in the three branches
        /// below are left unchanged.
        /// </summary>
        private void ResetMonitoringStatus()
        {
            if (isResetMonitoringStatusExecuted)
            {
                logger.Debug("検知テーブル作成処理が実行済みなので何もしません");
                return;
            }
            else
            {
                isResetMonitoringStatusExecuted = true;
            }
            logger.Info("検知テーブルを作成します");
            // The table type is inserted by text replacement of @table_type as a single-quoted
            // literal; each returned row is read as status in column 0 and table number in column
            // 1.
            string sql = QueryEventLogTable.SelectStatusByTableType;
            sql = sql.Replace("@table_type", ConfigurationUtil.singleQuartStr(typeof(ShareContentAccess).FullName));

            var install = getDBInstaller();
            foreach (string[] strs in install.execQueryWithPasswordList(sql))
            {
                // Int32.Parse throws on a non-numeric status, which ends the loop and the update
                // step.
                var status = (EventLogTableDataStatus)Int32.Parse(strs[0]);
                string table_number = strs[1];

                string upquery = QueryEventLogTable.UpdateMonitorStatusByPrimaryKey;
                upquery = upquery.Replace("@table_type", ConfigurationUtil.singleQuartStr(typeof(ShareContentAccess).FullName));
                upquery = upquery.Replace("@table_number", ConfigurationUtil.singleQuartStr(table_number));

                // Exported or imported tables keep their own status as monitoring status. For a
                // row numbered "42", the detection table is named from MonitoringDetection's table
                // name plus "42".
                if (status == EventLogTableDataStatus.DATA_STATUS_EXPORTED || status == EventLogTableDataStatus.DATA_STATUS_IMPORTED)
                {
                    logger.Info("audit_share_" + table_number + "(ステータス:" + status.ToString() + ")の検知テーブルを作成します。");
                    createDetectTabel(table_number);
                    install.execQueryWithPassword(upquery.Replace("@monitoring_data_status", ConfigurationUtil.singleQuartStr(((int)status).ToString())));
                }
                else if (status == EventLogTableDataStatus.DATA_STATUS_FULL_EXPORTED_WORKING || status == EventLogTableDataStatus.DATA_STATUS_FULL_EXPORTED || status == EventLogTableDataStatus.DATA_STATUS_FILE_EXPORTED_WAIT)
                {
                    // Full-export, working and file-export-wait tables get a detection table, but
                    // their monitoring status is set to DELETED, not to their own status.
                    logger.Info("audit_share_" + table_number + "(ステータス:" + status.ToString() + ")の検知テーブルを作成します。");
                    createDetectTabel(table_number);
                    install.execQueryWithPassword(upquery.Replace("@monitoring_data_status", ConfigurationUtil.singleQuartStr(((int)EventLogTableDataStatus.DATA_STATUS_DELETED).ToString())));
                }
                else if (status == EventLogTableDataStatus.DATA_STATUS_DELETED)
                {
                    // Deleted tables get no detection table; only the monitoring status is
                    // written, and it is DELETED.
                    logger.Debug("audit_share_" + table_number + "はステータスが" + status.ToString() + "なので検知テーブル作成をスキップします。");
                    install.execQueryWithPassword(upquery.Replace("@monitoring_data_status", ConfigurationUtil.singleQuartStr(((int)status).ToString())));
                }
            }
        }

        /// <summary>
        /// Runs only the monitoring reset; if update3_0_0 already ran it in this process, the
        /// static flag makes this a no-op.
        /// </summary>
        [UpdaterInf(3, 0, 1, IsReboot=false, IsDBServerWorking=true)]
        public void update3_0_1(AgentSetting asetting, ViewerSetting vsetting)
        {
            ResetMonitoringStatus();
        }


        /// <summary>
        /// Declared before update3_0_4, but getUpdateMethods sorts by version, so 3.0.4 still runs
        /// first.
        /// </summary>
        [UpdaterInf(4, 1, 0, IsReboot=false, IsDBServerWorking=true, IsPgrnUpdate=true)]
        public void update4_1_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_4_1_0.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);
        }


        [UpdaterInf(3, 0, 4, IsReboot=false, IsDBServerWorking=true, IsPgrnUpdate=true)]
        public void update3_0_4(AgentSetting asetting, ViewerSetting vsetting)
        {
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_3_0_4.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);
        }

        /// <summary>
        /// Prunes the restoration setting's list of PGroonga tables to drop, then applies the 4.0.0
        /// DDL. Only a FailDBControleException is logged here, together with its SQL; it and every
        /// other error are rethrown.
        /// </summary>
        [UpdaterInf(4, 0, 0, IsReboot=false, IsDBServerWorking=true)]
        public void update4_0_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            string sql = QueryEventLogTable.SelectStatusByTableType;
            sql = sql.Replace("@table_type", ConfigurationUtil.singleQuartStr(typeof(ShareContentAccess).FullName));

            try
            {
                var install = getDBInstaller();

                var result = install.execQueryWithPasswordList(sql);

                string path = Path.Combine(installPath, "VVAULTAUDITRestoration.config");

                // The restoration setting is loaded from VVAULTAUDITRestoration.config in
                // installPath and saved back after pruning, even when nothing was removed.
                var rSetting = SettingManager.getInstance().loadSettingFile<RestorationSetting>(path);

                foreach (string[] strs in result)
                {
                    var status = (EventLogTableDataStatus)Int32.Parse(strs[0]);
                    int tblnum = int.Parse(strs[1]);

                    if (status.Equals(EventLogTableDataStatus.DATA_STATUS_DELETED))
                    {
                        // An entry is dropped when a ShareContentAccess table with the same number
                        // is now DELETED. Example: entries for numbers 5 and 7, with rows 5
                        // DELETED and 7 EXPORTED, leave only 7, so the count is 1 and the status
                        // stays as it was.
                        rSetting.PgrnDropTables.RemoveAll(
                        (rst) =>
                        {
                            return rst.TableNumber == tblnum && typeof(ShareContentAccess).FullName.Equals(rst.TableType);
                        });
                    }
                }

                // Only when no table is left to drop does the status become Ready and the
                // warn_obstacle rows with job_type 9 and ret_code -1 get deleted.
                if (rSetting.PgrnDropTables.Count == 0)
                {
                    rSetting.RestorationStatusEnum = RestorationStatus.Ready;
                    StringBuilder sb = new StringBuilder("delete from warn_obstacle where ");
                    sb.Append("job_type = ").Append(9);
                    sb.Append(" and ret_code = -1");
                    install.execSQLWithPassword(new string[] { sb.ToString() });
                }

                SettingManager.getInstance().saveSettingFile<RestorationSetting>(rSetting);

            }
            catch (FailDBControleException fde)
            {
                logger.Error("DBの処理に失敗しました。" + fde.ErrorSql, fde);
                throw;
            }


            logger.Info("DB定義を更新します");
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_4_0_0.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);

        }

        [UpdaterInf(4, 1, 4, IsReboot = false, IsDBServerWorking = true)]
        public void update4_1_4(AgentSetting asetting, ViewerSetting vsetting)
        {
            // IndexType 1 is stored in the agent setting before the script runs; restoreAllTables
            // also sets 1 and uses it to pick the full-text index SQL.
            asetting.Basic.IndexType = 1;
            string[] alter_sql = Configuration.Properties.Resources.VAudit_update_4_1_4.Split(new char[] { ';' });
            this.updateDB(true, alter_sql);
        }

        [UpdaterInf(4, 3, 0, IsReboot = false, IsDBServerWorking = true)]
        public void update4_3_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("アーカイブ自動削除条件変更");
            asetting.Basic.ArchiveDeleteCondition = ArchiveDeleteCondition.Month;
            
            //圧縮属性を設定
            logger.Info("一時ファイル保存先圧縮属性設定");
            // Turns on compression, with the standard option, for the temporary folder configured
            // in the agent setting.
            FileSystemCompression comp = FileSystemCompression.Create(asetting.Basic.Tmp_Dir);
            comp.Compress(true, CompressOption.STANDARD);
        }

        [UpdaterInf(4, 2, 0, IsReboot = false, IsDBServerWorking = true)]
        public void update4_2_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("DBファンクションを更新します");
            string install_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            FileInfo[] file_functions_file = new FileInfo[] { 
                new FileInfo(Path.Combine(install_path, "VAudit_function.ddl"))
            };
            this.updateDB(file_functions_file);
        }

        [UpdaterInf(4, 4, 0, IsReboot = false, IsDBServerWorking = false)]
        public void update4_4_0(AgentSetting asetting, ViewerSetting vsetting)
        {
            logger.Info("postgres.confの更新");
            DBInstaller install = this.getDBInstaller();
            // IsDBServerWorking is false, so update() stops the maintenance service before this
            // rewrites postgresql.conf in the data folder with the server name, port and the
            // installer's maxConnectionsCustom.
            ConfigurationUtil.SaveDBSettingsFile(Path.Combine(DBDataPath, "postgresql.conf"), ServerName, PortDatabase, install.maxConnectionsCustom);

            logger.Info("インデックス作成のタイムアウト値の更新");
            asetting.DB.CreatePgrnIndexCommandTimeout = 10800;
        }

        [UpdaterInf(4, 5, 3, IsReboot = false, IsDBServerWorking = false)]
        public void update4_5_3(AgentSetting asetting, ViewerSetting vsetting)
        {
            string oldpath = Path.Combine(asetting.DB.DB_Data_Dir, "CompleteMTWL.ves");
            // The file is looked up in the DB data folder from the agent setting; its absence is
            // only logged and is not an error.
            if (File.Exists(oldpath))
            {
                logger.Info(oldpath + "を削除します。");
                File.Delete(oldpath);
            }
            else
            {
                logger.Info(oldpath + "が見つかりませんでした。");
            }
        }

        /// <summary>
        /// Turns the single History.ves in the temporary folder, one folder path per non-blank
        /// line, into a chain: each listed folder's History.ves is deleted, and every folder after
        /// the first gets a new one holding the previous folder's path. Example: lines A, B, C
        /// leave A without a History.ves, B's holding A and C's holding B. The step then creates
        /// the inf folder and moves four .ves files into it.
        /// </summary>
        [UpdaterInf(4, 5, 4, IsReboot = false, IsDBServerWorking = false)]
        public void update4_5_4(AgentSetting asetting, ViewerSetting vsetting)
        {
            //履歴ファイルが存在するかチェック
            string oldpath = Path.Combine(asetting.Basic.Tmp_Dir, "History.ves");
            if (File.Exists(oldpath))
            {
                logger.Info("ファイルのコンバートを開始します　：　" + oldpath);
                string nextpath = null;
                IEnumerable<string> columLines = File.ReadLines(oldpath);
                // ToArray reads the whole file before the loop and so closes it; the loop deletes
                // and may rewrite History.ves files, including this one when the temporary folder
                // itself is listed.
                using (var enm = columLines.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray().AsEnumerable().GetEnumerator())
                {
                    while (enm.MoveNext())
                    {
                        string tempdir = enm.Current;
                        logger.Info("対象フォルダ　：　" + tempdir);

                        if (!Directory.Exists(tempdir))
                        {
                            // A listed folder that no longer exists aborts the step, after the
                            // earlier folders have already been rewritten.
                            throw new DirectoryNotFoundException("一時ファイル保存フォルダにアクセスできません：：" + tempdir);
                        }
                        string histFile = Path.Combine(tempdir, "History.ves");
                        File.Delete(histFile);
                        if (nextpath != null)
                        {
                            File.WriteAllLines(histFile, new string[] { nextpath });
                            logger.Info("ファイルを作成しました　：　" + histFile);
                        }
                        nextpath = tempdir;
                    }
                }

                // No non-blank lines means there is no folder history, so the old file is removed.
                if (nextpath == null)
                {
                    //履歴が無い場合は、新規インストールと同等
                    File.Delete(oldpath);
                }
            }
            else
            {
                logger.Info("ファイルが無かったので何もしません　：　" + oldpath);
            }

            //inf-Dir生成
            Installer inst = new Installer();
            // An Installer pointed at installPath creates the inf folder that the moves below
            // write into.
            inst.setInstallPath(installPath);
            inst.CreateInfDirectory();

            //inf-Dirにファイルを移動
            string inf = Path.Combine(installPath, "inf");
            logger.InfoFormat("{0}から{1}へvesファイルを移動", asetting.Basic.Tmp_Dir, inf);
            // Each of Complete, Bookmark, ELSetting and Group .ves is moved only when it is
            // present in the temporary folder; an existing copy in inf is deleted first because
            // File.Move throws when the destination exists.
            if (File.Exists(Path.Combine(asetting.Basic.Tmp_Dir, "Complete.ves")))
            {
                //同名があるかチェック。
                if (File.Exists(Path.Combine(inf, "Complete.ves")))
                {
                    logger.Info("既存ファイルを削除　：　" + "Complete.ves");
                    File.Delete(Path.Combine(inf, "Complete.ves"));
                }

                logger.Info("ファイルを移動　：　" + "Complete.ves");
                File.Move(Path.Combine(asetting.Basic.Tmp_Dir, "Complete.ves"), Path.Combine(inf, "Complete.ves"));
            }

            if (File.Exists(Path.Combine(asetting.Basic.Tmp_Dir, "Bookmark.ves")))
            {
                //同名があるかチェック。
                if (File.Exists(Path.Combine(inf, "Bookmark.ves")))
                {
                    logger.Info("既存ファイルを削除　：　" + "Bookmark.ves");
                    File.Delete(Path.Combine(inf, "Bookmark.ves"));
                }

                logger.Info("ファイルを移動　：　" + "Bookmark.ves");
                File.Move(Path.Combine(asetting.Basic.Tmp_Dir, "Bookmark.ves"), Path.Combine(inf, "Bookmark.ves"));
            }

            if (File.Exists(Path.Combine(asetting.Basic.Tmp_Dir, "ELSetting.ves")))
            {
                //同名があるかチェック。
                if (File.Exists(Path.Combine(inf, "ELSetting.ves")))
                {
                    logger.Info("既存ファイルを削除　：　" + "ELSetting.ves");
                    File.Delete(Path.Combine(inf, "ELSetting.ves"));
                }
                logger.Info("ファイルを移動　：　" + "ELSetting.ves");
                File.Move(Path.Combine(asetting.Basic.Tmp_Dir, "ELSetting.ves"), Path.Combine(inf, "ELSetting.ves"));
            }

            if (File.Exists(Path.Combine(asetting.Basic.Tmp_Dir, "Group.ves")))
            {
                //同名があるかチェック。
                if (File.Exists(Path.Combine(inf, "Group.ves")))
                {
                    logger.Info("既存ファイルを削除　：　" + "Group.ves");
                    File.Delete(Path.Combine(inf, "Group.ves"));
                }
                logger.Info("ファイルを移動　：　" + "Group.ves");
                File.Move(Path.Combine(asetting.Basic.Tmp_Dir, "Group.ves"), Path.Combine(inf, "Group.ves"));
            }
        }

        [UpdaterInf(4, 5, 6, IsReboot = false, IsDBServerWorking = false)]
        public void update4_5_6(AgentSetting asetting, ViewerSetting vsetting)
        {
            asetting.Basic.CSVFilePrefix = "AUDIT";
        }

        [UpdaterInf(4, 5, 8, IsReboot = false, IsDBServerWorking = true)]
        public void update4_5_8(AgentSetting asetting, ViewerSetting vsetting)
        {
            // Archive maintenance and automatic CSV output are switched on only when an archive
            // folder or a CSV output path is configured; the two Enable flags are set to true in
            // every case.
            asetting.Basic.Arc_Maintenance_Exec = !String.IsNullOrEmpty(asetting.Basic.Arc_Dir);
            asetting.Basic.EnableAutoArchive = true;
            asetting.Basic.IsAutoCSVOutput = !String.IsNullOrEmpty(asetting.Basic.CSVOutputPath);
            asetting.Basic.EnableAutoCSVOut = true;
            string script = Configuration.Properties.Resources.VAudit_update_4_5_8;
            // The whole script is passed as one query, so the already-exists check in
            // getExistErrorCode looks only at its first statement, because ^ in those patterns
            // anchors to the start of the string.
            updateDB(true, script);
        }

        [UpdaterInf(4, 5, 9, IsReboot = false, IsDBServerWorking = true)]
        public void update4_5_9(AgentSetting asetting, ViewerSetting vsetting)
        {
            string script = Configuration.Properties.Resources.VAudit_update_4_5_9;
            updateDB(true, script);
        }

        protected override string getConfigName()
        {
            return "アップデート";
        }

        protected override void setErrorMode(string errNames)
        {
            // Every "U_" in the list is removed, so "U_Dispose,U_SaveAgentSettings" becomes
            // "Dispose,SaveAgentSettings" before the names reach the error generator.
            ErrorGenerator.GetInstance().setErrorMode(errNames.Replace("U_", ""));
        }

        /// <summary>
        /// True when the start-menu shortcut folder has the Hidden attribute set.
        /// </summary>
        public bool IsStartMenuHidden
        {
            get
            {
                DirectoryInfo di = this.getShortcutDir();
                return (di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            }
        }

        /// <summary>
        /// Runs the selected steps in ascending version order, then saves both settings files and
        /// rewrites the version file. Returns true when any step that ran has IsReboot set. A step
        /// that throws ends the run before either settings file is saved, and the finally block
        /// stops the maintenance service on every exit.
        /// </summary>
        public bool update()
        {
            try
            {
                logger.InfoFormat("アップデート実行::{0}", CurrentVersion.Trim());
                SettingManager instance = SettingManager.getInstance();
                AgentSetting asetting = instance.getSetting<AgentSetting>();
                ViewerSetting vsetting = instance.getSetting<ViewerSetting>();
                int[] vernum = getCurrentVersionNum();
                logger.DebugFormat("ver:{0}.{1}.{2}", vernum[0], vernum[1], vernum[2]);
                bool is_reboot = false;
                SortedDictionary<UpdaterInfAttribute, MethodInfo> upmi = this.getUpdateMethods(vernum);
                // The PGroonga extension update runs once, ahead of all steps, if any selected
                // step has IsPgrnUpdate and ExecDBUpdate is false.
                if (upmi.Keys.Any<UpdaterInfAttribute>(attr => attr.IsPgrnUpdate) && !this.ExecDBUpdate)
                {
                    this.updatePGroonga();
                }
                foreach (KeyValuePair<UpdaterInfAttribute, MethodInfo> kv in upmi)
                {
                    int[] vern = kv.Key.getVersion();
                    string v = string.Format("{0}.{1}.{2}", vern[0], vern[1], vern[2]);
                    logger.Info("アップデート処理開始：" + v);
                    // Each step sets the service state itself, so a step with IsDBServerWorking
                    // false starts with the database stopped even if the previous step needed it
                    // running.
                    if (kv.Key.IsDBServerWorking)
                    {
                        startService(SERVICE_ID_MAINTENANCE);
                    }
                    else
                    {
                        stopService(SERVICE_ID_MAINTENANCE);
                    }
                    try
                    {
                        // Both settings objects are shared by all steps, so a later step sees the
                        // changes made by earlier ones.
                        kv.Value.Invoke(this, new object[] { asetting, vsetting });
                    }
                    catch (TargetInvocationException tie)
                    {
                        // Reflection wraps a step's exception; its inner message is rethrown with
                        // the step's version and the code INS0003, keeping the inner exception as
                        // the cause.
                        throw new Exception(string.Format("{3} バージョン：{0}.{1}.{2}[INS0003]", vern[0], vern[1], vern[2], tie.InnerException.Message), tie.InnerException);
                    }
                    is_reboot |= kv.Key.IsReboot;
                }
                try
                {
                    logger.Info("エージェントサービスの設定ファイルの更新");
                    // riseError is called inside the try, so an error it raises is reported the
                    // same way as a failed save, as INS0123 with the cause kept.
                    ErrorGenerator.GetInstance().riseError(EnumError.SaveAgentSettings);
                    instance.saveSettingFile<AgentSetting>(AgentService_exeConfigPath, asetting);
                }
                catch (Exception e)
                {
                    throw new Exception("エージェントサービスの設定ファイルの更新に失敗しました。[INS0123]", e);
                }
                try
                {
                    logger.Info("VVAULT AUDIT Viewerの設定ファイルの更新");
                    ErrorGenerator.GetInstance().riseError(EnumError.SaveViewerSettings);
                    instance.saveSettingFile<ViewerSetting>(Viewer_exeConfigPath, vsetting);
                }
                catch (Exception e)
                {
                    throw new Exception("VVAULT AUDIT Viewerの設定ファイルの更新に失敗しました。[INS0124]", e);
                }
                try
                {
                    // The conf folder under the DB data path is created if missing before
                    // resetDBVersionFile writes the version file there; any failure becomes
                    // INS0131.
                    if (!Directory.Exists(DBDataConfPath))
                    {
                        logger.InfoFormat("メインＤＢに設定ファイル管理ディレクトリを作成：{0}", DBDataConfPath);
                        Directory.CreateDirectory(DBDataConfPath);
                    }
                    logger.InfoFormat("メインＤＢバージョンファイルを出力：{0}", Path.Combine(DBDataConfPath, VERSION_FILE_NAME));
                    this.resetDBVersionFile(DBDataConfPath);
                }
                catch (Exception e)
                {
                    throw new Exception("バージョンファイルの更新に失敗しました。[INS0131]", e);
                }
                return is_reboot;
            }
            catch (Exception e)
            {
                // Every error, including the wrapped ones above, is logged here once and rethrown
                // unchanged.
                logger.Error("アップデートエラー", e);
                throw;
            }
            finally
            {
                // Stops the maintenance service on success and on failure alike, after the return
                // value is already fixed.
                stopService(SERVICE_ID_MAINTENANCE);
            }
        }


        /// <summary>
        /// Collects the public methods of this type whose UpdaterInf version is above vernum, keyed
        /// by the attribute in a SortedDictionary ordered by VersionComp. A selected method whose
        /// parameters are not exactly AgentSetting then ViewerSetting, or two selected methods with
        /// the same version, throw a program-error Exception. GetMethods returns only public
        /// methods, so a private tagged method is never selected.
        /// </summary>
        public SortedDictionary<UpdaterInfAttribute, MethodInfo> getUpdateMethods(int[] vernum)
        {
            MethodInfo[] mis = GetType().GetMethods();
            SortedDictionary<UpdaterInfAttribute, MethodInfo> act_mi = new SortedDictionary<UpdaterInfAttribute, MethodInfo>(new VersionComp());
            foreach (MethodInfo mi in mis)
            {
                UpdaterInfAttribute attr = mi.GetCustomAttribute<UpdaterInfAttribute>();
                // isVerUp(vernum, v) is true only when Utility.Compare puts vernum before v; a
                // method at exactly the current version gives 0 and is skipped, the same 0 that
                // makes Add below reject duplicates.
                if ((attr != null) && isVerUp(vernum, attr.getVersion()))
                {
                    ParameterInfo[] pis = mi.GetParameters();
                    if (pis.Length != 2 || !pis[0].ParameterType.Equals(typeof(AgentSetting)) || !pis[1].ParameterType.Equals(typeof(ViewerSetting)))
                    {
                        throw new Exception("【プログラムエラー】:アップデートメソッドの引数は{AgentSetting, ViewerSetting}にして下さい。" + mi.Name);
                    }
                    try
                    {
                        // SortedDictionary.Add throws ArgumentException when VersionComp finds an
                        // equal key; that is turned here into the duplicate-version message.
                        act_mi.Add(attr, mi);
                    }
                    catch (ArgumentException)
                    {
                        throw new Exception("【プログラムエラー】UpdaterInf属性のバージョン番号が重複しています:" + mi.Name);
                    }
                }
            }
            return act_mi;
        }

        /// <summary>
        /// params lets callers write isVerUp(current, 1, 2, 0); the result is true when i1 sorts
        /// strictly before i2.
        /// </summary>
        private static bool isVerUp(int[] i1, params int[] i2)
        {
            return (Utility.Compare(i1, i2) < 0);
        }

 
        /// <summary>
        /// Waits up to timeoutSec for both exe config files to exist and to open for read-write
        /// while letting others read. Each file that opens is dropped from the list; missing or
        /// locked files are retried after a 5000 ms pause. Example: with timeoutSec 12, passes
        /// start near 0, 5 and 10 seconds, and after the third sleep 15 seconds have passed, so the
        /// loop ends. A timeoutSec of 0 or less checks nothing and returns false.
        /// </summary>
        public bool checkSettingFiles(int timeoutSec)
        {
            logger.InfoFormat("設定ファイルチェック::{0}", timeoutSec);
            List<String> confFileList = new List<String> { AgentService_exeConfigPath, Viewer_exeConfigPath};
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalSeconds < timeoutSec)
            {
                // Iterates over a copy because files are removed from confFileList inside the
                // loop.
                foreach (string s in new List<string>(confFileList))
                {
                    logger.DebugFormat("ファイルチェック：{0}", s);
                    if (File.Exists(s))
                    {
                        try
                        {
                            // The stream is opened only to test access and is closed at once; any
                            // open failure, such as a sharing violation, is logged at debug level
                            // and retried on the next pass.
                            new FileStream(s, FileMode.Open, FileAccess.ReadWrite, FileShare.Read).Close();
                            confFileList.Remove(s);
                            continue;
                        }
                        catch (Exception e)
                        {
                            logger.Debug("Open失敗：" + s, e);
                            continue;
                        }
                    }
                    else
                    {
                        logger.InfoFormat("ファイルが見つかりません：{0}", s);
                    }
                }
                // Leaves as soon as every file has opened, skipping the sleep.
                if (confFileList.Count == 0)
                {
                    break;
                }
                Thread.Sleep(5000);
            }
            foreach (string s in confFileList)
            {
                logger.WarnFormat("ファイルを開けませんでした：{0}", s);
            }
            return (confFileList.Count == 0);
        }

        /// <summary>
        /// Sets the existing maintenance service to on-demand start, or creates it when it is not
        /// installed; any failure is logged and rethrown as INS0127.
        /// </summary>
        public void enableMaintService()
        {
            logger.Info("メンテナンスサービスを有効化します");
            try
            {
                if (ConfigurationUtil.isServiceExist(SERVICE_ID_MAINTENANCE))
                {
                    ChangeServiceDemand(SERVICE_ID_MAINTENANCE);
                }
                else
                {
                    CreateMaintService();
                }
            }
            catch (Exception e)
            {
                logger.Error("メンテナンスサービスの有効化に失敗しました。[INS0127]", e);
                throw new Exception("メンテナンスサービスの有効化に失敗しました。[INS0127]", e);
            }
        }

        public void disableMaintService()
        {
            logger.Info("メンテナンスサービスを無効化します");
            try
            {
                // Any failure to disable the service is logged and rethrown as INS0128.
                ChangeServiceDisabled(SERVICE_ID_MAINTENANCE);
            }
            catch (Exception e)
            {
                logger.Error("メンテナンスサービスの無効化に失敗しました。[INS0128]", e);
                throw new Exception("メンテナンスサービスの無効化に失敗しました。[INS0128]", e);
            }
        }

        /// <summary>
        /// Returns the rows of SelectToUpdate for the given type, with its full name inserted as a
        /// quoted literal; updateLogTable reads column 0 of each row as the table number.
        /// </summary>
        public List<string[]> getUpdateTableNumbers(Type table_type)
        {
            if (_updateTabNum == null)
            {
                logger.Debug("ログテーブル番号一覧取得開始");
                string sql = QueryEventLogTable.SelectToUpdate.Replace("@table_type", "'" + table_type.FullName + "'");
                _updateTabNum = getDBInstaller().execQueryWithPasswordList(sql);
                logger.Info("ログテーブル番号一覧取得：" + _updateTabNum.Count);
            }
            return _updateTabNum;
        }

        /// <summary>
        /// For each table number, builds the table name from the type and number, runs each
        /// statement with {0} replaced by that name, and then flushes the named PGroonga indexes of
        /// that table. A single database-level flush follows after all tables. An error code not in
        /// ignoreErrCode stops the whole run, leaving the earlier tables already altered.
        /// </summary>
        public void updateLogTable(Type table_type, string[] base_sql, string[] ignoreErrCode, string[] groongaIndexNames)
        {
            var numbers = getUpdateTableNumbers(table_type);
            var install = getDBInstaller();
            foreach (string[] table_ids in numbers)
            {
                string table_name = Bravolia.Audit.DB.DBQueryUtil.getTableName(table_type.FullName, table_ids[0]);
                logger.Info("テーブル更新開始：" + table_name);
                foreach (string sqlBase in base_sql)
                {
                    try
                    {
                        install.execSQLWithPassword(new string[] { string.Format(sqlBase, table_name) });
                    }
                    catch (FailDBControleException fde)
                    {
                        // An ignored error skips only this statement; the following statements for
                        // the same table still run.
                        if (ignoreErrCode.Contains(fde.ErrorCode))
                        {
                            logger.WarnFormat("{1}テーブルの更新でエラー[{0}]が発生しましたが無視します", fde.ErrorCode, table_name);
                            continue;
                        }
                        throw;
                    }
                }
                // Passing null for groongaIndexNames skips the per-table flush but not the final
                // database flush.
                if (groongaIndexNames != null)
                {
                    flushGroongaTable(install, table_name, groongaIndexNames);
                }
            }
            flushGroongaDB(install);
        }

        /// <summary>
        /// For each index name pattern, formats it with the table name, asks PGroonga for the
        /// Groonga table behind that index and flushes it and its lexicon with io_flush. Example:
        /// "{0}_domain_name" with table t becomes t_domain_name. An index unknown to PGroonga
        /// returns an empty name and throws ArgumentException, which stops the remaining indexes
        /// from being flushed.
        /// </summary>
        private void flushGroongaTable(AbstDBInstaller db, string table_name, string[] groongaIndexNames)
        {
            foreach (string indexName in groongaIndexNames)
            {
                string index_name = string.Format(indexName, table_name);
                String pgn_table_name = db.execQueryWithPassword("SELECT pgroonga.table_name('" + index_name + "') :: varchar");

                if (string.IsNullOrEmpty(pgn_table_name))
                {
                    throw new ArgumentException("PGROONGAのインデックスではないか、既に削除されている", indexName);
                }

                logger.InfoFormat("PGROONGA IO確定：{0}({1})", index_name, pgn_table_name);
                // インデックスをフラッシュする
                //※pgroonga.flush()は遅いので、groonga の io_flush を指定。
                db.execSQLWithPassword(new string[] { "SELECT pgroonga.command('io_flush --target_name " + pgn_table_name + "');" });

                // The lexicon name is derived from the source table name, so a result of
                // "Sources123" gives "Lexicon123_0".
                string lex_name = pgn_table_name.Replace("Sources", "Lexicon") + "_0";
                db.execSQLWithPassword(new string[] { "SELECT pgroonga.command('io_flush --target_name " + lex_name + "');" });
            }
        }

        /// <summary>
        /// With recursion turned off, only the database object itself is flushed; the per-table
        /// flushes in flushGroongaTable cover the indexes.
        /// </summary>
        private void flushGroongaDB(AbstDBInstaller db)
        {
            db.execSQLWithPassword(new string[] { "SELECT pgroonga.command('io_flush --recursive no');" });
        }

        /// <summary>
        /// Starts the maintenance service, updates the extension and stops the service again; if
        /// the ALTER fails, the stop here is skipped, but the finally block in update() stops it.
        /// </summary>
        private void updatePGroonga()
        {
            logger.InfoFormat("Pgroongaのアップデートを実行します");
            startService(SERVICE_ID_MAINTENANCE);
            updateDB(new string[] { "ALTER EXTENSION pgroonga UPDATE;" });
            stopService(SERVICE_ID_MAINTENANCE);
        }

        /// <summary>
        /// With skipIfExist, runs each statement in its own call and ignores a failure only when
        /// its error code equals the one getExistErrorCode maps for that statement; any other
        /// failure is rethrown and stops the remaining statements. Without it, all statements go to
        /// the params overload in one call.
        /// </summary>
        public void updateDB(bool skipIfExist, params string[] alter_sql)
        {
            if (skipIfExist)
            {
                DBInstaller install = this.getDBInstaller();
                logger.Info("DDLを更新します。重複時のエラーは無視します。");

                foreach (string query in alter_sql)
                {
                    // Example: " CREATE UNIQUE INDEX x ON t (c)" matches the index pattern and
                    // yields TABLE_ALREADY_EXISTS, while "UPDATE t SET c=1" yields "", so none of
                    // its errors are ignored.
                    string eCode = getExistErrorCode(query);
                    try
                    {
                        install.execSQLWithPassword(new string[] { query });
                    }
                    catch (FailDBControleException e)
                    {
                        if (!String.IsNullOrWhiteSpace(eCode) && e.ErrorCode.Equals(eCode))
                        {
                            logger.WarnFormat("次のクエリーでエラー[{0}]が発生しましたが無視します。: {1}", e.ErrorCode, query);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                return;
            }
            this.updateDB(alter_sql);
        }

        /// <summary>
        /// Runs all statements through one execSQLWithPassword call with no errors ignored.
        /// </summary>
        public void updateDB(params string[] alter_sql)
        {
            DBInstaller install = this.getDBInstaller();
            logger.Info("DDLを更新します。");
            install.execSQLWithPassword(alter_sql);
        }

        public void updateDB(FileInfo[] sqlFiles)
        {
            DBInstaller install = this.getDBInstaller();
            logger.Info("DDLを更新します。");
            // The SQL files are handed to the installer as they are; update3_0_0 and update4_2_0
            // use this for the function DDL.
            install.execSQLWithPassword(sqlFiles);
        }

        /// <summary>
        /// Creates the detection table for one log table number from MonitoringDetection's
        /// CreateSQL, with the table name plus number filled into {0}. The statements are split at
        /// ';' and sent together. Only a TABLE_ALREADY_EXISTS error is ignored, so rerunning for an
        /// existing number is allowed; other errors are rethrown.
        /// </summary>
        public void createDetectTabel(string table_number)
        {
            var ttattr = DBQueryUtil.getTable(typeof(MonitoringDetection));
            var cSqls = String.Format(ttattr.tattr.CreateSQL, ttattr.tattr.Name + table_number).Split(new char[] { ';' });

            var install = getDBInstaller();

            try
            {
                install.execSQLWithPassword(cSqls);
            }
            catch (FailDBControleException fde)
            {
                if (!fde.ErrorCode.Equals(FailDBControleException.TABLE_ALREADY_EXISTS))
                {
                    throw;
                }
            }

        }



        /// <summary>
        /// Maps a statement-prefix pattern to the error code that means its object already exists;
        /// the patterns are matched case-insensitively and anchored to the start of the statement.
        /// The ADD COLUMN pattern needs a plain word as the table name, so a name containing a dot
        /// does not match.
        /// </summary>
        public static Dictionary<string, string> errtable = new Dictionary<string, string>()
        {
            {"^\\s*CREATE\\s*(UNIQUE\\s*)*INDEX\\s",FailDBControleException.TABLE_ALREADY_EXISTS},
            {"^\\s*ALTER\\s*TABLE\\s*\\w+\\s*ADD\\s*COLUMN\\s",FailDBControleException.COLUMN_ALREADY_EXISTS},
            {"^\\s*CREATE\\s*TRIGGER\\s",FailDBControleException.OBJECT_ALREADY_EXISTS}
        };


        /// <summary>
        /// Checks every pattern and returns the code of the last one that matches, or "" if none
        /// does.
        /// </summary>
        public static string getExistErrorCode(string query)
        {
            string s = "";
            foreach (string r in errtable.Keys)
            {
                if (Regex.IsMatch(query, r, RegexOptions.IgnoreCase))
                {
                    s = errtable[r];
                }
            }
            return s;
        }

        /// <summary>
        /// Starting the DB here means starting the maintenance service; createNewDB calls this
        /// after installing the DB service.
        /// </summary>
        public override void startDBService()
        {
            startService(SERVICE_ID_MAINTENANCE);
        }


        /// <summary>
        /// Stores the password in the cached agent setting and takes its plane form as UserPass;
        /// only the cache is updated, not the settings file.
        /// </summary>
        public override void setUserPass(string pass)
        {
            try
            {
                var setting = SettingManager.getInstance().getSetting<AgentSetting>();
                setting.DB.password = pass;
                this.UserPass = setting.DB.planePassword;
                SettingManager.getInstance().updateOnlyCache<AgentSetting>(setting);
            }
            catch (Exception)//アンインストールで取得出来ないので
            {
                base.setUserPass(pass);
            }
        }

        private int ShiftEventTableNumber
        {
            // Table number of the reference day computed from now, the install day of week and an
            // offset of -2. Install_DOW is parsed as an int and cast to DayOfWeek, so "1" means
            // Monday; a non-numeric value throws FormatException.
            get { return QueryEventLogTable.createTableNumberCurrent(EventLogUtil.getReferenceDay(DateTime.Now, (DayOfWeek)int.Parse(Install_DOW), -2)); }
        }

        /// <summary>
        /// Counts log tables below ShiftEventTableNumber that are exported and have arc_flag at
        /// most NOARCHIVED; the count comes back as text and is parsed, and any error is logged and
        /// rethrown.
        /// </summary>
        public int getVanishTableCount()
        {
            try
            {
                var install = this.getDBInstaller();
                var numsql = "select count(*) from event_log_table where table_number<{0} and data_status={1} and arc_flag<={2}";
                logger.Info("sql::" + numsql);
                var numstr = install.execQueryWithPassword(String.Format(numsql, this.ShiftEventTableNumber, (int)EventLogTableDataStatus.DATA_STATUS_EXPORTED, (int)DBTool.ArchCommonResult.NOARCHIVED));
                logger.Info("num::" + numstr);
                return int.Parse(numstr);

            }
            catch (Exception e)
            {
                logger.Error("移行対象テーブル数の取得に失敗", e);
                throw;
            }

        }

        /// <summary>
        /// バックアップ対象テーブルすべてをバックアップします。
        /// </summary>
        public void backupAllTables()
        {
            // Dumps every name in tableList to Tmp_Dir as name.dmp, after appending the log tables
            // picked by the query below. A failed dump ends the method, except for win_logon when
            // the current version is below 1.2.0.
            logger.Info("DBバックアップ開始");

            //最新のログテーブルをバックアップに追加
            try
            {
                var install = this.getDBInstaller();
                // The query selects tables with data_status OK, plus tables from the shift number
                // onward that are not deleted. Each one is added both to the dump list and to
                // sharetableList.
                var tsql = "select table_type,table_number from event_log_table where data_status={0} or (table_number>={1} and data_status!={2})";
                foreach (var table in install.execQueryWithPasswordList(
                    string.Format(tsql, (int)EventLogStatus.OK, this.ShiftEventTableNumber, (int)EventLogTableDataStatus.DATA_STATUS_DELETED)))
                {

                    // tableList gets the physical table name built from type and number, and
                    // sharetableList keeps the same pair, so restoreAllTables can find the dump
                    // again as name.dmp.
                    tableList.Add(DBQueryUtil.getTableName(table[0], table[1]));
                    sharetableList.Add(new EventLogTableBean()
                    {
                        table_type = table[0],
                        table_number = Int32.Parse(table[1])
                    });
                }


                ErrorGenerator.GetInstance().riseError(EnumError.DBUpBackUpTable);
            }
            catch (Exception e)
            {
                logger.Error("最新データテーブルの抽出中にエラーが発生しました。[UDB0002]", e);
                // The thrown exception carries only the code UDB0002; the cause is written only to
                // the log.
                throw new Exception("DBのバックアップ中に予期しないエラーが発生しました。[UDB0002]");
            }

            AgentSetting asetting = SettingManager.getInstance().getSetting<AgentSetting>();
            string logpath = Path.Combine(this.LogDirPath, "dmp.log");
            foreach (string table in tableList)
            {
                string dumppath = Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp");
                // Recorded before the dump, so Dispose removes the file whatever happens next.
                createFileList.Add(dumppath);
                if (!PgCtrl.backupTable(asetting.DB, table, dumppath, logpath, 9))
                {
                    // isVerUp(current, 1, 2, 0) is true when the installed version is below 1.2.0;
                    // only then is a failed win_logon dump skipped.
                    if (table.Equals("win_logon") && isVerUp(getCurrentVersionNum(), 1, 2, 0))
                    {
                        logger.Info("win_logonテーブルは未だ作られていないので無視します。");
                        continue;
                    }
                    logger.Error(table + "テーブルのバックアップに失敗しました。[UDB0001]");
                    throw new Exception("テーブルのバックアップに失敗しました。[UDB0001]");
                }
                logger.Info(table + "テーブルのバックアップ完了。");
            }

        }

        /// <summary>
        /// バックアップ対象テーブルすべてをリストアします。
        /// </summary>
        public void restoreAllTables()
        {
            // Restores in two passes: first each log table from sharetableList is recreated with
            // its full-text index and reloaded, then every name left in tableList is reloaded from
            // its dump. Any failure throws with a UDB code and stops the restore.
            logger.Info("DBリストア開始");
            AgentSetting asetting = SettingManager.getInstance().getSetting<AgentSetting>();
            string logpath = Path.Combine(this.LogDirPath, "dmp.log");

            // Sets IndexType 1 on the cached agent setting, so the full-text index SQL is taken
            // from CreateFTSindex[1].
            asetting.Basic.IndexType = 1;
            //検知テーブルを作成してリストア
            foreach (EventLogTableBean tb in sharetableList)
            {
                string ntable = null;
                //テーブルがなければ作る。
                try
                {
                    // The table class is looked up by its stored full name in the assembly that
                    // holds AuditEvent.
                    var tattr = DBQueryUtil.getTable(Assembly.GetAssembly(typeof(AuditEvent)).GetType(tb.table_type));

                    ntable = tb.getTableName();

                    string sqleng = "";

                    if (tattr.tattr.CreateFTSindex != null)
                    {
                        sqleng = tattr.tattr.CreateFTSindex[asetting.Basic.IndexType];
                    }

                    // CreateSQL and the chosen index SQL are joined, {0} is replaced with the
                    // table name, and the result goes through the params overload as one
                    // statement.
                    this.updateDB(String.Format(tattr.tattr.CreateSQL+ sqleng, ntable));
                    // Flushes the new table's QueryAuditShare.FTSIndexName indexes right after
                    // creation, before the data is loaded.
                    flushGroongaTable(getDBInstaller(), ntable, QueryAuditShare.FTSIndexName);

                    ErrorGenerator.GetInstance().riseError(EnumError.DBUpRestoreTable);

                }
                catch (Exception e)
                {
                    logger.Error(tb.table_type + "," + tb.table_number + "テーブルの作成に失敗しました。[UDB0151]", e);
                    throw new Exception( "テーブルの作成に失敗しました。[UDB0151]");
                }

                string dumppath = Path.Combine(asetting.Basic.Tmp_Dir, ntable + ".dmp");

                //リストア対象のファイルが無ければException
                if (!File.Exists(dumppath))
                {
                    logger.Error(ntable + "テーブルのバックアップファイルが見つかりません。[UDB0102]");
                    throw new Exception("テーブルのバックアップファイルが見つかりません。[UDB0102]");
                }

                // The extra true argument is passed only for these recreated tables; the fixed
                // tables below restore without it.
                if (!PgCtrl.restoreTable(asetting.DB, dumppath, logpath, null, true))
                {
                    logger.Error(ntable + "テーブルのリストアに失敗しました。[UDB0101]");
                    throw new Exception("テーブルのリストアに失敗しました。[UDB0101]");
                }
                logger.Info(ntable + "テーブルのリストア完了。");

                // Removing the name here keeps the second loop from restoring it again; this
                // relies on getTableName matching the name that DBQueryUtil.getTableName built
                // during backup.
                tableList.Remove(ntable);
            }

 
            // One database-level PGroonga flush after all log tables are loaded.
            flushGroongaDB(getDBInstaller());

            //残っているテーブルをすべてリストア。上であれば、検知。なければ新規
            foreach (String table in tableList)
            {
                string dumppath = Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp");

                //リストア対象のファイルが無ければ
                if (!File.Exists(dumppath))
                {
                    // A missing win_logon dump is allowed only below 1.2.0; every other missing
                    // dump throws UDB0102.
                    if (table.Equals("win_logon") && isVerUp(getCurrentVersionNum(), 1, 2, 0))
                    {
                        logger.Debug("win_logonテーブルはアップデート時に作成されます。");
                        continue;
                    }
                    logger.Error(table + "テーブルのバックアップファイルが見つかりません。[UDB0102]");
                    throw new Exception("テーブルのバックアップファイルが見つかりません。[UDB0102]");
                }

                if (!PgCtrl.restoreTable(asetting.DB, dumppath, logpath, null))
                {
                    logger.Error(table + "テーブルのリストアに失敗しました。[UDB0101]");
                    throw new Exception("テーブルのリストアに失敗しました。[UDB0101]");
                }
                logger.Info(table + "テーブルのリストア完了。");
            }
        }

        /// <summary>
        /// DB関連のフォルダ名を変更
        /// </summary>
        public void renameDBFolder()
        {
            // Moves the DB data folder and then the DB install folder to the same path with "_bk"
            // added, so a data folder named data becomes data_bk. If the second move fails, the
            // first stays recorded in moveDirList, so Dispose moves it back.
            AgentSetting asetting = SettingManager.getInstance().getSetting<AgentSetting>();

            try
            {
                // riseError runs inside the try, so an error it raises is reported as UDB0201,
                // just like a failed move.
                ErrorGenerator.GetInstance().riseError(EnumError.DBUpBackUpFolder);
                Directory.Move(asetting.DB.DB_Data_Dir, asetting.DB.DB_Data_Dir + "_bk");
                moveDirList.Add(asetting.DB.DB_Data_Dir, asetting.DB.DB_Data_Dir + "_bk");
            }
            catch (Exception e)
            {
                logger.Error("DBデータフォルダのバックアップに失敗しました。[UDB0201]", e);
                throw new Exception("DBデータフォルダのバックアップに失敗しました。[UDB0201]", e);
            }

            try
            {
                Directory.Move(asetting.DB.DB_Install_Dir, asetting.DB.DB_Install_Dir + "_bk");
                moveDirList.Add(asetting.DB.DB_Install_Dir, asetting.DB.DB_Install_Dir + "_bk");
            }
            catch (Exception e)
            {
                logger.Error("DBモジュールフォルダのバックアップに失敗しました。[UDB0202]", e);
                throw new Exception("DBモジュールフォルダのバックアップに失敗しました。[UDB0202]", e);
            }
        }

        /// <summary>
        /// 新規DBを構築する
        /// </summary>
        public void createNewDB()
        {
            // Builds a fresh DB with this configuration's connection values: installs the DB
            // service, starts it, creates the data, applies the PGroonga settings, runs the
            // function DDL, then registers pgevent.dll. Any failure in either stage stops the DB
            // service before rethrowing; a failed stop is only logged as a warning, so the
            // original error still propagates.
            try
            {
                try
                {
                    AbstDBInstaller dbinst = new DBInstaller();
                    dbinst.InstallPath = this.installPath;
                    dbinst.DBDataPath = this.DBDataPath;
                    dbinst.UserName = this.UserName;
                    dbinst.UserPass = this.UserPass;
                    dbinst.ServerName = this.ServerName;
                    dbinst.Port = this.PortDatabase;
                    dbinst.DBName = this.DBName;

                    logger.Info("データベース初期化");
                    dbinst.InstallDBService(true, true);
                    logger.Info("データベース起動");
                    startDBService();
                    logger.Info("データベース構築");
                    dbinst.CreateDBData();
                    setPGRoongaSetting(dbinst);
                    logger.Info("データベースファンクション作成");
                    string install_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    FileInfo[] file_functions_file = new FileInfo[] { 
                        new FileInfo(Path.Combine(install_path, "VAudit_function.ddl"))
                    };
                    dbinst.execSQLWithPassword(file_functions_file);
                }
                catch (Exception e)
                {
                    logger.Error("新規DBの構築に失敗しました。[UDB0301]", e);
                    // Only the inner message is kept in UDB0301; the full exception is written to
                    // the log.
                    throw new Exception("新規DBの構築に失敗しました。[UDB0301]\n\t" + e.Message);
                }

                try
                {
                    // pgevent.dll is registered from the lib folder under pg_Path only after the
                    // DB is built; a failure becomes UDB0302 with the cause kept.
                    ConfigurationUtil.RegistDll(Path.Combine(pg_Path, "lib\\pgevent.dll"));
                }
                catch (Exception e)
                {
                    string err = "新規DB用DLLの登録に失敗しました。[UDB0302]";
                    logger.Error(err, e);
                    throw new Exception(err, e);
                }
            }
            catch (Exception)
            {
                try
                {
                    stopDBService();
                }
                catch (Exception e)
                {
                    logger.Warn("DBサービスの停止でエラー発生", e);
                }
                throw;
            }
        }

        /// <summary>
        /// バックアップしたフォルダを削除する
        /// </summary>
        public void endDBUpdate()
        {
            // Deletes the dumps of the log tables and of the fixed tables, the dump log and the
            // "_bk" folders. Each failure is logged and skipped rather than thrown. Clearing the
            // lists at the end leaves Dispose nothing to move back or delete.
            AgentSetting asetting = SettingManager.getInstance().getSetting<AgentSetting>();

            //検知テーブルを作る時に使ったdmpファイルを削除
            foreach (EventLogTableBean tb in sharetableList)
            {
                string table = null;
                try
                {
                    table = tb.getTableName();
                    File.Delete(Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp"));

                }
                catch (Exception e)
                {
                    logger.Error(Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp") + "ファイルの削除に失敗しました。[UDB0901]", e);
                }
            }

            //テーブルのリストア時に使ったdmpファイルを削除
            foreach (string table in new List<string>(tableList))
            {
                try
                {
                    // Iterates over a copy of tableList because names are removed inside the loop;
                    // a name is removed only after its file was deleted.
                    string path = Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp");
                    File.Delete(path);
                    this.tableList.Remove(table);
                    logger.Info(path + " を削除しました");
                }
                catch (Exception e)
                {
                    logger.Error(Path.Combine(asetting.Basic.Tmp_Dir, table + ".dmp") + "ファイルの削除に失敗しました。[UDB0901]", e);
                }
            }

            //バックアップ時に使ったログファイルを削除
            try
            {
                string path = Path.Combine(LogDirPath, "dmp.log");
                File.Delete(path);
                logger.Info(path + " を削除しました");
            }
            catch (Exception e)
            {
                logger.Error(Path.Combine(LogDirPath, "dmp.log") + "ファイルの削除に失敗しました。[UDB0901]", e);
            }

            //退避したDB関連フォルダを削除
            foreach (KeyValuePair<string, string> kvp in moveDirList)
            {
                try
                {
                    // Deletes the "_bk" copy with everything in it; the original path is not
                    // touched.
                    Directory.Delete(kvp.Value, true);
                    logger.Info(kvp.Value + " フォルダを削除しました");
                }
                catch (Exception e)
                {
                    logger.Error(kvp.Value + "フォルダの削除に失敗しました。[UDB0902]", e);
                }
            }

            tableList.Clear();
            createFileList.Clear();
            moveDirList.Clear();

        }

        public override void Dispose()
        {
            // Runs the base disposal first, then rolls back what an unfinished rebuild left
            // behind, using moveDirList and createFileList.
            base.Dispose();

            // isErr may already be true from the error generator, which forces the final exception
            // even when every rollback step succeeds.
            bool isErr = ErrorGenerator.GetInstance().isErrExist(EnumError.Dispose);

            // For each folder still in the list, the new folder, if one was made, is deleted and the
            // "_bk" copy is moved back. This happens only when endDBUpdate has not already cleared the list. The
            // pause between the delete and the move gives the filesystem time to release the
            // folder.
            foreach (KeyValuePair<string, string> kvp in moveDirList)
            {
                if (Directory.Exists(kvp.Value))
                {
                    try
                    {
                        if (Directory.Exists(kvp.Key))
                        {
                            Directory.Delete(kvp.Key, true);
                        }
                        System.Threading.Thread.Sleep(1000);
                        Directory.Move(kvp.Value, kvp.Key);
                        logger.Info(kvp.Value + " を " + kvp.Key + "へ移動しました");
                    }
                    catch (Exception e)
                    {
                        isErr = true;
                        logger.Error(kvp.Value + " を " + kvp.Key + "へ移動する処理に失敗しました。[INS9999]", e);
                    }
                }
                else
                {
                    logger.Warn(kvp.Value + " を " + kvp.Key + "へ移動しようとしましたが、" + kvp.Value + "が見つかりません");
                }
            }

            // Every listed dump is deleted after the folder moves; File.Delete does not throw for
            // a missing file in an existing folder, so dumps already removed cause no error.
            foreach (String s in createFileList)
            {
                try
                {
                    File.Delete(s);
                    logger.Info(s + " を削除しました");
                }
                catch (Exception e)
                {
                    isErr = true;
                    logger.Error(s + " を削除する処理に失敗しました。[INS9999]", e);
                }
            }

            // The exception is thrown only after every entry was attempted, and before the Clear
            // calls, so the lists keep their entries when it fires.
            if (isErr)
            {
                throw new Exception("ファイル・フォルダの復元処理でエラーが発生しました。install.logを確認してください。[INS9999]");
            }

            tableList.Clear();
            createFileList.Clear();
            moveDirList.Clear();

        }


        /// <summary>
        /// Orders UpdaterInf attributes by their version arrays with Utility.Compare; as the
        /// SortedDictionary comparer, it sets the run order and makes equal versions count as
        /// duplicate keys.
        /// </summary>
        private class VersionComp : IComparer<UpdaterInfAttribute>
        {
            public int Compare(UpdaterInfAttribute x, UpdaterInfAttribute y)
            {
                return Utility.Compare(x.getVersion(), y.getVersion());
            }
        }
    }
}
