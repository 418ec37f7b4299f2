/*
 * Exercises the installer's database steps against a PostgreSQL server in a throwaway install
 * folder: creating the cluster, starting it, loading the schema and writing the version file, then
 * checking tables, extensions, config files and password login. CreateDatabase fixes the order
 * dbCreate, startDBService, dbData, and the rebuild and update tests reuse it. The other tests
 * cover a data folder that is not empty, a failed password change that must leave pg_hba.conf as
 * it was, and SQLExector's parameter check.
 */
using System;
using System.IO;
using System.Reflection;

using Configuration.database;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class DatabaseTests
	{
		/// <summary>
		/// dbCreate, startDBService and dbData on a new install folder, as the installer runs them.
		/// </summary>
		public static Installer CreateDatabase(TestEnv env)
		{
			Installer inst = env.NewInstaller();
			// Set before dbCreate so that every step below writes to env.LogFile.
			inst.setLogger(env.LogFile);
			inst.dbCreate();
			inst.startDBService();
			inst.dbData();
			return inst;
		}

		[Fact]
		public void InstallCreatesDatabaseSchemaAndVersionFile()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = CreateDatabase(env);

				string tables = env.Psql("select string_agg(tablename, ',' order by tablename) from pg_tables where schemaname = 'public'");
				// The list is exact and sorted, so any table that dbData adds or drops breaks this
				// assertion.
				Assert.Equal("access_monitoring_rule,access_monitoring_rule_log,data_count_log,event_log_table,setting_files,version_4_5_9,warn_obstacle,warn_obstacle_log,win_logon", tables);
				Assert.Equal("pg_bigm,pgroonga", env.Psql("select string_agg(extname, ',' order by extname) from pg_extension where extname like 'pg%'"));
				Assert.Equal("4.5.9", File.ReadAllText(Path.Combine(inst.DBDataConfPath, "version.conf")));
				Assert.Contains("md5", File.ReadAllText(Path.Combine(inst.DBDataPath, "pg_hba.conf")));
				Assert.Contains("port = " + env.Port, File.ReadAllText(Path.Combine(inst.DBDataPath, "postgresql.conf")));
				Assert.Contains("registered", TestEnv.Run("regsvr32.exe", "/q " + ConfigurationUtil.quartStr(Path.Combine(env.InstallPath, "pgsql", "lib", "pgevent.dll"))));

				// postmaster.pid must go away on stop, because TestEnv.Dispose uses that file to
				// find servers still running.
				inst.stopDBService();
				Assert.False(File.Exists(Path.Combine(inst.DBDataPath, "postmaster.pid")));

				// pg_hba.conf now asks the role for its password on 127.0.0.1
				inst.startDBService();
				Assert.Equal("1", env.Psql("select 1"));
				// PGPASSWORD is set to a wrong value, so this fails only if the server really
				// checks the password.
				Assert.ThrowsAny<Exception>(() => TestEnv.Run(Path.Combine(env.InstallPath, "pgsql", "bin", "psql.exe"),
					"-h 127.0.0.1 -p " + env.Port + " -U vaudit -d vauditdb -c \"select 1\"", "wrong"));
				inst.stopDBService();
			}
		}

		[Fact]
		public void DbCreateRefusesDataFolderThatIsNotEmpty()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				Directory.CreateDirectory(inst.DBDataPath);
				// One empty file is enough to make the folder count as not empty.
				File.WriteAllText(Path.Combine(inst.DBDataPath, "left.txt"), "");
				Exception ex = Assert.ThrowsAny<Exception>(() => inst.dbCreate());
				Assert.Contains("[INS0106]", ex.Message);
			}
		}

		[Fact]
		public void FailedPasswordChangeKeepsAuthFile()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// With this command line set, dbData is expected to fail with [INS0112] after
				// dbCreate has already written pg_hba.conf.
				inst.setCmdLine("I_DbPass");
				inst.dbCreate();
				inst.startDBService();
				string hba = File.ReadAllText(Path.Combine(inst.DBDataPath, "pg_hba.conf"));
				Exception ex = Assert.ThrowsAny<Exception>(() => inst.dbData());
				Assert.Contains("[INS0112]", ex.ToString());
				Assert.Equal(hba, File.ReadAllText(Path.Combine(inst.DBDataPath, "pg_hba.conf")));

				// that file still lets the installer in: a SQL file in a folder whose path holds a space runs
				string sqlFile = Path.Combine(env.Root, "from file.sql");
				File.WriteAllText(sqlFile, "create table from_file (id int);");
				// getDBInstaller is non-public and execSQLFile is looked up by name, so renaming
				// either one fails only when the test runs.
				object db = typeof(AbstConfiguration).GetMethod("getDBInstaller", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(inst, null);
				db.GetType().GetMethod("execSQLFile").Invoke(db, new object[] { sqlFile });
				Assert.Equal("1", env.Psql("select count(*) from pg_tables where tablename = 'from_file'"));
				inst.stopDBService();
			}
		}

		[Fact]
		public void SQLExectorNamesMissingParameters()
		{
			// Host and both Queries and SqlFiles are left unset, and the single message must name
			// both gaps.
			SQLExector exec = new SQLExector { ExecutorPath = "psql", UserName = "u", Port = "1", DatabaseName = "d" };
			ArgumentException ex = Assert.Throws<ArgumentException>(() => exec.Execute());
			Assert.Contains("Host", ex.Message);
			Assert.Contains("Queries or SqlFiles", ex.Message);
		}
	}
}
