/*
 * Drives the updater's rebuild path: the old database is dumped, its data folder is moved aside
 * and a new database is created, and then either restored and updated or rolled back.
 * backupAndCreateNewDB fixes the order of those steps. The tests then check that success leaves no
 * _bk folders or .dmp files and keeps rows, counts and indexes. They also check that a failing
 * restore, or a Dispose right after the rename, brings the old database back.
 */
using System;
using System.IO;

using Bravolia.Audit;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class RebuildTests
	{
		/// <summary>
		/// An install that says it is version 2.2.0, dumped and moved aside, with a new database
		/// made in the pgsql folder that the installer lays down again.
		/// </summary>
		private static Updater backupAndCreateNewDB(TestEnv env, Installer inst)
		{
			// Marking the database as 2.2.0 makes the updater treat it as old.
			File.WriteAllText(Path.Combine(inst.DBDataConfPath, "version.conf"), "2.2.0");
			SettingManager.getInstance().saveSettingFile(Path.Combine(env.InstallPath, "VVAULTAUDITRestoration.config"), new RestorationSetting());
			Updater up = UpdateTests.NewUpdater(env, "2.2.0");
			up.ExecDBUpdate = true;
			up.startDBService();
			up.backupAllTables();
			// The database runs under the maintenance service, so this stops it before its folder
			// is renamed.
			up.stopService(up.SERVICE_ID_MAINTENANCE);
			up.renameDBFolder();
			// Lays the pgsql folder down again, which createNewDB then uses for the new cluster.
			TestEnv.Run("bash", Path.Combine(TestEnv.RepoRoot, "stubs", "pgsql.sh") + " " + ConfigurationUtil.quartStr(env.InstallPath));
			up.createNewDB();
			return up;
		}

		[Fact]
		public void DatabaseIsRebuiltWithItsRows()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = UpdateTests.InstallWithShareTables(env);
				Updater up = backupAndCreateNewDB(env, inst);
				up.restoreAllTables();
				up.update();
				up.endDBUpdate();

				Assert.Equal("4.5.9", File.ReadAllText(Path.Combine(inst.DBDataConfPath, "version.conf")));
				// After endDBUpdate neither the moved-aside data folder nor pgsql_bk may remain,
				// and no dump files may be left in tmp.
				Assert.False(Directory.Exists(inst.DBDataPath + "_bk"));
				Assert.False(Directory.Exists(Path.Combine(env.InstallPath, "pgsql_bk")));
				Assert.Empty(Directory.GetFiles(inst.TmpPath, "*.dmp"));
				up.startDBService();
				Assert.Equal("DOM,DOM2", env.Psql("select string_agg(subject_domain_name, ',' order by id) from audit_share_" + UpdateTests.WeekTable(0)));
				Assert.Equal("2", env.Psql("select data_count from data_count_log"));
				Assert.Equal("4", env.Psql("select count(*) from event_log_table"));
				// Last week's share table is rebuilt from the old layout, so its group names index
				// must exist after update.
				Assert.Equal("1", env.Psql("select count(*) from pg_indexes where indexname = 'audit_share_" + UpdateTests.WeekTable(-1) + "_group_names'"));
				up.stopService(up.SERVICE_ID_MAINTENANCE);
			}
		}

		[Fact]
		public void FailedRestoreRollsBackToOldDatabase()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = UpdateTests.InstallWithShareTables(env);
				Updater up = backupAndCreateNewDB(env, inst);
				// With this command line set, restoreAllTables is expected to fail with [UDB0151].
				up.setCmdLine("U_DBUpRestoreTable");
				Exception ex = Assert.ThrowsAny<Exception>(() => up.restoreAllTables());
				Assert.Contains("[UDB0151]", ex.Message);
				up.stopService(up.SERVICE_ID_MAINTENANCE);
				// Dispose performs the rollback: no _bk folder, no dumps, and the old tables with
				// their two rows come back.
				up.Dispose();

				Assert.False(Directory.Exists(inst.DBDataPath + "_bk"));
				Assert.Empty(Directory.GetFiles(inst.TmpPath, "*.dmp"));
				up.startDBService();
				Assert.Equal("2", env.Psql("select count(*) from audit_share_" + UpdateTests.WeekTable(0)));
				Assert.Equal("1", env.Psql("select count(*) from pg_tables where tablename = 'setting_files'"));
				up.stopService(up.SERVICE_ID_MAINTENANCE);
			}
		}

		[Fact]
		public void FailureBeforeNewDatabaseFolderRollsBackToOldDatabase()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = UpdateTests.InstallWithShareTables(env);
				Updater up = UpdateTests.NewUpdater(env, "2.2.0");
				// Dispose right after the rename, before any new database exists, must still put
				// the old folder back.
				up.renameDBFolder();
				up.Dispose();

				Assert.False(Directory.Exists(inst.DBDataPath + "_bk"));
				up.startDBService();
				Assert.Equal("2", env.Psql("select count(*) from audit_share_" + UpdateTests.WeekTable(0)));
				up.stopService(up.SERVICE_ID_MAINTENANCE);
			}
		}
	}
}
