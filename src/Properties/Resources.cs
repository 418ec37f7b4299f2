/*
 * Reads SQL scripts embedded in the assembly. Each property builds the resource name
 * Configuration.Properties.<property>.sql and reads it anew on every access, so nothing is cached.
 */
using System.IO;

namespace Configuration.Properties
{
	/// <summary>
	/// 埋め込みリソースのSQLスクリプト
	/// </summary>
	internal static class Resources
	{
		private static string get(string name)
		{
			// A missing resource gives a null stream, which StreamReader rejects with
			// ArgumentNullException.
			using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("Configuration.Properties." + name + ".sql"))
			using (StreamReader reader = new StreamReader(s))
			{
				return reader.ReadToEnd();
			}
		}

		internal static string VAudit_create => get(nameof(VAudit_create));

		internal static string VAudit_update_1_2_0 => get(nameof(VAudit_update_1_2_0));

		internal static string VAudit_update_3_0_0 => get(nameof(VAudit_update_3_0_0));

		internal static string VAudit_update_3_0_4 => get(nameof(VAudit_update_3_0_4));

		internal static string VAudit_update_4_0_0 => get(nameof(VAudit_update_4_0_0));

		internal static string VAudit_update_4_1_0 => get(nameof(VAudit_update_4_1_0));

		internal static string VAudit_update_4_1_4 => get(nameof(VAudit_update_4_1_4));

		internal static string VAudit_update_4_5_8 => get(nameof(VAudit_update_4_5_8));

		internal static string VAudit_update_4_5_9 => get(nameof(VAudit_update_4_5_9));
	}
}
