using System;

namespace Configuration
{
	/// <summary>
	/// psqlがSQLのエラーを返したときの例外
	/// </summary>
	public class FailDBControleException : Exception
	{
		/// <summary>
		/// duplicate_table（インデックスなどのリレーションも含む）
		/// </summary>
		public const string TABLE_ALREADY_EXISTS = "42P07";

		/// <summary>
		/// duplicate_column
		/// </summary>
		public const string COLUMN_ALREADY_EXISTS = "42701";

		/// <summary>
		/// duplicate_object
		/// </summary>
		public const string OBJECT_ALREADY_EXISTS = "42710";

		/// <summary>
		/// PostgreSQLのSQLSTATE
		/// </summary>
		public string ErrorCode { get; private set; }

		/// <summary>
		/// エラーになったSQLの情報（psqlのエラーメッセージ）
		/// </summary>
		public string ErrorSql { get; private set; }

		public FailDBControleException(string message, string code) : base(message)
		{
			ErrorCode = code;
			ErrorSql = message;
		}
	}
}
