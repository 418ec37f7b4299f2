/*
 * Connects to a folder before use. A UNC path is mapped with net.exe use, and any other path only
 * has to exist.
 */
using System.IO;
using System.Text;

using Configuration;

namespace Bravolia.Audit
{
	/// <summary>
	/// フォルダへの接続（ネットワークフォルダはnet.exe useで接続する）
	/// </summary>
	public static class FSSecurityUtil
	{
		/// <summary>
		/// フォルダに接続します。\\server\share形式ならネットワーク接続し、ローカルなら存在を確認します。
		/// </summary>
		public static void driveConnect(string path, string user, string pass)
		{
			if (!path.StartsWith(@"\\"))
			{
				if (!Directory.Exists(path))
				{
					throw new DirectoryNotFoundException("フォルダが見つかりません：" + path);
				}
				return;
			}
			// Only the server and share are mapped. For example, \\host\share\sub gives parts
			// host, share and sub, and net use gets \\host\share. A path with no share part has
			// one element, so parts[1] throws.
			string[] parts = path.Substring(2).Split('\\');
			StringBuilder args = new StringBuilder("use ").Append(ConfigurationUtil.quartStr(@"\\" + parts[0] + @"\" + parts[1]));
			// The password goes before /user, and either one is left out when empty.
			if (!string.IsNullOrEmpty(pass))
			{
				args.Append(" ").Append(ConfigurationUtil.quartStr(pass));
			}
			if (!string.IsNullOrEmpty(user))
			{
				args.Append(" /user:").Append(ConfigurationUtil.quartStr(user));
			}
			ConfigurationUtil.execTool("net.exe", args.ToString());
		}
	}
}
