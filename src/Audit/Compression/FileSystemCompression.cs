/*
 * Sets the NTFS compression attribute on a folder by building a compact.exe command line and
 * running it through ConfigurationUtil. Create only stores the path, and Compress chooses how far
 * the attribute reaches.
 */
using System.IO;
using System.Text;

using Configuration;

namespace Bravolia.Audit.Compression
{
	/// <summary>
	/// 圧縮の対象
	/// </summary>
	public enum CompressOption
	{
		/// <summary>
		/// フォルダとファイル
		/// </summary>
		STANDARD,

		/// <summary>
		/// フォルダだけ（以後に作られるファイルが圧縮される）
		/// </summary>
		CompressFolderTreeOnly
	}

	/// <summary>
	/// NTFS圧縮属性の設定（compact.exeで行う）
	/// </summary>
	public class FileSystemCompression
	{
		private readonly string path;

		private FileSystemCompression(string path)
		{
			this.path = path;
		}

		public static FileSystemCompression Create(string path)
		{
			return new FileSystemCompression(path);
		}

		/// <summary>
		/// 圧縮属性を設定します。
		/// </summary>
		/// <param name="recursive">サブフォルダも対象にするか</param>
		/// <param name="option">対象</param>
		public void Compress(bool recursive, CompressOption option)
		{
			StringBuilder args = new StringBuilder("/C /I /Q");
			if (option == CompressOption.STANDARD)
			{
				// /C compresses, /I continues past errors and /Q keeps the report short. In
				// recursive STANDARD mode, /S: is joined directly to the quoted path so compact
				// walks the whole tree, files included.
				args.Append(recursive ? " /S:" : " ").Append(ConfigurationUtil.quartStr(path));
			}
			else
			{
				// In folder-only mode each subfolder is named instead of using /S, so only the
				// folders are marked. The list is taken at call time, so folders made afterwards
				// are not included.
				args.Append(" ").Append(ConfigurationUtil.quartStr(path));
				if (recursive)
				{
					foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
					{
						args.Append(" ").Append(ConfigurationUtil.quartStr(dir));
					}
				}
			}
			ConfigurationUtil.execTool("compact.exe", args.ToString());
		}
	}
}
