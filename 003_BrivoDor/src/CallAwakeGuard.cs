/*
 * Keeps the display and system awake while any call holds the guard: the first Acquire asks
 * Windows for it, the last Release gives it back. Calls are counted, so a classroom and a meeting
 * can hold it at once.
 */
using System.Runtime.InteropServices;

namespace BrivoDor;

public static class CallAwakeGuard
{
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;
    private static readonly object Gate = new();
    private static int _holders;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void Acquire()
    {
        lock (Gate)
            if (_holders++ == 0) SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
    }

    public static void Release()
    {
        lock (Gate)
        {
            if (_holders == 0) return;
            if (--_holders == 0) SetThreadExecutionState(EsContinuous);
        }
    }
}
