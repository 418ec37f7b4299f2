/*
 * Reads and writes settings as XML files through one process-wide instance. For each settings type
 * it remembers the last object loaded or saved and the file path. getSetting needs an earlier load
 * or save of that type. The path-less saveSettingFile writes back to the remembered path, and
 * updateOnlyCache swaps the object without touching the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

using log4net;

namespace Bravolia.Audit
{
	/// <summary>
	/// 設定ファイル（XML）の読み書きと、読み書きした設定の保持
	/// </summary>
	public class SettingManager
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly SettingManager instance = new SettingManager();

		/// <summary>
		/// 設定の型ごとに、最後に読み書きした設定とファイルのパス
		/// </summary>
		private readonly Dictionary<Type, KeyValuePair<string, object>> cache = new Dictionary<Type, KeyValuePair<string, object>>();

		/// <summary>
		/// Private so that getInstance's single object, and its cache, is shared by every caller.
		/// </summary>
		private SettingManager()
		{
		}

		public static SettingManager getInstance()
		{
			return instance;
		}

		/// <summary>
		/// 設定ファイルを読み込み、保持します。
		/// </summary>
		public T loadSettingFile<T>(string path)
		{
			logger.InfoFormat("設定ファイルを読み込みます：{0}", path);
			T setting;
			// FileMode.Open throws FileNotFoundException for a missing file. The cache is updated
			// only after a successful deserialize, so a failed load leaves the old entry in place.
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				setting = (T)new XmlSerializer(typeof(T)).Deserialize(fs);
			}
			// There is one entry per type, so loading a second file of the same type replaces both
			// the path and the object.
			cache[typeof(T)] = new KeyValuePair<string, object>(path, setting);
			return setting;
		}

		/// <summary>
		/// 読み込みか保存で保持した設定を返します。
		/// </summary>
		public T getSetting<T>()
		{
			KeyValuePair<string, object> entry;
			if (!cache.TryGetValue(typeof(T), out entry))
			{
				throw new InvalidOperationException("設定が読み込まれていません：" + typeof(T).Name);
			}
			return (T)entry.Value;
		}

		/// <summary>
		/// 設定をファイルに保存し、保持します。
		/// </summary>
		public void saveSettingFile<T>(string path, T setting)
		{
			logger.InfoFormat("設定ファイルを保存します：{0}", path);
			// FileMode.Create truncates an existing file before writing.
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				new XmlSerializer(typeof(T)).Serialize(fs, setting);
			}
			cache[typeof(T)] = new KeyValuePair<string, object>(path, setting);
		}

		/// <summary>
		/// 設定を読み込んだファイルに保存します。
		/// </summary>
		public void saveSettingFile<T>(T setting)
		{
			KeyValuePair<string, object> entry;
			if (!cache.TryGetValue(typeof(T), out entry))
			{
				throw new InvalidOperationException("設定ファイルのパスがわかりません：" + typeof(T).Name);
			}
			// Writes to the path from the last load or save of the same type.
			saveSettingFile(entry.Key, setting);
		}

		/// <summary>
		/// ファイルには保存せず、保持している設定だけを置き換えます。
		/// </summary>
		public void updateOnlyCache<T>(T setting)
		{
			KeyValuePair<string, object> entry;
			// With no entry, TryGetValue leaves a default pair, so the cache keeps the object with
			// a null path.
			cache.TryGetValue(typeof(T), out entry);
			cache[typeof(T)] = new KeyValuePair<string, object>(entry.Key, setting);
		}
	}
}
