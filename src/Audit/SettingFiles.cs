/*
 * Maps a row of the setting_files table and turns its stored XML text back into a settings object
 * of the type the caller asks for.
 */
using System.IO;
using System.Xml.Serialization;

using Bravolia.Audit.DB;

namespace Bravolia.Audit
{
	/// <summary>
	/// setting_filesテーブルに保存した設定ファイル
	/// </summary>
	[Table(Name = "setting_files")]
	public class SettingFiles
	{
		public string filename { get; set; }

		public string setting_txt { get; set; }

		/// <summary>
		/// 設定の本文を設定クラスに展開します。
		/// </summary>
		public T getSettingObj<T>()
		{
			// setting_txt must hold XML for type T. A null value makes StringReader throw
			// ArgumentNullException.
			using (StringReader reader = new StringReader(setting_txt))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}
	}
}
