/*
 * Checks that a new install can be restored from an archive folder. makeArchive fills a throwaway
 * database and dumps it with pg_dump into a temp folder. The test restores it into a second fresh
 * database, checks counts, sequences, statuses and settings, and covers the error paths. The
 * folder is removed in finally even when an assertion fails.
 */
using System;
using System.IO;

using Bravolia.Audit;
using Bravolia.Audit.DB;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class ArchiveTests
	{
		/// <summary>
		/// Serves as the suffix of both table names and archive file names, and the older
		/// event_log_table row uses this number minus 7.
		/// </summary>
		private const int TABLE_NUMBER = 20261207;

		/// <summary>
		/// An install with a share table and its monitoring table, a rule, the agent's settings in
		/// setting_files, dumped into an archive folder the way the agent names its archives.
		/// </summary>
		private static void makeArchive(string arcDir)
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = DatabaseTests.CreateDatabase(env);
				Directory.CreateDirectory(inst.DBDataConfPath);
				inst.CreateAgentSettings();
				string share = DBQueryUtil.getTableName(typeof(ShareContentAccess).FullName, TABLE_NUMBER.ToString());
				string monitor = DBQueryUtil.getTableName(typeof(MonitoringDetection).FullName, TABLE_NUMBER.ToString());
				DBQueryUtil.Table table = DBQueryUtil.getTable(typeof(ShareContentAccess));
				// Trim removes a leading byte order mark from the XML, and the quotes are doubled
				// below for the SQL literal.
				string agentXml = File.ReadAllText(Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config")).Trim('\uFEFF');
				// CreateFTSindex[1] is appended to the share table's CREATE SQL, and both create
				// statements are formatted with the numbered table names.
				env.Psql(string.Format(table.tattr.CreateSQL + table.tattr.CreateFTSindex[1], share)
					+ string.Format(DBQueryUtil.getTable(typeof(MonitoringDetection)).tattr.CreateSQL, monitor)
					+ "insert into " + share + " (event_time, subject_user_name, subject_group_names) select now(), 'user' || i, 'group' from generate_series(1, 5) i;"
					+ "insert into " + monitor + " (share_id, rule_id, detected_time) values (3, 1, now());"
					+ "insert into event_log_table (table_type, table_number, data_status) values ('Bravolia.Audit.ShareContentAccess', " + TABLE_NUMBER + ", 1), ('Bravolia.Audit.ShareContentAccess', " + (TABLE_NUMBER - 7) + ", 2);"
					+ "insert into access_monitoring_rule (rule_id, rule_name) values (1, 'rule');"
					+ "insert into setting_files (filename, setting_txt) values ('VVAULTAUDITAgent.config', '" + agentXml.Replace("'", "''") + "'), ('VVAULTAUDITMAServers.config', '<MASetting><Server>ma1</Server></MASetting>');");
				Directory.CreateDirectory(arcDir);
				string dump = Path.Combine(env.InstallPath, "pgsql", "bin", "pg_dump.exe");
				string conn = "-Fc -h 127.0.0.1 -p " + env.Port + " -U vaudit -d vauditdb ";
				// -Fc selects pg_dump's custom format. The share table and the shared tables go
				// into one archive and the monitoring table into its own, both named with
				// TABLE_NUMBER.
				TestEnv.Run(dump, conn + "-t " + share + " -t event_log_table -t data_count_log -t access_monitoring_rule -t access_monitoring_rule_log -t setting_files -t version_4_5_9 -f "
					+ ConfigurationUtil.quartStr(Path.Combine(arcDir, "vvaultaudit_arc_" + TABLE_NUMBER + ".dmp3")), env.Password);
				TestEnv.Run(dump, conn + "-t " + monitor + " -f " + ConfigurationUtil.quartStr(Path.Combine(arcDir, "vvaultmonitor_arc_" + TABLE_NUMBER + ".dmp")), env.Password);
			}
		}

		[Fact]
		public void NewInstallIsRestoredFromArchiveFolder()
		{
			string arcDir = Path.Combine(Path.GetTempPath(), "cfgarc-" + Guid.NewGuid().ToString("N"));
			try
			{
				makeArchive(arcDir);
				using (TestEnv env = new TestEnv())
				{
					Installer inst = DatabaseTests.CreateDatabase(env);
					inst.SetArcSettings(arcDir, null, null);
					inst.ArcVersionCheck();
					inst.ImportTableFromArc();
					inst.ImportMonitoringTableFromArc();
					Directory.CreateDirectory(inst.DBDataConfPath);
					inst.CreateAgentSettings();

					string share = "audit_share_" + TABLE_NUMBER;
					Assert.Equal("5", env.Psql("select count(*) from " + share));
					// Id 6 after 5 restored rows shows that the id sequence was restored along
					// with the data.
					Assert.Equal("6", env.Psql("insert into " + share + " (event_time) values (now()) returning id"));
					Assert.Equal("1", env.Psql("select count(*) from audit_monitor_" + TABLE_NUMBER));
					// history_id 2 after one restored rule shows that this table's sequence
					// continues too.
					Assert.Equal("2", env.Psql("insert into access_monitoring_rule (rule_id, rule_name) values (2, 'next') returning history_id"));
					// Newest table first: the restored entry reads 1|1, and the older entry,
					// inserted with data_status 2, comes back as 400.
					Assert.Equal("1|1\n400|1", env.Psql("select data_status, monitoring_data_status from event_log_table order by table_number desc"));
					AgentSetting agent = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config"));
					// The agent settings pick up the archive folder and the local storage type
					// given to SetArcSettings.
					Assert.Equal(arcDir, agent.Basic.Arc_Dir);
					Assert.Equal((int)AgentSetting.STORAGE_TYPE.Local, agent.Basic.Arc_Dir_StorageType);
					Assert.Contains("ma1", File.ReadAllText(Path.Combine(env.InstallPath, "VVAULTAUDITMAServers.config")));

					// rules but no monitoring archive: the file is named in the error and every non-OK status becomes deleted
					env.Psql("update event_log_table set monitoring_data_status = 2 where table_number = " + TABLE_NUMBER);
					File.Delete(Path.Combine(arcDir, "vvaultmonitor_arc_" + TABLE_NUMBER + ".dmp"));
					Exception ex = Assert.ThrowsAny<Exception>(() => inst.ImportMonitoringTableFromArc());
					Assert.Contains("アーカイブファイルが見つかりませんでした。", ex.Message);
					Assert.Equal("400", env.Psql("select monitoring_data_status from event_log_table where table_number = " + TABLE_NUMBER));

					// With Version lowered to 4.5.8 the same archive is rejected with INS0139, and
					// env.Root as the archive folder gives INS0136.
					inst.Version = "4.5.8";
					ex = Assert.ThrowsAny<Exception>(() => inst.ArcVersionCheck());
					Assert.Contains("[INS0139]", ex.Message);
					inst.SetArcSettings(env.Root, null, null);
					ex = Assert.ThrowsAny<Exception>(() => inst.ArcVersionCheck());
					Assert.Contains("[INS0136]", ex.Message);
				}
			}
			finally
			{
				// The recursive delete removes both dump files together with the folder.
				Directory.Delete(arcDir, true);
			}
		}
	}
}
