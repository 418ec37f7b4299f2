/*
 * Keeps every attribute and child element of the MA server section as raw XML nodes, so the
 * content is written back exactly as it was read.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Bravolia.Audit
{
	/// <summary>
	/// MAサーバーの設定（中身はそのまま読み書きする）
	/// </summary>
	public class MASetting
	{
		[XmlAnyAttribute]
		public XmlAttribute[] Attributes { get; set; }

		[XmlAnyElement]
		public XmlElement[] Elements { get; set; }
	}
}
