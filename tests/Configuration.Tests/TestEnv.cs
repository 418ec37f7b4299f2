using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using Bravolia.Audit;
using Xunit;

namespace Configuration.Tests
{
	/// <summary>
	/// Tests share the library's singletons and static state, so they run one at a time.
	/// </summary>
	[CollectionDefinition("host", DisableParallelization = true)]
	public class HostCollection
	{
	}

	/// <summary>
	/// One test's machine: an install folder with the pgsql layout, a DB data root, a tmp root,
	/// the Windows stand-ins' state folder and a free port.
	/// </summary>
	public sealed class TestEnv : IDisposable
	{
		public static readonly string RepoRoot = findRepoRoot();

		public readonly string Root;
		public readonly string InstallPath;
		public readonly string DBRoot;
		public readonly string TmpRoot;
		public readonly string StatePath;
		public readonly string Port = freePort().ToString();
		public readonly string Password = "p@ss'word";

		static TestEnv()
		{
			Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		public TestEnv()
		{
			Root = Path.Combine(Path.GetTempPath(), "cfg test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			InstallPath = Path.Combine(Root, "install");
			DBRoot = Path.Combine(Root, "dbroot");
			TmpRoot = Path.Combine(Root, "tmproot");
			StatePath = Path.Combine(Root, "winstub");
			Directory.CreateDirectory(Path.Combine(InstallPath, "logs"));
			Environment.SetEnvironmentVariable("WINSTUB_STATE", StatePath);
			Run("bash", Path.Combine(RepoRoot, "stubs", "pgsql.sh") + " " + ConfigurationUtil.quartStr(InstallPath));
			resetStatics();
		}

		public string LogFile => Path.Combine(InstallPath, "logs", "install.log");

		public string ReadLog()
		{
			using (var fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(fs))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// An installer given its inputs the way the installer engine gives them.
		/// </summary>
		public Installer NewInstaller()
		{
			Installer inst = new Installer();
			inst.setInstallPath(InstallPath);
			inst.setConfigList(new ArrayList { "127.0.0.1", "vaudit", Password, "vauditdb", DBRoot, TmpRoot, Port, "18443", "4.5.9" });
			return inst;
		}

		/// <summary>
		/// Runs a command to its end and returns its standard output; fails on a non-zero exit.
		/// </summary>
		public static string Run(string file, string args, string password = null)
		{
			var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			if (password != null)
			{
				psi.EnvironmentVariables["PGPASSWORD"] = password;
			}
			using (Process p = Process.Start(psi))
			{
				string err = p.StandardError.ReadToEndAsync().Result;
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, file + " " + args + " failed: " + output + err);
				return output;
			}
		}

		/// <summary>
		/// psql as the DB role with its password, over 127.0.0.1; unaligned output without headers.
		/// </summary>
		public string Psql(string sql, string db = "vauditdb")
		{
			return Run(Path.Combine(InstallPath, "pgsql", "bin", "psql.exe"),
				string.Format("-X -q -A -t -v ON_ERROR_STOP=1 -h 127.0.0.1 -p {0} -U vaudit -d {1} -c \"{2}\"", Port, db, sql.Replace("\"", "\\\"")), Password).Trim();
		}

		public void Dispose()
		{
			foreach (string data in Directory.Exists(DBRoot) ? Directory.GetDirectories(DBRoot) : new string[0])
			{
				if (File.Exists(Path.Combine(data, "postmaster.pid")))
				{
					Run(Path.Combine(InstallPath, "pgsql", "bin", "pg_ctl.exe"), "stop -w -m immediate -D " + ConfigurationUtil.quartStr(data));
				}
			}
			log4net.LogManager.ResetConfiguration();
			Directory.Delete(Root, true);
		}

		private static void resetStatics()
		{
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
			object errors = typeof(ErrorGenerator).GetField("errors", flags).GetValue(ErrorGenerator.GetInstance());
			errors.GetType().GetMethod("Clear").Invoke(errors, null);
			((IDictionary)typeof(SettingManager).GetField("cache", flags).GetValue(SettingManager.getInstance())).Clear();
			typeof(Updater).GetField("isResetMonitoringStatusExecuted", flags).SetValue(null, false);
			typeof(Updater).GetField("_updateTabNum", flags).SetValue(null, null);
		}

		private static int freePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static string findRepoRoot()
		{
			DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
			{
				dir = dir.Parent;
			}
			return dir.FullName;
		}
	}
}
