/*
 * What can be shared right now, as share targets: every shareable display, then every shareable
 * window in Z order. Used by the share picker and by the automatic share of the -autoShareWindow
 * diagnostics run.
 */
using NordeLix;

namespace BrivoDor.ScreenShare;

public static class ScreenShareDiag
{
    public static class ScreenShareDiagBridge
    {
        public static IEnumerable<SharePickerWindow.ShareTarget> EnumerateShareSources()
        {
            foreach (var d in Win32ScreenCapture.ListShareableDisplays())
                yield return new SharePickerWindow.ShareTarget(d.Title, nint.Zero, d.Id, "", null, false);
            foreach (var w in Win32ScreenCapture.ListShareableWindows())
                yield return new SharePickerWindow.ShareTarget(w.Title, w.Id, nint.Zero, w.Title, null, true);
        }
    }
}
