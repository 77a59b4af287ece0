/*
 * Keeps up to three returned arrays for reuse under a lock. Rent pops arrays until one is long
 * enough, discards the shorter ones it passes, and otherwise allocates a new array.
 */
using System.Collections.Generic;

namespace NordeLix;

/// <summary>
/// BGRA 帧缓冲的小型复用池:最多保留 3 个空闲缓冲;租用时丢弃长度不足的缓冲。
/// </summary>
internal sealed class BgraBufferPool
{
    private const int MaxRetained = 3;

    private readonly object _lock = new();
    private readonly Stack<byte[]> _free = new();

    public byte[] Rent(int size)
    {
        lock (_lock)
        {
            // A rented array may be longer than size, so callers must track the length they use.
            while (_free.Count > 0)
            {
                var buffer = _free.Pop();
                if (buffer.Length >= size)
                    return buffer;
            }
            return new byte[size];
        }
    }

    public void Return(byte[] buffer)
    {
        if (buffer == null) return;
        lock (_lock)
        {
            // Once three arrays are held, further returns are left to the garbage collector.
            if (_free.Count >= MaxRetained) return;
            _free.Push(buffer);
        }
    }
}
