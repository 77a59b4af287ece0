/*
 * Keeps the danmaku, subtitle and virtual-background choices in a JSON file under the local
 * application data folder, loaded once into a cached Payload. Every read and write of the cache
 * goes through Gate. Each setter changes the cached object and rewrites the whole file, and I/O
 * errors are swallowed so the in-memory value still holds for the session. The virtual background
 * is also moved over from a legacy store through VirtualBackgroundPrefs; once the migrated flag is
 * true, that store is no longer consulted.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrivoDor.Meeting;

/// <summary>会中弹幕/字幕开关与虚拟背景，本机记住。</summary>
public static class MeetingPrefs
{
    private static readonly object Gate = new();

    private sealed class Payload
    {
        public string? VirtualBackground { get; set; }
        /// <summary>
        /// Nullable, so a file without this key deserialises to null, which the getter treats as
        /// not yet migrated.
        /// </summary>
        public bool? VirtualBackgroundMigrated { get; set; }
        /// <summary>
        /// The true default applies both to a new Payload and to a file missing the key, because
        /// System.Text.Json leaves absent properties at their initialiser.
        /// </summary>
        public bool DanmakuOn { get; set; } = true;
        public bool SubtitlesOn { get; set; } = true;
    }

    private static Payload? _cached;

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordeLix");
            return Path.Combine(dir, "meeting-prefs.json");
        }
    }

    private static Payload Load()
    {
        lock (Gate)
        {
            // After the first call the cache is returned, so later changes to the file on disk are
            // not seen in this process. Unreadable or malformed JSON falls back to defaults
            // instead of throwing, and a JSON null literal is replaced with defaults as well.
            if (_cached is not null) return _cached;
            try
            {
                var raw = File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
                _cached = string.IsNullOrWhiteSpace(raw)
                    ? new Payload()
                    : JsonSerializer.Deserialize<Payload>(raw) ?? new Payload();
            }
            catch
            {
                _cached = new Payload();
            }
            return _cached;
        }
    }

    public static bool DanmakuOn
    {
        get
        {
            var on = Load().DanmakuOn;
            // IsFirstRun only checks whether the file exists. Any setter writes the file, and
            // after that the stored value is returned unchanged.
            if (!IsFirstRun) return on;
            // 首次使用时跟随系统的界面动画设置
            return on && System.Windows.SystemParameters.ClientAreaAnimation;
        }
    }

    public static bool SubtitlesOn => Load().SubtitlesOn;

    public static string VirtualBackgroundId
    {
        get
        {
            lock (Gate)
            {
                var pref = Load();
                // A legacy value, if present, overwrites the stored one. The flag is set and saved
                // only when something was migrated or the file already exists, so a first run with
                // no legacy value creates no file and IsFirstRun stays true for DanmakuOn. The
                // legacy id is cleared in every case.
                if (pref.VirtualBackgroundMigrated != true)
                {
                    var legacy = VirtualBackgroundPrefs.ReadLegacyClassroomIdOrNull();
                    if (legacy is not null) pref.VirtualBackground = VirtualBackgroundPrefs.Normalize(legacy);
                    if (legacy is not null || File.Exists(FilePath))
                    {
                        pref.VirtualBackgroundMigrated = true;
                        SaveLocked(pref);
                    }
                    VirtualBackgroundPrefs.ClearLegacyClassroomId();
                }
                return VirtualBackgroundPrefs.Normalize(pref.VirtualBackground);
            }
        }
    }

    /// <summary>
    /// Setting the migrated flag to true stops a later VirtualBackgroundId read from replacing this
    /// choice with a legacy value.
    /// </summary>
    public static void SetVirtualBackground(string? id)
    {
        var wanted = VirtualBackgroundPrefs.Normalize(id);
        lock (Gate)
        {
            var pref = Load();
            pref.VirtualBackground = wanted;
            pref.VirtualBackgroundMigrated = true;
            SaveLocked(pref);
        }
        VirtualBackgroundPrefs.ClearLegacyClassroomId();
    }

    /// <summary>从未落过盘即第一次使用。</summary>
    private static bool IsFirstRun => !File.Exists(FilePath);

    public static void SetDanmaku(bool on)
    {
        lock (Gate)
        {
            var pref = Load();
            pref.DanmakuOn = on;
            SaveLocked(pref);
        }
    }

    public static void SetSubtitles(bool on)
    {
        lock (Gate)
        {
            var pref = Load();
            pref.SubtitlesOn = on;
            SaveLocked(pref);
        }
    }

    /// <summary>
    /// Callers must hold Gate. The cache is updated before writing, so even if the write fails, the
    /// new value still applies for the rest of this run.
    /// </summary>
    private static void SaveLocked(Payload payload)
    {
        _cached = payload;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(payload));
        }
        catch
        {
            /* 落盘失败只影响下次启动的记忆，不该打断会中操作 */
        }
    }
}
