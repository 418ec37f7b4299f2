/*
 * Covers the installer's settings and logging: log lines for a feature, a free port search that
 * skips busy and configured ports, setting files that Installer writes and Updater reads back,
 * moving an old plain password to its stored form, reuse of saved agent settings, and certificate
 * install and binding. Installer and Updater share values through the config files in the install
 * folder and SettingManager's cache, which TestEnv clears for each test.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Bravolia.Audit;
using Xunit;

namespace Configuration.Tests
{
	[Collection("host")]
	public class SettingsTests
	{
		[Fact]
		public void LogNamesFeatureAndStep()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				inst.setLogger(env.LogFile);
				// AGENT selects the agent wording in the start, failure and completion lines
				// checked below.
				inst.CurrentFeatureType = "AGENT";
				inst.startLog();
				inst.printoutSettings();
				inst.compErrLog();
				inst.completeLog();
				string log = env.ReadLog();
				Assert.Contains("エージェントのインストールを開始します", log);
				Assert.Contains("製品バージョン:4.5.9", log);
				Assert.Contains("エージェントのインストールに失敗しました", log);
				Assert.Contains("エージェントのインストールを完了しました", log);
				// printoutSettings writes the product version and the service port, 18443 from
				// NewInstaller's config list.
				Assert.Contains("サービスポート：18443", log);
				// An empty list is refused with ArgumentNullException.
				Assert.Throws<ArgumentNullException>(() => inst.setConfigList(new ArrayList()));
			}
		}

		[Fact]
		public void FreePortsSkipListeningAndDefinedPorts()
		{
			using (TestEnv env = new TestEnv())
			{
				// below the ephemeral range: Mono counts every TCP socket as a listener, so the
				// test's own closed psql connections would take the neighbouring ports
				TcpListener listener = null;
				// Tries ports 20000, 20010 and so on until a bind succeeds; the steps of 10 leave
				// room for the range busy to busy+5 that the test searches.
				for (int p = 20000; listener == null; p += 10)
				{
					try { listener = new TcpListener(IPAddress.Loopback, p); listener.Start(); }
					catch (SocketException) { listener = null; }
				}
				try
				{
					int busy = ((IPEndPoint)listener.LocalEndpoint).Port;
					Installer inst = env.NewInstaller();
					// setDefinedPortList records these two ports, so getFreePorts skips them just
					// as it skips the listening port.
					inst.PortWCF = (busy + 1).ToString();
					inst.PortDatabase = (busy + 2).ToString();
					inst.setDefinedPortList();
					// Example: with busy = 20000, ports 20000, 20001 and 20002 are ruled out, so
					// both ports come from 20003 upward.
					int[] ports = inst.getFreePorts(busy, busy + 5, 2);
					Assert.Equal(2, ports.Length);
					Assert.DoesNotContain(busy, ports);
					Assert.DoesNotContain(busy + 1, ports);
					Assert.DoesNotContain(busy + 2, ports);
					// the ports handed out are defined now
					Assert.DoesNotContain(ports[0], inst.getFreePorts(busy, busy + 5, 1));
					// Every port in busy to busy+2 is taken, so the search has to fail.
					Assert.ThrowsAny<Exception>(() => inst.getFreePorts(busy, busy + 2, 1));
				}
				finally
				{
					listener.Stop();
				}
			}
		}

		[Fact]
		public void UpdaterReadsWhatInstallerWrote()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// Setting planePassword and reading password gives the stored form, which is what
				// setUserPass expects.
				string stored = new DBSetting { planePassword = env.Password }.password;
				inst.setUserPass(stored);
				Directory.CreateDirectory(inst.DBDataConfPath);
				inst.CreateAgentSettings();
				inst.CreateViewerSettings();

				Updater up = new Updater { CurrentVersion = "4.5.9" };
				up.setInstallPath(env.InstallPath);
				up.readSettings();
				up.setUserPass(stored);
				// Only the first eight entries are compared.
				Assert.Equal(inst.getConfigList().Cast<object>().Take(8), up.getConfigList().Cast<object>().Take(8));
				// Index 2 holds the plain password, as in NewInstaller's list.
				Assert.Equal(env.Password, up.getConfigList()[2]);
				Assert.True(up.checkSettingFiles(5));
			}
		}

		[Fact]
		public void OldPlainPasswordMovesToStoredForm()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				Directory.CreateDirectory(inst.DBDataConfPath);
				inst.CreateAgentSettings();
				inst.CreateViewerSettings();
				string config = Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config");
				AgentSetting old = SettingManager.getInstance().loadSettingFile<AgentSetting>(config);
				// Writing password directly saves "oldpass" in the file as plain text.
				old.DB.password = "oldpass";
				SettingManager.getInstance().saveSettingFile(config, old);

				// From version 2.0.0, readSettings takes the saved password as plain text and
				// returns it at index 2. The cached setting then holds it in stored form and still
				// gives "oldpass" through planePassword.
				Updater up = new Updater { CurrentVersion = "2.0.0" };
				up.setInstallPath(env.InstallPath);
				up.readSettings();
				Assert.Equal("oldpass", up.getConfigList()[2]);
				AgentSetting cached = SettingManager.getInstance().getSetting<AgentSetting>();
				Assert.NotEqual("oldpass", cached.DB.password);
				Assert.Equal("oldpass", cached.DB.planePassword);
			}
		}

		[Fact]
		public void ReusedDatabaseNeedsItsSavedAgentSettings()
		{
			using (TestEnv env = new TestEnv())
			{
				Installer inst = env.NewInstaller();
				// With IsMainDBReuse set and no agent config saved, CreateAgentSettings fails with
				// [INS0116].
				inst.IsMainDBReuse = true;
				Exception ex = Assert.ThrowsAny<Exception>(() => inst.CreateAgentSettings());
				Assert.Contains("[INS0116]", ex.Message);

				Installer first = env.NewInstaller();
				first.TableMaintenance_W = "3";
				Directory.CreateDirectory(first.DBDataConfPath);
				first.CreateAgentSettings();
				// The reusing installer keeps the first install's saved Table_Maintenance_W of 3
				// rather than writing its own.
				inst.CreateAgentSettings();
				AgentSetting saved = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(env.InstallPath, "VVAULTAUDITAgent.config"));
				Assert.Equal(3, saved.Basic.Table_Maintenance_W);
			}
		}

		[Fact]
		public void CertificatesAreInstalledAndBound()
		{
			using (TestEnv env = new TestEnv())
			{
				// Writes a self-signed root in DER form to RootCA.cer in the install folder, where
				// rootCertificate reads it.
				TestEnv.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=TestRoot -outform DER -keyout " + ConfigurationUtil.quartStr(Path.Combine(env.Root, "root.key")) + " -out " + ConfigurationUtil.quartStr(Path.Combine(env.InstallPath, "RootCA.cer")));
				Installer inst = env.NewInstaller();
				inst.rootCertificate();
				X509Certificate2 root = new X509Certificate2(Path.Combine(env.InstallPath, "RootCA.cer"));
				X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadOnly);
				// The root must land in the LocalMachine Root store, matched by thumbprint.
				Assert.NotEmpty(store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false));
				store.Close();

				inst.serverCertificate();
				X509Certificate2 server = new X509Certificate2(Path.Combine(env.InstallPath, CertificateSetting.CertFileName), CertificateSetting.CertPassWD);
				Assert.Equal("CN=127.0.0.1", server.Subject);
				Assert.True(server.HasPrivateKey);
				Assert.Contains(server.Thumbprint, TestEnv.Run("netsh.exe", "http show sslcert ipport=0.0.0.0:18443"), StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
