/*
 * Checks event log settings by parsing the text that wevtutil.exe gl prints.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Configuration;

namespace Bravolia.Audit
{
	/// <summary>
	/// Windowsの監査設定の確認（wevtutil.exeで読む）
	/// </summary>
	public static class WindowsAuditChecker
	{
		/// <summary>
		/// イベントログの最大サイズが指定のバイト数以上か返します。
		/// </summary>
		public static bool isLogSizeLarge(string logName, long bytes)
		{
			List<string> output;
			if (ConfigurationUtil.runTool("wevtutil.exe", "gl " + ConfigurationUtil.quartStr(logName), out output) != 0)
			{
				throw new InvalidOperationException("イベントログの設定を読めません：" + logName + " " + string.Join(" ", output));
			}
			foreach (string line in output)
			{
				// The first line starting with maxSize: decides the result, and the value is read
				// as bytes.
				Match m = Regex.Match(line, @"^\s*maxSize:\s*(\d+)");
				if (m.Success)
				{
					return long.Parse(m.Groups[1].Value) >= bytes;
				}
			}
			// If no maxSize line is found, it throws instead of guessing.
			throw new InvalidOperationException("イベントログの最大サイズがわかりません：" + logName);
		}
	}
}
