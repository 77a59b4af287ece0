/*
 * Writes text to the clipboard, making up to eight attempts with a 50 ms delay after each failure;
 * returns false without trying when the text is null or empty.
 */
using System.Windows;

namespace BrivoDor;

/// <summary>
/// 剪贴板写入:剪贴板被占用导致写入失败时,短暂等待后重试。
/// </summary>
public static class ClipboardHelper
{
    public static async Task<bool> TrySetTextAsync(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                await Task.Delay(50);
            }
        }
        return false;
    }
}
