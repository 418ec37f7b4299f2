/*
 * Lists failure points; DBInstaller passes DbInit and DbDir to ErrorGenerator.riseError just
 * before the step each one names, inside that step's try block.
 */
namespace Configuration
{
	/// <summary>
	/// エラー要因の一覧
	/// </summary>
	public enum EnumError
	{
		None,

		ReadSettings,

		StartServiceDB,

		StopServiceDB,

		StopServiceTimeOut,

		GetFreePorts,

		DbDir,

		DbInit,

		DbData,

		DbTable,

		DbPass,

		SaveAgentSettings,

		SaveViewerSettings,

		SetAccessAuthority,

		Dispose,

		AgentService,

		PGroongaSetting,

		DBUpBackUpTable,

		DBUpRestoreTable,

		DBUpBackUpFolder,
	}

}
