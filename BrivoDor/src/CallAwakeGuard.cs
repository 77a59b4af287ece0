/*
 * Keeps the display and system awake while a call is on. The counting, and restoring the power
 * state on the thread that set it, are the screen share's DisplaySleepGuard, so a call and a share
 * hold one shared count.
 */
using NordeLix;

namespace BrivoDor;

public static class CallAwakeGuard
{
    public static void Acquire() => H265ScreenShareService.DisplaySleepGuard.Acquire();

    public static void Release() => H265ScreenShareService.DisplaySleepGuard.Release();
}
