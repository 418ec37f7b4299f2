/*
 * Checks the installer's host-level steps against the machine it runs on: the maintenance service
 * is created disabled and toggled by Updater, and the tests also cover folder rights and
 * compression, audit policy, Security log size, connecting a network share, and finding the agent
 * process by name. Each test builds a fresh TestEnv. It reads results back through the system
 * tools sc, icacls, compact, auditpol, wevtutil and net, not through the installer's own getters.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class HostTests
	{
		[Fact]
		public void MaintenanceServiceIsCreatedDisabledAndRunsTheDatabase()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = DatabaseTests.CreateDatabase(env);
				// The database is stopped first, so the later select at the start only works if
				// the maintenance service itself brings the database up.
				inst.stopDBService();
				inst.MaintService();
				Assert.True(inst.isServiceExist(inst.SERVICE_ID_MAINTENANCE));
				Assert.Contains("DISABLED", TestEnv.Run("sc.exe", "qc " + inst.SERVICE_ID_MAINTENANCE));
				// A service created disabled must refuse to start until the Updater enables it.
				Assert.ThrowsAny<Exception>(() => inst.startService(inst.SERVICE_ID_MAINTENANCE));

				Updater up = new Updater();
				// Only the install path is given to this Updater before it switches the service.
				up.setInstallPath(env.InstallPath);
				up.enableMaintService();
				inst.startService(inst.SERVICE_ID_MAINTENANCE);
				Assert.Equal("1", env.Psql("select 1"));

				inst.stopService(inst.SERVICE_ID_MAINTENANCE);
				// Stopping the maintenance service also takes the database down.
				Assert.ThrowsAny<Exception>(() => env.Psql("select 1"));
				up.disableMaintService();
				Assert.Contains("DISABLED", TestEnv.Run("sc.exe", "qc " + inst.SERVICE_ID_MAINTENANCE));
				// stopping a service that is not there is not an error (ViewerUpdater on a viewer-only machine)
				inst.stopService("NoSuchService");
				Assert.False(inst.isServiceExist("NoSuchService"));
			}
		}

		[Fact]
		public void FoldersGetAccessRightsAndCompression()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// DBRoot does not exist yet, so the check fails with [INS0134]; after the folder
				// gets its access rights the same check passes.
				Exception ex = Assert.ThrowsAny<Exception>(() => inst.checkDBFolderAuth());
				Assert.Contains("[INS0134]", ex.Message);
				Directory.CreateDirectory(env.DBRoot);
				ConfigurationUtil.setSecureAccessAuthority(env.DBRoot);
				inst.checkDBFolderAuth();

				inst.CreateTempDirectory();
				inst.CreateInfDirectory();
				// (OI)(CI)(F) is the icacls form of full control inherited by files and
				// subfolders.
				Assert.Contains("S-1-5-18:(OI)(CI)(F)", TestEnv.Run("icacls.exe", ConfigurationUtil.quartStr(inst.TmpPath)));
				Assert.Contains("S-1-5-18:(OI)(CI)(F)", TestEnv.Run("icacls.exe", ConfigurationUtil.quartStr(Path.Combine(env.InstallPath, "inf"))));
				// compact lists a compressed folder with a line that starts with "C ".
				Assert.StartsWith("C ", TestEnv.Run("compact.exe", ConfigurationUtil.quartStr(inst.TmpPath)));
			}
		}

		[Fact]
		public void AuditPolicyIsReadAndEnabled()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				inst.AuditCsv_Path = Path.Combine(env.Root, "audit.csv");
				// No file exists at the path that was just set, so the check returns false.
				Assert.False(inst.checkAuditCsv());

				Assert.False(inst.readAuditPolicy());
				// Before enabling, the disabled policies come back as their Japanese names joined
				// by a comma: detailed file share auditing and logon auditing. After
				// enableAuditPolicy the result is an empty string.
				Assert.Equal("詳細なファイル共有の監査,ログオンの監査", inst.getDisablePolicies());
				inst.enableAuditPolicy();
				Assert.True(inst.readAuditPolicy());
				Assert.Equal("", inst.getDisablePolicies());
				Assert.Contains("Success and Failure", TestEnv.Run("auditpol.exe", "/get /subcategory:{0CCE9244-69AE-11D9-BED3-505054503030} /r"));
			}
		}

		[Fact]
		public void MaxLogSizeIsComparedWithTheSecurityLog()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				Assert.False(inst.checkMaxLogSize("1"));
				// Before this resize the check with "1" fails; after it, "1" passes and "2" still
				// fails.
				TestEnv.Run("wevtutil.exe", "sl Security /ms:1073741824");
				Assert.True(inst.checkMaxLogSize("1"));
				Assert.False(inst.checkMaxLogSize("2"));
			}
		}

		[Fact]
		public void NetworkFolderIsConnectedWithItsAccount()
		{
			using (TestEnv env = new TestEnv())
			{
				Directory.CreateDirectory(Path.Combine(env.StatePath, "net"));
				// One line per share, tab-separated: share root, account and password that a
				// connection must present.
				File.WriteAllText(Path.Combine(env.StatePath, "net", "shares"), "\\\\nas\\arc\tarcuser\tsecret\n");
				Installer inst = env.NewInstaller();
				Assert.ThrowsAny<Exception>(() => inst.ConnectDir(@"\\nas\arc\weekly", "arcuser", "wrong"));
				// Connecting a subfolder of the share shows the share root in net use.
				inst.ConnectDir(@"\\nas\arc\weekly", "arcuser", "secret");
				Assert.Contains(@"\\nas\arc", TestEnv.Run("net.exe", "use"));
				// A missing local folder with no account is an error, not a silent skip.
				Assert.ThrowsAny<Exception>(() => inst.ConnectDir(Path.Combine(env.Root, "missing"), null, null));
			}
		}

		[Fact]
		public void AgentProcessIsFoundByName()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				Assert.False(inst.isServiceProcessExist());
				string exe = Path.Combine(env.Root, inst.SERVICE_ID_MAIN);
				// The copied sleep binary takes the service's name, so the lookup by process name
				// finds it.
				File.Copy("/bin/sleep", exe);
				using (Process p = Process.Start(exe, "30"))
				{
					// Gives the started process time to show up before the lookup.
					System.Threading.Thread.Sleep(300);
					Assert.True(inst.isServiceProcessExist());
					p.Kill();
					p.WaitForExit();
				}
			}
		}
	}
}
