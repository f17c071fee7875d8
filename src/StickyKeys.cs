using System.Runtime.InteropServices;

/// <summary>
/// On Windows, Allow(false) keeps the Sticky Keys shortcut (Shift pressed five times) from breaking
/// into the game, and Allow(true) puts back the player's own setting. On other systems it does
/// nothing.
/// </summary>
public static class StickyKeys
{
	[StructLayout(LayoutKind.Sequential)]
	struct STICKYKEYS
	{
		public uint cbSize;
		public uint dwFlags;
	}

	const uint SPI_GETSTICKYKEYS = 0x003A;
	const uint SPI_SETSTICKYKEYS = 0x003B;
	const uint SKF_STICKYKEYSON = 0x00000001;
	const uint SKF_HOTKEYACTIVE = 0x00000004;
	const uint SKF_CONFIRMHOTKEY = 0x00000008;

	[DllImport("user32.dll")]
	static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref STICKYKEYS pvParam, uint fWinIni);

	// The player's own setting, read once before it is first changed.
	static STICKYKEYS startup;
	static bool saved = false;

	public static void Allow(bool allow)
	{
		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			return;
		if (!saved) {
			startup.cbSize = (uint)Marshal.SizeOf<STICKYKEYS>();
			SystemParametersInfo(SPI_GETSTICKYKEYS, startup.cbSize, ref startup, 0);
			saved = true;
		}
		STICKYKEYS keys = startup;
		// A player who has Sticky Keys on keeps them; otherwise only the shortcut is switched off.
		if (!allow && (keys.dwFlags & SKF_STICKYKEYSON) == 0)
			keys.dwFlags &= ~(SKF_HOTKEYACTIVE | SKF_CONFIRMHOTKEY);
		SystemParametersInfo(SPI_SETSTICKYKEYS, keys.cbSize, ref keys, 0);
	}
}
