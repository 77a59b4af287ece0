/*
 * Lists microphones and speakers, first through WinRT DeviceInformation and, when that yields
 * nothing, through WinMM waveIn/waveOut with generated "winmm:in:N" / "winmm:out:N" ids.
 * EnumerateRaw builds the unfiltered list. Enumerate removes capture endpoints whose names look
 * like loopback unless the environment switch is set, and Find, DefaultMicrophoneEndpoint and the
 * resolve methods are built on these lists. Resolving maps an endpoint id or name to a WinMM index
 * by trying, in order, a winmm id, a normalized name match, and then position when both lists have
 * the same length. Nothing is cached: every query enumerates the devices again and reads the
 * environment variable again.
 */
using System.Runtime.InteropServices;
using NordeLix;
using Windows.Devices.Enumeration;

namespace BrivoDor.Meeting;

/// <summary>
/// 枚举 Windows 音频端点(麦克风 / 扬声器):优先 DeviceInformation,无结果时退到 WinMM。
/// 流后端只认 <see cref="Endpoint.Id"/>;渲染时显示 <see cref="Endpoint.Name"/>。
/// </summary>
internal static class WindowsAudioDevices
{
    /// <summary><c>WAVE_MAPPER</c>:走 Windows 默认端点。</summary>
    public const uint WaveMapper = 0xFFFFFFFF;

    // ---------------- P/Invoke(winmm)----------------

    [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
    private static extern uint waveInGetNumDevs();

    /// <summary>
    /// Returns 0 on success; the enumerators keep a device only when the result is 0, and pass the
    /// managed struct size so the API knows the buffer length.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCaps(nuint deviceId, out WAVEINCAPS caps, uint size);

    [DllImport("winmm.dll", EntryPoint = "waveOutGetNumDevs")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCaps(nuint deviceId, out WAVEOUTCAPS caps, uint size);

    /// <summary>
    /// Field order and types must match the native wide-character caps layout. szPname is a fixed
    /// 32-character buffer, and ByValTStr turns it into a managed string at the first terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;

        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    /// <summary>
    /// Same layout as the input caps plus a trailing dwSupport field, so its marshalled size is
    /// larger and must be measured separately.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;

        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    // ---------------- 对外枚举(屏蔽两套 API 的差异)----------------

    /// <summary>是否放行系统回环录音端点(Stereo Mix / What U Hear)当成「麦克风」——<c>NORDELIX_ALLOW_LOOPBACK_MIC=1</c> 临时放行</summary>
    internal static bool AllowLoopbackMicrophone =>
        string.Equals(Environment.GetEnvironmentVariable("NORDELIX_ALLOW_LOOPBACK_MIC"), "1", StringComparison.Ordinal);

    /// <summary>
    /// 麦克风名字里的「回环录音」标记:这类端点采集的是系统播放出的声音(Stereo Mix / What U Hear),
    /// 当成麦克风时录不到自己说的话。
    /// </summary>
    private static readonly string[] LoopbackNameMarkers =
    [
        "stereo mix", "stereo-mix", "wave out mix", "waveout mix", "what u hear", "what you hear",
        "loopback", "monitor of", "立体声混音", "立體聲混音", "混音输出", "输出混音", "波形输出混音",
        "扬声器混音", "监听混音", "混音器"
    ];

    /// <summary>设备名是否带回环录音标记(忽略大小写的子串匹配)。</summary>
    internal static bool IsLoopbackLikeName(string? name)
    {
        // Unnamed endpoints are never treated as loopback, so they stay in the microphone list.
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Plain substring test, for example "Stereo Mix (USB Audio)" contains "stereo mix"
        // ignoring case and returns true on the first marker checked.
        foreach (var marker in LoopbackNameMarkers)
            if (name.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>一个可选的音频设备对(Id 给流后端用,Name 给用户看)。</summary>
    public sealed record Endpoint(string Id, string Name);

    /// <summary>
    /// 列出某一类端点;<paramref name="type"/> 用 <see cref="DeviceType.Microphone"/> / <see cref="DeviceType.Speaker"/>,
    /// 其它返回空。**麦克风不含系统回环录音端点**(见 <see cref="LoopbackNameMarkers"/>);要连回环端点设
    /// <c>NORDELIX_ALLOW_LOOPBACK_MIC=1</c>。
    /// DeviceInformation 无结果时退到 WinMM 枚举。
    /// </summary>
    public static IReadOnlyList<Endpoint> Enumerate(DeviceType type)
    {
        // 麦克风列表默认去掉回环端点(Stereo Mix 等);`AllowLoopbackMicrophone` 时原样返回。
        var items = EnumerateRaw(type);
        // Speakers and every other type come back unfiltered, and so does the microphone list when
        // the switch is on.
        if (type != DeviceType.Microphone || AllowLoopbackMicrophone) return items;

        // Keeps the raw order of the remaining endpoints; the capacity is only a size hint.
        var list = new List<Endpoint>(items.Count);
        foreach (var it in items)
        {
            if (IsLoopbackLikeName(it.Name))
            {
                NordeLixLog.D($"audio devices: 忽略系统回环录音端点 {it.Name}(只采集电脑播放的声音)");
                continue;
            }

            list.Add(it);
        }

        return list;
    }

    /// <summary>系统里的**原始**端点(含回环端点),仅供 <see cref="Enumerate"/> 过滤与「找端点名」类查找用。</summary>
    private static IReadOnlyList<Endpoint> EnumerateRaw(DeviceType type)
    {
        // Only Microphone and Speaker map to a WinRT device class; any other value yields null and
        // an empty result.
        var deviceClass = type switch
        {
            DeviceType.Microphone => DeviceClass.AudioCapture,
            DeviceType.Speaker => DeviceClass.AudioRender,
            _ => (DeviceClass?)null,
        };
        if (deviceClass is null) return [];

        var items = new List<Endpoint>();
        try
        {
            // Starts the WinRT operation on a thread-pool thread and blocks until it completes, so
            // this method stays synchronous for its callers.
            var all = Task.Run(() => DeviceInformation.FindAllAsync(deviceClass.Value).AsTask()).GetAwaiter().GetResult();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in all)
            {
                if (d is null) continue;
                var id = d.Id ?? "";
                // Empty ids are dropped, and a repeated id (compared ignoring case) keeps only its
                // first entry.
                if (id.Length == 0 || !seen.Add(id)) continue;
                var name = d.Name;
                if (string.IsNullOrWhiteSpace(name)) name = "音频设备";
                items.Add(new Endpoint(id, name));
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed; if nothing was collected, the WinMM fallback
            // below runs.
            NordeLixLog.D($"audio devices: DeviceInformation 枚举 {type} 失败:{ex.Message}");
        }

        // The fallback runs only when the WinRT list is empty, so one result never mixes WinRT ids
        // with winmm ids.
        if (items.Count == 0)
        {
            items = EnumerateWinMmEndpoints(type);
            NordeLixLog.D($"audio devices: DeviceInformation 无结果,WinMM 兜底枚举 {type} {items.Count} 项");
        }

        NordeLixLog.D($"audio devices: 枚举 {type} {items.Count} 项" + (items.Count == 0 ? "(系统里没有可用端点)" : ""));
        return items;
    }

    /// <summary>DeviceInformation 无结果时的 WinMM 兜底列表,Id 形如 <c>winmm:in:N</c> / <c>winmm:out:N</c>。</summary>
    private static List<Endpoint> EnumerateWinMmEndpoints(DeviceType type)
    {
        var items = new List<Endpoint>();
        if (type == DeviceType.Microphone)
        {
            // Labels for unnamed devices are 1-based, so waveIn index 2 with no name becomes id
            // "winmm:in:2" and the label ends in 3.
            foreach (var (index, name) in EnumerateWaveInDevices())
                items.Add(new Endpoint($"winmm:in:{index}", string.IsNullOrWhiteSpace(name) ? $"麦克风 {index + 1}" : name));
        }
        else
        {
            foreach (var (index, name) in EnumerateWaveOutDevices())
                items.Add(new Endpoint($"winmm:out:{index}", string.IsNullOrWhiteSpace(name) ? $"扬声器 {index + 1}" : name));
        }

        return items;
    }

    /// <summary>按 <see cref="Endpoint.Id"/> 反查一个端点;查不到(已拔出 / 没存过)返回 null,调用方据此回退系统默认。</summary>
    public static Endpoint? Find(DeviceType type, string? deviceId)
    {
        // A null or empty id returns null at once, without enumerating anything.
        if (string.IsNullOrEmpty(deviceId)) return null;
        // Searches the filtered list, so a loopback id is reported as not found unless the switch
        // is on.
        foreach (var it in Enumerate(type))
            if (string.Equals(it.Id, deviceId, StringComparison.OrdinalIgnoreCase)) return it;
        return null;
    }

    /// <summary>
    /// 系统当前麦克风端点。优先 Communications 角色(语音 / 视频会议默认),退到 Default 角色。
    /// 默认端点是系统回环录音端点时(未放行),改用第一个非回环、非 WinMM 端点。无可用麦克风返回 null。
    /// </summary>
    public static Endpoint? DefaultMicrophoneEndpoint()
    {
        // Uses the raw list so that a loopback default can be recognised and logged instead of
        // silently missing.
        var all = EnumerateRaw(DeviceType.Microphone);
        if (all.Count == 0) return null;
        foreach (var role in new[] { global::Windows.Media.Devices.AudioDeviceRole.Communications, global::Windows.Media.Devices.AudioDeviceRole.Default })
        {
            var id = DefaultCaptureId(role);
            // An empty id, meaning none or a read failure, moves on to the next role.
            if (string.IsNullOrEmpty(id)) continue;
            var match = all.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            // A default id that is not in the list also falls through to the next role.
            if (match is not null)
            {
                if (AllowLoopbackMicrophone || !IsLoopbackLikeName(match.Name)) return match;
                NordeLixLog.D($"audio devices: 系统默认录音端点({role})是回环端点 {match.Name}," +
                              "改用真实麦克风(回环端点只会把电脑播放的声音当成麦克风)");
                // Once a default turns out to be loopback, the Default role is not consulted and
                // the fallback below decides.
                break;
            }
        }

        // 退到第一个**非回环**、非 winmm 的真实麦克风。
        return all.FirstOrDefault(e => !IsLoopbackLikeName(e.Name) && !e.Id.StartsWith("winmm:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Folds both a null id and an exception into "", so callers only need to test for empty.
    /// </summary>
    private static string DefaultCaptureId(global::Windows.Media.Devices.AudioDeviceRole role)
    {
        try
        {
            return global::Windows.Media.Devices.MediaDevice.GetDefaultAudioCaptureId(role) ?? "";
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"audio devices: 读取系统默认录音端点失败({role}):{ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// WinMM 兜底下「默认麦克风」该输入几号:优先匹配 MMDevice 的 <see cref="DefaultMicrophoneEndpoint"/> 名字,再退到
    /// 第一个可用 waveIn;**跳过系统回环录音端点**(除非 <c>AllowLoopbackMicrophone</c>)。<paramref name="onlyLoopback"/>
    /// 表示候选全是回环端点 —— 调用方据此给提示,而不是静悄悄绑到回环。
    /// </summary>
    public static uint? DefaultWaveInDeviceIndex(out bool onlyLoopback)
    {
        // Assigned first so that every return path leaves the out value set.
        onlyLoopback = false;
        var waves = EnumerateWaveInDevices();
        if (waves.Count == 0) return null;
        // Eligible devices keep WinMM index order, which decides the final fallback below.
        var eligible = waves.Where(d => AllowLoopbackMicrophone || !IsLoopbackLikeName(d.Name)).ToList();
        if (eligible.Count == 0)
        {
            // With the switch on every device is eligible, so this branch runs only with the
            // switch off and onlyLoopback becomes true.
            onlyLoopback = !AllowLoopbackMicrophone;
            return null;
        }

        // Enumerates DeviceInformation again; a null result skips name matching and goes straight
        // to the first eligible device.
        var mmM = DefaultMicrophoneEndpoint();
        if (mmM is not null)
        {
            // Names are compared after collapsing spaces and ignoring case, so "USB  Mic" matches
            // "usb mic".
            var n = NormalizeName(mmM.Name);
            foreach (var d in eligible)
                if (string.Equals(NormalizeName(d.Name), n, StringComparison.OrdinalIgnoreCase)) return d.Index;
        }

        // With no name match, the lowest eligible WinMM index wins.
        return eligible[0].Index;
    }

    // ---------------- ID → 后端索引(录音 waveIn / 播放 waveOut)----------------

    /// <summary>
    /// 把录音端点 ID / 名字解析成 winmm <c>waveIn</c> 输入设备索引。
    /// 先认 <c>winmm:in:N</c> 形式的 ID,再按名字匹配(名字为空时按 ID 反查),最后在数量一致时按下标对应;
    /// 解析不到返回 null。
    /// </summary>
    public static uint? ResolveWaveInDeviceId(string? deviceId, string? deviceName)
    {
        // Only the given name is checked here; an id passed without a name is not tested for
        // loopback at this point.
        if (!AllowLoopbackMicrophone && IsLoopbackLikeName(deviceName)) return null; // 按名点到的回环端点同样不采集(按 `NORDELIX_ALLOW_LOOPBACK_MIC` 才放行)
        return ResolveWaveDeviceId(EnumerateWaveInDevices(), deviceId, deviceName, DeviceType.Microphone);
    }

    /// <summary>把扬声器端点 ID / 名字解析成 winmm <c>waveOut</c> 设备索引(<see cref="WaveMapper"/> 永不返回)。</summary>
    public static uint? ResolveWaveOutDeviceId(string? deviceId, string? deviceName)
        => ResolveWaveDeviceId(EnumerateWaveOutDevices(), deviceId, deviceName, DeviceType.Speaker);

    private static uint? ResolveWaveDeviceId(
        IReadOnlyList<(uint Index, string Name)> waveDevices,
        string? deviceId,
        string? deviceName,
        DeviceType type)
    {
        // With no WinMM devices there is nothing to map, so the id is not even parsed.
        if (waveDevices.Count == 0) return null;
        // A winmm id returns its parsed number directly, for example "winmm:in:3" gives 3.
        if (TryParseWinMmDeviceId(deviceId, type, out var winMmIndex)) return winMmIndex;

        var resolvedName = deviceName;
        // A missing name is looked up by id through Find, which searches the filtered list.
        if (string.IsNullOrWhiteSpace(resolvedName) && !string.IsNullOrEmpty(deviceId))
            resolvedName = Find(type, deviceId)?.Name;

        if (!string.IsNullOrWhiteSpace(resolvedName))
        {
            // If two devices normalize to the same name, the lower index wins.
            // A WinMM name cut to the 31-character caps buffer matches as a prefix of the full name.
            foreach (var d in waveDevices)
                if (string.Equals(NormalizeName(d.Name), NormalizeName(resolvedName), StringComparison.OrdinalIgnoreCase)
                    || (d.Name.Length >= 31 && NormalizeName(resolvedName).StartsWith(NormalizeName(d.Name), StringComparison.OrdinalIgnoreCase)))
                    return d.Index;
        }

        // MMDevice 与 winmm 的枚举顺序通常一致;只在数量相同时用下标回退,避免把不同设备张冠李戴。
        if (!string.IsNullOrEmpty(deviceId))
        {
            // Positional mapping: if the id is third in Enumerate and both lists have four
            // entries, waveDevices[2].Index is returned. Because Enumerate filters loopback
            // microphones, removing one changes the count and turns this step off.
            var mmDevices = Enumerate(type);
            if (mmDevices.Count == waveDevices.Count)
                for (var i = 0; i < mmDevices.Count; i++)
                    if (string.Equals(mmDevices[i].Id, deviceId, StringComparison.OrdinalIgnoreCase))
                        return waveDevices[i].Index;
        }

        return null;
    }

    /// <summary>
    /// Splits only on the space character and rejoins with single spaces, for example "  USB  Mic "
    /// becomes "USB Mic" and null becomes "".
    /// </summary>
    private static string NormalizeName(string? name)
        => string.Join(' ', (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();

    private static bool TryParseWinMmDeviceId(string? deviceId, DeviceType type, out uint index)
    {
        index = 0;
        if (string.IsNullOrEmpty(deviceId)) return false;
        // The prefix follows the type, so "winmm:out:1" is rejected for a microphone.
        var prefix = type == DeviceType.Microphone ? "winmm:in:" : "winmm:out:";
        if (!deviceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Non-numeric, negative or overflowing suffixes fail to parse and return false.
        return uint.TryParse(deviceId.AsSpan(prefix.Length), out index);
    }

    private static List<(uint Index, string Name)> EnumerateWaveInDevices()
    {
        var list = new List<(uint, string)>();
        try
        {
            // Indices run from 0 to count-1; a device whose caps query fails is skipped, but later
            // devices keep their own numbers, so the list can have gaps.
            var n = waveInGetNumDevs();
            for (uint i = 0; i < n; i++)
            {
                if (waveInGetDevCaps(i, out var caps, (uint)Marshal.SizeOf<WAVEINCAPS>()) == 0)
                    list.Add((i, caps.szPname ?? ""));
            }
        }
        catch (Exception ex)
        {
            // Any exception ends enumeration, and the devices collected so far are still returned.
            NordeLixLog.D("audio devices: waveIn 枚举失败:" + ex.Message);
        }

        return list;
    }

    private static List<(uint Index, string Name)> EnumerateWaveOutDevices()
    {
        var list = new List<(uint, string)>();
        try
        {
            // Mirrors the waveIn loop for output devices, with the same skipping of failed caps
            // queries and partial results on exception.
            var n = waveOutGetNumDevs();
            for (uint i = 0; i < n; i++)
            {
                if (waveOutGetDevCaps(i, out var caps, (uint)Marshal.SizeOf<WAVEOUTCAPS>()) == 0)
                    list.Add((i, caps.szPname ?? ""));
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("audio devices: waveOut 枚举失败:" + ex.Message);
        }

        return list;
    }
}
