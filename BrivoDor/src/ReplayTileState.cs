/*
 * Holds mutable per-tile playback state for the replay player: a main and an optional audio
 * player, each with its own prepared, playing and pending-seek fields, plus note texts for
 * display. The attached key and URLs record what is loaded, and IsAttachedTo compares them with a
 * segment and variant pair, treating a null variant as an empty URL.
 */
namespace BrivoDor;

/// <summary>回放轨道（画面角色）的播放运行态：播放器、挂载的源与界面提示文本。</summary>
public sealed class ReplayTileState
{
    public bool Active;
    public bool HasVariants;
    public long LocalPositionMs;
    public bool Playing;
    internal ReplayMediaPlayer? MainPlayer;
    internal ReplayMediaPlayer? AudioPlayer;
    internal bool Prepared;
    internal bool AudioPrepared;
    internal bool Seeking;
    internal bool MainPlaying;
    internal bool AudioPlaying;
    internal long? PendingSeekMs;
    internal long? AudioPendingSeekMs;
    public string StatusText = "";
    public string Placeholder = "";
    public string ShortNote = "";
    public string OffsetNote = "";
    public string ErrorNote = "";
    public string VariantKind = "";
    internal string AttachedKey = "";
    internal string AttachedMainUrl = "";
    internal string AttachedAudioUrl = "";
    internal long WantMs = -1;
    internal long AudioWantMs = -1;

    public ReplayTileState(ReplayTile tile, long zeroAtMs)
    {
        Runtime = new TileRuntime(tile, zeroAtMs);
    }

    public TileRuntime Runtime { get; }

    /// <summary>当前挂载的片段与主/音频源是否就是给定的这一组。</summary>
    internal bool IsAttachedTo(SegRuntime seg, ReplayVariant? main, ReplayVariant? audio) =>
        AttachedKey == seg.Key
        && AttachedMainUrl == (main?.ViewUrl ?? "")
        && AttachedAudioUrl == (audio?.ViewUrl ?? "");

    /// <summary>
    /// Only the first segment is checked, so a tile with no segments is never audio-only.
    /// </summary>
    public bool AudioOnly =>
        Runtime.Tile.Segments.Count > 0 && Runtime.Tile.Segments[0].AudioOnly;

    public bool HasPlayable => Runtime.HasPlayable;
}
