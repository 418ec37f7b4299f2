/*
 * Reads and changes Windows audit policy one subcategory at a time by running auditpol.exe through
 * ConfigurationUtil. Subcategories are given by GUID in braced form, and success and failure
 * auditing are handled as separate flags.
 */
using System;
using System.Collections.Generic;

using Configuration;

namespace Bravolia.Audit
{
	/// <summary>
	/// 監査ポリシー（サブカテゴリ単位）の読み書き（auditpol.exeで行う）
	/// </summary>
	public class AuditPolicyManager
	{
		/// <summary>
		/// 詳細なファイル共有の監査
		/// </summary>
		public static readonly Guid Audit_DetailedFile_Share = new Guid("0CCE9244-69AE-11D9-BED3-505054503030");

		/// <summary>
		/// ログオンの監査
		/// </summary>
		public static readonly Guid Audit_Logon_Logon = new Guid("0CCE9215-69AE-11D9-BED3-505054503030");

		/// <summary>
		/// 監査するイベント
		/// </summary>
		public enum AuditEvent
		{
			SUCCESS,
			FAILURE
		}

		/// <summary>
		/// サブカテゴリの監査設定
		/// </summary>
		public struct AUDIT_POLICY_INFORMATION
		{
			public Guid AuditSubCategoryGuid;

			/// <summary>
			/// 1:成功、2:失敗の組み合わせ
			/// </summary>
			public uint AuditingInformation;
		}

		/// <summary>
		/// サブカテゴリでイベントが監査されているか返します。
		/// </summary>
		public bool readAuditPolicy(Guid subcategory, AuditEvent auditEvent)
		{
			List<string> output;
			if (ConfigurationUtil.runTool("auditpol.exe", "/get /subcategory:" + subcategory.ToString("B") + " /r", out output) != 0 || output.Count < 2)
			{
				throw new InvalidOperationException("監査ポリシーを読めません：" + subcategory + " " + string.Join(" ", output));
			}
			// CSVの5列目（Inclusion Setting）が「Success」「Failure」「Success and Failure」「No Auditing」
			string setting = output[1].Split(',')[4];
			// Contains also covers the combined setting: "Success and Failure" matches either
			// event, while "No Auditing" matches neither.
			return setting.Contains(auditEvent == AuditEvent.SUCCESS ? "Success" : "Failure");
		}

		/// <summary>
		/// サブカテゴリの監査設定を変更します。
		/// </summary>
		public void ModificationAuditPolicy(AUDIT_POLICY_INFORMATION policy)
		{
			// Bit 1 drives /success and bit 2 drives /failure. For example, AuditingInformation 3
			// enables both, and 2 disables success and enables failure.
			string args = string.Format("/set /subcategory:{0} /success:{1} /failure:{2}", policy.AuditSubCategoryGuid.ToString("B"),
				(policy.AuditingInformation & 1) != 0 ? "enable" : "disable", (policy.AuditingInformation & 2) != 0 ? "enable" : "disable");
			ConfigurationUtil.execTool("auditpol.exe", args);
		}
	}
}
