/*
 * Cursor shapes the app can request; Wait is 0 and the rest count up by one.
 */
namespace BrivaVo.ConnectHub3.Maui.Utility
{
	public enum CursorIcon
	{
		Wait = 0,
		Hand,
		Arrow,
		IBeam,
		Cross,
		SizeAll,
	}
}
