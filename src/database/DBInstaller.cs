/*
 * Prepares and initializes the database data directory. PrepareDBDataDirectory creates the
 * directory if needed and applies access rights; InitializeDB then requires that directory to be
 * empty before running ExecuteInitializeDB. Each step wraps its failures in a tagged message.
 */
using System;
using System.IO;

namespace Configuration.database
{
	class DBInstaller : AbstDBInstaller
	{

        #region AbstInstaller メンバ

        public override string FeatureType
		{
			get { return "0"; }
		}

		/// <summary>
		/// The emptiness check runs before the try, so a missing directory surfaces as a raw
		/// DirectoryNotFoundException rather than INS0107; calling PrepareDBDataDirectory first
		/// avoids this.
		/// </summary>
		public override void InitializeDB()
		{

			// 既にファイルが存在している（＝空ではない）場合は、データ初期化できない
			if (Directory.GetFileSystemEntries(DBDataPath).Length != 0)
			{
				throw new InvalidOperationException("DBデータ保存ディレクトリが空ではありません。[INS0106]");
			}

			try
			{
                logger.Info("データベース初期化実行：" + UserName);
				ErrorGenerator.GetInstance().riseError(EnumError.DbInit);
				ExecuteInitializeDB();
			}
			catch (Exception ex)
			{
				throw new Exception("DBデータの初期化中にエラーがありました。[INS0107]", ex);
			}
		}


		public override void PrepareDBDataDirectory()
		{
			try
			{
				ErrorGenerator.GetInstance().riseError(EnumError.DbDir);
				//DBデータ(DATATable)保存ディレクトリ存在チェック
				if (!Directory.Exists(DBDataPath))
				{
					//存在しない場合は新規で作成する
                    logger.InfoFormat("DBデータディレクトリを新規作成します。パス：{0}", DBDataPath);
					Directory.CreateDirectory(DBDataPath);
				}
				// Access rights are applied on every call, including when the directory already
				// existed.
				SetAuthority();
			}
			catch (Exception ex)
			{
				// データが既にある場合でも、バックアップ作成等のためにアクセスする可能性が
				// あるのでDBデータディレクトリにアクセスできることだけは確認しておく
				throw new InvalidOperationException("DBデータディレクトリにアクセスできません。[INS0105]", ex);
			}
		}


		public override void SetAuthority()
		{
            ConfigurationUtil.setSecureAccessAuthority(DBDataPath);
        }

        #endregion

    }
}
