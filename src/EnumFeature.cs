/*
 * Enumerates three feature kinds, VAUDIT, AGENT and VIEWER, in that declaration order.
 */
namespace Configuration
{
	public enum EnumFeature
	{
		VAUDIT,
		AGENT,
		VIEWER
	}
}
