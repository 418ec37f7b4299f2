/*
 * Compares version number arrays element by element, and a shorter array ranks below a longer one
 * with the same prefix.
 */
namespace Common
{
	/// <summary>
	/// 共通ユーティリティ
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// バージョン番号を先頭の要素から順に比較します。null（バージョンなし）はどのバージョンよりも小さいとみなします。
		/// </summary>
		/// <returns>aが小さければ負、等しければ0、大きければ正</returns>
		public static int Compare(int[] a, int[] b)
		{
			if (a == null || b == null)
			{
				// Two nulls give 0-0=0, and null against non-null gives -1 or 1.
				return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			}
			for (int i = 0; i < a.Length && i < b.Length; i++)
			{
				if (a[i] != b[i])
				{
					return a[i].CompareTo(b[i]);
				}
			}
			return a.Length.CompareTo(b.Length);
		}
	}
}
