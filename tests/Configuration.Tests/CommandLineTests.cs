/*
 * Exercises Installer's command-line handling against a test host. It covers error modes, debug
 * logging and agent setting overrides, along with part-by-part version ordering, ordered update
 * steps and the SQLSTATE expected for each kind of DDL statement.
 */
using System;
using System.IO;
using System.Linq;

using Bravolia.Audit;
using Configuration;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class CommandLineTests
	{
		[Fact]
		public void ErrorModeFromCommandLineFailsTheStep()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// I_DbDir enables that error cause, so dbCreate fails with INS0105 and no data
				// folder is left behind.
				inst.setCmdLine("/qn I_DbDir");
				Exception ex = Assert.ThrowsAny<Exception>(() => inst.dbCreate());
				Assert.Contains("[INS0105]", ex.Message);
				Assert.False(Directory.Exists(inst.DBDataPath));
			}
		}

		[Fact]
		public void DebugOptionLogsDebugLines()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				inst.setCmdLine("_debug");
				inst.setLogger(env.LogFile);
				inst.CurrentFeatureType = "VAUDIT";
				inst.startLog();
				Assert.Contains("デバッグモード", env.ReadLog());
			}
		}

		[Fact]
		public void AgentCfgOptionIsWrittenToAgentSettings()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// -agentcfg passes a dotted setting path and a value, and "high" ends up as
				// PerformanceDelayMode.High in the saved file.
				inst.setCmdLine("-agentcfg Basic.DBRegDelayMode=high I_None");
				Directory.CreateDirectory(inst.DBDataConfPath);
				inst.CreateAgentSettings();
				AgentSetting saved = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config"));
				Assert.Equal(PerformanceDelayMode.High, saved.Basic.DBRegDelayMode);
			}
		}

		[Fact]
		public void CompareCurrentVerOrdersPartByPart()
		{
			// 4.10.0 beats 4.9.9 because parts compare as numbers. An empty current version ranks
			// below any version, and a two-part version throws.
			Installer inst = new Installer { CurrentVersion = "4.10.0" };
			Assert.True(inst.CompareCurrentVer("4.9.9") > 0);
			Assert.Equal(0, inst.CompareCurrentVer("4.10.0"));
			Assert.True(inst.CompareCurrentVer("5.0.0") < 0);
			inst.CurrentVersion = "";
			Assert.True(inst.CompareCurrentVer("0.0.1") < 0);
			Assert.Throws<ArgumentException>(() => inst.CompareCurrentVer("4.1"));
		}

		[Fact]
		public void UpdateStepsRunInVersionOrderFromCurrent()
		{
			// From 4.0.0 only newer steps are returned, in ascending order. Since 4.5.9 is the
			// last step, nothing follows it.
			var steps = new Updater().getUpdateMethods(new[] { 4, 0, 0 }).Keys.Select(k => string.Join(".", k.getVersion())).ToList();
			Assert.Equal(new[] { "4.1.0", "4.1.4", "4.2.0", "4.3.0", "4.4.0", "4.5.3", "4.5.4", "4.5.6", "4.5.8", "4.5.9" }, steps);
			Assert.Empty(new Updater().getUpdateMethods(new[] { 4, 5, 9 }));

			Assert.Single(new ViewerUpdater().getUpdateMethods(new[] { 2, 1, 0 }));
			Assert.Empty(new ViewerUpdater().getUpdateMethods(new[] { 2, 2, 0 }));
		}

		[Fact]
		public void ExistErrorCodeFollowsStatementKind()
		{
			Assert.Equal(FailDBControleException.TABLE_ALREADY_EXISTS, Updater.getExistErrorCode("\nCREATE UNIQUE INDEX x ON t (a)"));
			Assert.Equal(FailDBControleException.COLUMN_ALREADY_EXISTS, Updater.getExistErrorCode(" alter table t add column c int"));
			Assert.Equal(FailDBControleException.OBJECT_ALREADY_EXISTS, Updater.getExistErrorCode("CREATE TRIGGER tr BEFORE UPDATE ON t"));
			// A plain CREATE TABLE maps to an empty code, and neither case nor leading whitespace
			// changes the other results.
			Assert.Equal("", Updater.getExistErrorCode("CREATE TABLE t (a int)"));
		}
	}
}
