/*
 * Parses an argument array into ordered key/value pairs, where a dash word becomes the key of the
 * next word.
 */
using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// コンソールパラメータの一覧
	/// 「-」で始まる語はキーで、次の語がその値。それ以外の語はキーを持たない値。
	/// </summary>
	public class ConsoleParamList : List<KeyValuePair<string, string>>
	{
		/// <summary>
		/// 語の並びを解析して追加します。
		/// </summary>
		/// <param name="args">語の並び</param>
		public void AddAll(string[] args)
		{
			string key = null;
			foreach (string arg in args)
			{
				if (string.IsNullOrEmpty(arg))
				{
					continue;
				}
				// A dash word that comes right after a key is taken as that key's value, so "-a
				// -b" yields (-a, -b).
				if (key == null && arg.StartsWith("-"))
				{
					key = arg;
					continue;
				}
				Add(new KeyValuePair<string, string>(key, arg));
				key = null;
			}
			if (key != null)
			{
				Add(new KeyValuePair<string, string>(key, ""));
			}
		}
	}
}
