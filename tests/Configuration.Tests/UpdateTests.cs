/*
 * Runs the updater's version steps over a database laid out as an old version left it, then checks
 * the result in the database, the setting files, the start menu and the services.
 * InstallWithShareTables makes a new install, adds old-style share tables and bookkeeping rows,
 * and stops the database. NewUpdater then sets up an Updater the way an upgrade does, reading
 * settings and enabling the maintenance service. The tests cover a full run from 1.0.0, a run from
 * the current version that runs no step, a failing step that keeps version.conf, and a viewer-only
 * update.
 */
using System;
using System.IO;

using Bravolia.Audit;
using Bravolia.Audit.DB;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class UpdateTests
	{
		/// <summary>
		/// The share tables as an old version made them: no group names column, no full-text indexes.
		/// </summary>
		private const string OLD_SHARE_TABLE = "CREATE TABLE {0} (id serial PRIMARY KEY, event_time timestamp NOT NULL, subject_user_name text, subject_domain_name text, share_name text, object_name text, access_mask text, ip_address text);";

		public static int WeekTable(int weeks)
		{
			// Turns a week offset from now, anchored on Sunday, into a table number through the
			// library's own helpers, so the names match what the code under test builds; 0 is this
			// week and -1 the week before.
			return QueryEventLogTable.createTableNumberCurrent(EventLogUtil.getReferenceDay(DateTime.Now, DayOfWeek.Sunday, weeks));
		}

		/// <summary>
		/// A fresh install whose share tables are an old version's: one live (with its monitoring
		/// table), one exported, and deleted ones; the maintenance service made and the DB stopped.
		/// </summary>
		public static Installer InstallWithShareTables(TestEnv env)
		{
			Installer inst = DatabaseTests.CreateDatabase(env);
			inst.CreateTempDirectory();
			Directory.CreateDirectory(inst.DBDataConfPath);
			inst.CreateAgentSettings();
			inst.CreateViewerSettings();
			// The bookkeeping rows identify the share tables by ShareContentAccess's full type
			// name.
			string type = typeof(ShareContentAccess).FullName;
			// Creates share tables for this week and last week, with a monitoring table only for
			// this week and two rows in this week's share table. event_log_table gets statuses 1,
			// 2, 400 and 2 for offsets 0, -1, -5 and -3; the tables for -5 and -3 do not exist.
			env.Psql(string.Format(OLD_SHARE_TABLE, "audit_share_" + WeekTable(0)) + string.Format(OLD_SHARE_TABLE, "audit_share_" + WeekTable(-1))
				+ string.Format(DBQueryUtil.getTable(typeof(MonitoringDetection)).tattr.CreateSQL, "audit_monitor_" + WeekTable(0))
				+ "insert into audit_share_" + WeekTable(0) + " (event_time, subject_domain_name) values (now(), 'DOM'), (now(), 'DOM2');"
				+ "insert into data_count_log (table_type, table_number, data_count) values ('" + type + "', " + WeekTable(0) + ", 2);"
				+ string.Format("insert into event_log_table (table_type, table_number, data_status) values ('{0}', {1}, 1), ('{0}', {2}, 2), ('{0}', {3}, 400), ('{0}', {4}, 2);",
					type, WeekTable(0), WeekTable(-1), WeekTable(-5), WeekTable(-3)));
			// The database ends stopped, so NewUpdater and the tests start it themselves.
			inst.MaintService();
			inst.stopDBService();
			return inst;
		}

		/// <summary>
		/// An updater set up the way the installer engine sets it up for an upgrade.
		/// </summary>
		public static Updater NewUpdater(TestEnv env, string currentVersion)
		{
			// CurrentVersion is the version being upgraded from and Version the target written to
			// version.conf.
			Updater up = new Updater { CurrentVersion = currentVersion, Version = "4.5.9" };
			up.setInstallPath(env.InstallPath);
			up.setFolderPrograms(Path.Combine(env.Root, "programs"));
			up.setLogger(env.LogFile);
			up.readSettings();
			up.setUserPass(new DBSetting { planePassword = env.Password }.password);
			up.enableMaintService();
			return up;
		}

		[Fact]
		public void UpdateFromFirstVersionRunsEveryStep()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = InstallWithShareTables(env);
				string menu = Path.Combine(env.Root, "programs", "VVAULT AUDIT");
				Directory.CreateDirectory(menu);
				// A "user manual" shortcut that the update must remove from the start menu folder.
				File.WriteAllText(Path.Combine(menu, "ユーザーマニュアル.lnk"), "");
				// Complete.ves in tmp must end up in the inf folder with the same content.
				File.WriteAllText(Path.Combine(inst.TmpPath, "Complete.ves"), "done");
				// An unfinished restoration with one pgroonga drop entry for five weeks back;
				// after the update it must be Ready with no entries.
				SettingManager.getInstance().saveSettingFile(Path.Combine(env.InstallPath, "VVAULTAUDITRestoration.config"), new RestorationSetting
				{
					RestorationStatusEnum = RestorationStatus.Working,
					PgrnDropTables = { new RestorationSetting.PgrnDropTable { TableNumber = WeekTable(-5), TableType = typeof(ShareContentAccess).FullName } }
				});

				Updater up = NewUpdater(env, "1.0.0");
				up.startDBService();
				// The update must delete this warn_obstacle row.
				env.Psql("insert into warn_obstacle (job_type, ret_code) values (9, -1)");
				Assert.Equal(1, up.getVanishTableCount());
				Assert.False(up.IsStartMenuHidden);
				Assert.False(up.update());
				up.disableMaintService();

				Assert.Contains("STOPPED", TestEnv.Run("sc.exe", "query " + up.SERVICE_ID_MAINTENANCE));
				Assert.Equal("4.5.9", File.ReadAllText(Path.Combine(inst.DBDataConfPath, "version.conf")));
				Assert.False(File.Exists(Path.Combine(menu, "ユーザーマニュアル.lnk")));
				Assert.Equal("done", File.ReadAllText(Path.Combine(env.InstallPath, "inf", "Complete.ves")));
				Assert.StartsWith("C ", TestEnv.Run("compact.exe", ConfigurationUtil.quartStr(inst.TmpPath)));
				AgentSetting agent = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config"));
				Assert.Equal(1, agent.Warn_Data_Free_GB);
				Assert.Equal(1, agent.Basic.IndexType);
				Assert.Equal("AUDIT", agent.Basic.CSVFilePrefix);
				Assert.Equal(ArchiveDeleteCondition.Month, agent.Basic.ArchiveDeleteCondition);
				Assert.Equal(10800, agent.DB.CreatePgrnIndexCommandTimeout);
				Assert.True(agent.Basic.EnableAutoArchive);
				RestorationSetting restoration = SettingManager.getInstance().loadSettingFile<RestorationSetting>(Path.Combine(env.InstallPath, "VVAULTAUDITRestoration.config"));
				Assert.Equal(RestorationStatus.Ready, restoration.RestorationStatusEnum);
				Assert.Empty(restoration.PgrnDropTables);

				inst.startDBService();
				// Two index names on each of the two share tables, all created with pgroonga, give
				// 4.
				Assert.Equal("4", env.Psql(string.Format("select count(*) from pg_indexes where indexname in ('audit_share_{0}_group_names', 'audit_share_{0}_domain_name', 'audit_share_{1}_group_names', 'audit_share_{1}_domain_name') and indexdef like '%USING pgroonga%'", WeekTable(0), WeekTable(-1))));
				// The new group names column is added with null for the two existing rows.
				Assert.Equal("2", env.Psql("select count(*) from audit_share_" + WeekTable(0) + " where subject_group_names is null"));
				// Last week had no monitoring table, so the update creates an empty one.
				Assert.Equal("0", env.Psql("select count(*) from audit_monitor_" + WeekTable(-1)));
				// Ordered newest first: statuses 1 and 2 stay, while the -3 row, whose table does
				// not exist, reads 400 like the -5 row; monitoring_data_status matches data_status
				// on every row.
				Assert.Equal("1|1\n2|2\n400|400\n400|400", env.Psql("select data_status, monitoring_data_status from event_log_table order by table_number desc"));
				Assert.Equal("0", env.Psql("select count(*) from warn_obstacle"));
				inst.stopDBService();

				// from the new version no step runs
				int logLength = env.ReadLog().Length;
				Updater again = NewUpdater(env, "4.5.9");
				Assert.False(again.update());
				// Only the log written after logLength is searched, for the update start message.
				Assert.DoesNotContain("アップデート処理開始", env.ReadLog().Substring(logLength));
			}
		}

		[Fact]
		public void FailingStepStopsUpdateAndKeepsVersionFile()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = InstallWithShareTables(env);
				Updater up = NewUpdater(env, "1.0.0");
				// With this command line set, the step for 1.2.0 fails, and the error carries the
				// step version before [INS0003]. version.conf keeps 4.5.9 from the install rather
				// than the target 9.9.9, and the maintenance service is left stopped.
				up.Version = "9.9.9";
				up.setCmdLine("U_PGroongaSetting");
				Exception ex = Assert.ThrowsAny<Exception>(() => up.update());
				Assert.Contains("1.2.0[INS0003]", ex.Message);
				Assert.Equal("4.5.9", File.ReadAllText(Path.Combine(inst.DBDataConfPath, "version.conf")));
				Assert.Contains("STOPPED", TestEnv.Run("sc.exe", "query " + up.SERVICE_ID_MAINTENANCE));
			}
		}

		[Fact]
		public void ViewerUpdateRemovesOldFoldersWithoutMaintenanceService()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				inst.CreateViewerSettings();
				string oss = Path.Combine(env.InstallPath, "about", "includes_oss");
				// Folders under includes_oss must all be removed by the viewer update, with no
				// maintenance service on this machine.
				Directory.CreateDirectory(Path.Combine(oss, "postgresql-9.3.8"));
				Directory.CreateDirectory(Path.Combine(oss, "pgroonga-0.6.0"));
				ViewerUpdater up = new ViewerUpdater { CurrentVersion = "2.1.0" };
				up.setInstallPath(env.InstallPath);
				Assert.True(up.checkSettingFiles(5));
				Assert.False(up.update());
				Assert.Empty(Directory.GetDirectories(oss));
			}
		}
	}
}
