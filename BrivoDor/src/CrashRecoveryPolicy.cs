/*
 * Decides whether a UI exception is the known failure to load the accessibility bridge for popups
 * and can therefore be swallowed. The exception's type must be a load-failure type. Its combined
 * text (type name, message, file or type name, stack) must contain the bridge frame name and
 * either the Accessibility assembly name or the MSAA dll name.
 */
using System;
using System.IO;

namespace BrivoDor;

/// <summary>
/// WPF 全局异常处理与自检共用的可恢复 UI 异常判据,避免自检与生产 handler 判断分叉。
/// 可恢复的情形:弹出窗口的 MSAA→UIA 辅助功能桥(Accessibility 程序集 / oleacc)加载失败。
/// </summary>
internal static class CrashRecoveryPolicy
{
    internal const string AccessibilityAssembly = "Accessibility";
    internal const string PopupBridgeFrame = "ForceMsaaToUiaBridge";
    internal const string MsaaDll = "oleacc";

    public static bool IsRecoverableUiException(Exception? ex)
    {
        if (ex is null || !IsLoadFailureType(ex.GetType())) return false;
        return IsWpfAccessibilityBridgeFailure(ex.GetType(), LayerText(ex));
    }

    internal static bool TryHandleDispatcherException(Exception ex, Action markHandled,
        Action<Exception>? onSwallowed = null)
    {
        if (!IsRecoverableUiException(ex)) return false;
        // The callback runs before the event is marked handled, so logging sees the exception
        // first.
        onSwallowed?.Invoke(ex);
        markHandled();
        return true;
    }

    internal static string LayerText(Exception ex)
    {
        var l = ex.GetType().FullName + "\n" + ex.Message;
        switch (ex)
        {
            case FileNotFoundException f: l += "\n" + f.FileName; break;
            case FileLoadException f: l += "\n" + f.FileName; break;
            case BadImageFormatException f: l += "\n" + f.FileName; break;
            case TypeLoadException f: l += "\n" + f.TypeName; break;
        }
        // The stack trace is included because the bridge frame name is looked for there.
        return l + "\n" + ex.StackTrace;
    }

    internal static bool IsWpfAccessibilityBridgeFailure(Type? type, string? layerText)
    {
        if (type is null || !IsLoadFailureType(type)) return false;
        var t = layerText ?? "";
        if (!t.Contains(PopupBridgeFrame, StringComparison.Ordinal)) return false;
        return t.Contains(AccessibilityAssembly, StringComparison.Ordinal)
            || t.Contains(MsaaDll, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsLoadFailureType(Type type) =>
        typeof(FileNotFoundException).IsAssignableFrom(type)
        || typeof(TypeLoadException).IsAssignableFrom(type)
        || typeof(DllNotFoundException).IsAssignableFrom(type)
        || typeof(FileLoadException).IsAssignableFrom(type)
        || typeof(BadImageFormatException).IsAssignableFrom(type);
}
