/*
 * Asks the user what to share and returns a share target, or null when the choice is cancelled.
 * When direct capture item creation is supported, the app's own picker dialog is shown modally and
 * its result is used as is. Otherwise the system capture picker runs against the owner window's
 * handle, and the picked item goes through Resolve. Resolve gathers the current shareable displays
 * and windows and measures each window with GetWindowRect. It hands everything to ShareTargetMatch
 * and maps the verdict to a target that still carries the capture item.
 */
using Windows.Graphics.Capture;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 共享入口：支持直接创建捕获项时走 NordeLix 自绘的 <see cref="SharePickerWindow"/>；
/// 否则（1809 兼容路径）走系统选择器 Win32ScreenCapture.PickItemAsync，再把选中项还原成共享目标。
/// </summary>
internal static class ShareTargetPicker
{
    public static async Task<SharePickerWindow.ShareTarget?> PickAsync(System.Windows.Window owner)
    {
        if (Win32ScreenCapture.SupportsDirectItemCreation)
        {
            var dlg = new SharePickerWindow { Owner = owner };
            // ShowDialog returns true only on confirmation; false and null (window closed) both
            // count as cancel.
            return dlg.ShowDialog() == true ? dlg.Result : null;
        }

        // The handle is zero if the owner's native window has not been created yet.
        nint ownerHwnd = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        NordeLixLog.D($"share: 系统选择器(1809 兼容路径) owner=0x{ownerHwnd.ToInt64():X}");

        GraphicsCaptureItem? item = await Win32ScreenCapture.PickItemAsync(ownerHwnd);
        if (item == null)
        {
            NordeLixLog.D("share: 系统选择器已取消");
            return null;
        }

        var target = Resolve(item);
        NordeLixLog.D($"share: 系统选择器选中「{target.Title}」" +
                      $"{item.Size.Width}x{item.Size.Height} " +
                      $"window=0x{target.WindowId.ToInt64():X} display=0x{target.DisplayId.ToInt64():X} " +
                      $"windowShare={target.IsWindowShare}");
        return target;
    }

    /// <summary>
    /// GraphicsCaptureItem.NativeHandle 并非可靠的 HMONITOR / HWND，用错会触发 E_INVALIDARG，
    /// 表现为"白屏 / 灰色断流 / 海报冻结"。这里只做按尺寸 + 标题的几何匹配；结论必须经真机验证。
    /// 以往"仅窗口 → 窗口共享、否则 → 整屏共享"的回退无任何验证依据，却会把单个窗口选择
    /// 静默加宽成整屏共享，是真实隐私缺陷，现已废弃。
    /// </summary>
    internal static SharePickerWindow.ShareTarget Resolve(GraphicsCaptureItem item)
    {
        int width = item.Size.Width;
        int height = item.Size.Height;
        // The fallback text only sets the label; the match below still receives the raw
        // DisplayName.
        string title = string.IsNullOrWhiteSpace(item.DisplayName) ? "共享内容" : item.DisplayName;

        var displayCandidates = new List<ShareTargetMatch.DisplayCandidate>();
        foreach (var d in Win32ScreenCapture.ListShareableDisplays())
            displayCandidates.Add(new ShareTargetMatch.DisplayCandidate(d.Id, d.Frame.Width, d.Frame.Height));

        var windowCandidates = new List<ShareTargetMatch.WindowCandidate>();
        foreach (var w in Win32ScreenCapture.ListShareableWindows())
        {
            int pw = 0, ph = 0;
            var rc = new Win32.RECT();
            // If GetWindowRect fails the window keeps 0x0, so it can still be matched by title but
            // is not picked out by size among same-titled windows.
            if (Win32.GetWindowRect(w.Id, ref rc)) { pw = rc.Width; ph = rc.Height; }
            windowCandidates.Add(new ShareTargetMatch.WindowCandidate(w.Id, w.Title, pw, ph));
        }

        var result = ShareTargetMatch.Resolve(item.DisplayName, width, height, displayCandidates, windowCandidates);
        // Every kind keeps the original capture item; only the ids and IsWindowShare differ, and
        // the unresolved case leaves both ids zero as its marker.
        return result.Kind switch
        {
            ShareTargetMatch.TargetKind.Window =>
                new SharePickerWindow.ShareTarget(title, result.WindowId, nint.Zero, result.WindowTitle, item, IsWindowShare: true),
            ShareTargetMatch.TargetKind.Display =>
                new SharePickerWindow.ShareTarget(title, nint.Zero, result.DisplayId, "", item, IsWindowShare: false),
            // 匹配不到：绝不静默加宽成整屏共享。返回一个标记为"需重选"的目标，由调用方拒绝并提示。
            _ => new SharePickerWindow.ShareTarget(title, nint.Zero, nint.Zero, title, item, IsWindowShare: false),
        };
    }
}
