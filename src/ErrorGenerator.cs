/*
 * A process-wide singleton holds the error causes chosen for a test run. Code calls riseError at
 * named points, and it throws InvalidOperationException when setErrorMode enabled that cause.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using log4net;

namespace Configuration
{
	/// <summary>
	/// 試験用のエラー発生器
	/// コマンドラインで指定したエラー要因の箇所で例外を発生させる。
	/// </summary>
	public class ErrorGenerator
	{
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly ErrorGenerator instance = new ErrorGenerator();

		private readonly HashSet<EnumError> errors = new HashSet<EnumError>();

		/// <summary>
		/// 現在処理中の機能
		/// </summary>
		public EnumFeature CurrentFeatureType { get; set; }

		private ErrorGenerator()
		{
		}

		public static ErrorGenerator GetInstance()
		{
			return instance;
		}

		/// <summary>
		/// 発生させるエラー要因を設定します。
		/// </summary>
		/// <param name="names">空白区切りのエラー要因名</param>
		public void setErrorMode(string names)
		{
			// Names are split on whitespace and matched to enum names without regard to case.
			// Unknown names are logged and skipped, and duplicates collapse in the set.
			foreach (string name in names.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
			{
				EnumError error;
				if (Enum.TryParse(name, true, out error))
				{
					logger.InfoFormat("エラー発生モード：{0}", error);
					errors.Add(error);
				}
				else
				{
					logger.WarnFormat("不明なエラー要因のため無視します：{0}", name);
				}
			}
		}

		/// <summary>
		/// 指定のエラー要因が設定されていれば例外を発生させます。
		/// </summary>
		public void riseError(EnumError error)
		{
			if (isErrExist(error))
			{
				// The message carries the cause together with the CurrentFeatureType that the
				// caller set.
				throw new InvalidOperationException(string.Format("エラー発生モードによるエラー：{0}（{1}）", error, CurrentFeatureType));
			}
		}

		/// <summary>
		/// 指定のエラー要因が設定されているか返します。
		/// </summary>
		public bool isErrExist(EnumError error)
		{
			return errors.Contains(error);
		}
	}
}
