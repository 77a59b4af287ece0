/*
 * A non-window share always uses a child window; a window share does only with a window id and no
 * picker item, and picker-only sources never get input.
 */
namespace BrivoDor.Overlay;

/// <summary>
/// Decides whether a share preview is hosted as a child window and whether it
/// may receive user input.
/// </summary>
public static class ShareCapturePolicy
{
	public static (bool UseChildWindow, bool AllowUserInput) For(
		bool windowShare, bool hasWindowId, bool hasDisplayId, bool hasPickerItem)
	{
		bool isWindowSource = !windowShare || (hasWindowId && !hasPickerItem);
		bool isPickerItemSource = hasPickerItem && !hasWindowId && !hasDisplayId;
		return (isWindowSource, isWindowSource && !isPickerItemSource);
	}
}
