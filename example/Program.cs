/*
 * Runs an installer's fresh install into a folder, an upgrade of that folder from an older
 * version, and then the viewer's upgrade. First it lays out a database folder with a bash script
 * and makes a self-signed root certificate with openssl. Then it drives the Installer, Updater and
 * ViewerUpdater objects, each pointed at the same install folder. Steps run through step print
 * their name first, so the last name before "failed:" shows where a run stopped. Any exception
 * inside the try returns exit code 1, and a full run returns 0.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

using Bravolia.Audit;
using Configuration;

namespace Example
{
	/// <summary>
	/// Plays the installer engine's part: a fresh install into a folder, an upgrade of it from an
	/// older version, then the viewer's upgrade.
	/// Usage: Example.exe INSTALL_DIR [OLD_VERSION] [COMMAND_LINE]
	/// </summary>
	public static class Program
	{
		private const string VERSION = "4.5.9";

		public static int Main(string[] args)
		{
			// args[0] is read before the try, so running with no arguments ends in an unhandled
			// exception instead of exit code 1.
			string installDir = Path.GetFullPath(args[0]);
			string oldVersion = args.Length > 1 ? args[1] : "1.0.0";
			// The DBSetting setter encrypts the text, so password holds the encrypted Base64 form,
			// and that form is what both Installer and Updater receive.
			string password = new DBSetting { planePassword = "example-password" }.password;
			try
			{
				// The folder is wrapped in double quotes so that a path with spaces stays one
				// script argument.
				run("bash", "stubs/pgsql.sh \"" + installDir + "\"");
				Console.WriteLine("pgsql stand-in laid out in " + installDir);
				// The key goes to /dev/null, so only the DER certificate RootCA.cer is left in the
				// install folder.
				run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=ExampleRoot -outform DER -keyout /dev/null -out \"" + Path.Combine(installDir, "RootCA.cer") + "\"");

				Installer inst = new Installer();
				inst.setInstallPath(installDir);
				inst.setCmdLine(args.Length > 2 ? args[2] : "");
				inst.setLogger(Path.Combine(installDir, "logs", "install.log"));
				inst.ServerName = "127.0.0.1";
				// Asks for two ports in the 15432 to 16432 range, and they fill the seventh and
				// eighth entries of the list below.
				int[] ports = inst.getFreePorts(15432, 16432, 2);
				inst.setConfigList(new ArrayList { "127.0.0.1", "vaudit", "", "vauditdb", Path.Combine(installDir, "dbdata"), Path.Combine(installDir, "tmpdata"),
					ports[0].ToString(), ports[1].ToString(), VERSION });
				inst.setUserPass(password);
				inst.CurrentFeatureType = "VAUDIT";
				// The database service is started before dbData and the later steps, and it is
				// stopped only near the end of the sequence.
				step("startLog", inst.startLog);
				step("dbCreate", inst.dbCreate);
				step("startDBService", inst.startDBService);
				step("dbData", inst.dbData);
				step("CreateTempDirectory", inst.CreateTempDirectory);
				step("CreateInfDirectory", inst.CreateInfDirectory);
				step("CreateAgentSettings", inst.CreateAgentSettings);
				step("CreateViewerSettings", inst.CreateViewerSettings);
				step("MaintService", inst.MaintService);
				Console.WriteLine("AgentService: skipped (Mono's installutil.exe can't register it here)");
				step("rootCertificate", inst.rootCertificate);
				step("serverCertificate", inst.serverCertificate);
				// The step name is built before enableAuditPolicy runs, so the printed policy
				// values show the state before enabling.
				step("readAuditPolicy: " + inst.readAuditPolicy() + " " + inst.getDisablePolicies(), inst.enableAuditPolicy);
				step("stopDBService", inst.stopDBService);
				step("completeLog", inst.completeLog);
				// File.ReadAllText throws if an expected config file was not written, which makes
				// the run fail here.
				Console.WriteLine(File.ReadAllText(Path.Combine(installDir, "VVAULTAUDITAgent.config")));
				Console.WriteLine(File.ReadAllText(Path.Combine(inst.CommonAppdataPath, "VVAULTAUDITViewer.config")));

				// the agent keeps its restoration setting in the install folder
				SettingManager.getInstance().saveSettingFile(Path.Combine(installDir, "VVAULTAUDITRestoration.config"), new RestorationSetting());
				// oldVersion defaults to "1.0.0" when no second argument is given.
				Updater up = new Updater { CurrentVersion = oldVersion, Version = VERSION };
				up.setInstallPath(installDir);
				up.setFolderPrograms(Path.Combine(installDir, "programs"));
				up.setLogger(Path.Combine(installDir, "logs", "update.log"));
				step("readSettings", up.readSettings);
				up.setUserPass(password);
				step("enableMaintService", up.enableMaintService);
				step("update from " + oldVersion, () => up.update());
				step("disableMaintService", up.disableMaintService);
				// Prints version.conf from the updater's DBDataConfPath after the update steps.
				Console.WriteLine("version file: " + File.ReadAllText(Path.Combine(up.DBDataConfPath, "version.conf")));

				ViewerUpdater vup = new ViewerUpdater { CurrentVersion = oldVersion, Version = VERSION };
				vup.setInstallPath(installDir);
				step("viewer update from " + oldVersion, () => vup.update());
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine("failed: " + e.Message);
				return 1;
			}
		}

		private static void step(string name, Action action)
		{
			Console.WriteLine(name);
			action();
		}

		/// <summary>
		/// Runs a program with both output streams redirected and throws InvalidOperationException
		/// carrying stderr and stdout on a nonzero exit code.
		/// </summary>
		private static void run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process p = Process.Start(psi))
			{
				// The stderr read starts before WaitForExit, and stdout is read only after the
				// exit when the message is built.
				string error = p.StandardError.ReadToEndAsync().Result;
				p.WaitForExit();
				if (p.ExitCode != 0)
				{
					throw new InvalidOperationException(file + " " + args + " failed: " + error + p.StandardOutput.ReadToEnd());
				}
			}
		}
	}
}
