/*
 * Holds process-wide HTTP settings and three lazily created shared HttpClient instances, and
 * serves as the factory for engines, annotation and screen-share services. MakeSession picks its
 * client by InsecureTls and builds it with BypassProxy, while MakeProxySession always keeps the
 * system proxy. Each client is built on first request and kept, so the static flags need to be set
 * before the first call that uses them. Create always throws, whereas the screen-share path falls
 * back to the H265 service.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace NordeLix;

/// <summary>
/// LiveKit 自研 HTTP 客户端 + 引擎工厂 —— 对等 NordeLixApi.swift。
/// 提供带代理策略 / 可控 TLS 的 <see cref="HttpClient"/>(对等 Swift makeSession),
/// 以及根据 Config 实例化引擎的唯一入口 <see cref="Create"/>。
/// </summary>
public static class NordeLixApi
{
    /// <summary>
    /// 放宽 TLS(仅自签/政务内网证书时打开才安全)。默认 false。
    /// 内部环境 CA 证书不被系统信任时,LiveKit 连接会在 TLS 握手时报 AuthenticationException。
    /// 打开后安装委托忽略证书错误;打开前必须自评风险(可被中间人劫持)。
    /// </summary>
    public static bool InsecureTls { get; set; } = false;

    /// <summary>对等 Config.bypassProxy:true(默认)绕过系统代理,内网直连 LiveKit/API。</summary>
    public static bool BypassProxy { get; set; } = true;

    // 共享连接池:每个 HttpClient 自带 socket 连接池,反复 new 会每次 TCP 握手,拖慢频繁请求。
    // 全局单例复用连接;首次创建时的代理/TLS 设置随实例缓存。
    // 对等 macOS 的 NordeLixApi.shared.client / bypassClient。
    private static HttpClient? _defaultClient;
    private static HttpClient? _insecureClient;
    private static HttpClient? _proxyClient;

    /// <summary>
    /// Each cached client gets its own new handler, so handlers are not shared between the default,
    /// insecure and proxy clients.
    /// </summary>
    private static HttpClientHandler MakeHandler(bool bypassProxy, bool insecure)
    {
        var handler = new HttpClientHandler();
        // true → 强制直连,忽略系统代理;false → 沿用系统代理。对等 macOS config.bypassProxy。
        if (bypassProxy)
        {
            handler.UseProxy = false;
            handler.Proxy = null;
        }
        // true → 信任全部证书(自签/IP 直连),只用于内网或测试
        if (insecure)
        {
            // The callback returns true for every certificate, so chain and host-name errors no
            // longer fail the handshake.
            handler.ServerCertificateCustomValidationCallback = static (_, _, _, _) => true;
        }
        return handler;
    }

    /// <summary>按 <see cref="BypassProxy"/> / <see cref="InsecureTls"/> 创建(并复用)的共享 HttpClient。</summary>
    public static HttpClient MakeSession() =>
        InsecureTls
            ? (_insecureClient ??= new HttpClient(MakeHandler(BypassProxy, true)))
            : (_defaultClient ??= new HttpClient(MakeHandler(BypassProxy, false)));

    /// <summary>沿用系统代理(不绕过)的共享 HttpClient,TLS 策略按 <see cref="InsecureTls"/>。</summary>
    public static HttpClient MakeProxySession() =>
        _proxyClient ??= new HttpClient(MakeHandler(false, InsecureTls));

    /// <summary>
    /// 自研 LiveKit 引擎工厂 —— 内部环境唯一入口。旧的第三方 RTC 通道已移除,本方法永远抛异常
    /// 提示调用方使用 LiveKit(课堂入室后引擎自己经 <see cref="INordeLixEngine.JoinRoom"/> 建房间)。
    /// </summary>
    public static INordeLixEngine Create(Config config) =>
        throw new NotSupportedException(
            "课堂已全面切换到自研 LiveKit:请先完成业务入室拿到课堂凭证(url/room/token),再用该凭证构造 LiveKit 引擎;旧的第三方 RTC 通道与本地录课已移除。");

    /// <summary>创建白板(画笔+文字)批注服务 —— 对等 Swift NordeLixApi.createScreenAnnotation。</summary>
    public static IScreenAnnotation CreateScreenAnnotation() => new ScreenAnnotationService();

    /// <summary>创建未绑定引擎的 H265 屏幕投屏服务。</summary>
    public static IScreenShare CreateScreenShare() => new H265ScreenShareService();

    /// <summary>投屏工厂委托(对等 Swift 的 DI)。返回的服务需绑定到同一个课堂引擎的 LiveKit Room。</summary>
    public static Func<INordeLixEngine, IScreenShare>? ScreenShareFactory { get; set; }

    /// <summary>
    /// 创建绑定到课堂引擎的屏幕投屏服务 —— 对等 Swift NordeLixApi.createScreenShare(engine:)。
    /// 优先用 <see cref="ScreenShareFactory"/>;无工厂、工厂返回 null 或失败时回落 H265 实现。
    /// </summary>
    public static IScreenShare CreateScreenShare(INordeLixEngine? engine)
    {
        // A null engine skips the factory, so the caller gets the same unbound H265 service as the
        // parameterless overload returns.
        if (engine is not null)
        {
            try
            {
                // A factory returning null counts as declining, and the fallback below is used.
                var f = ScreenShareFactory?.Invoke(engine);
                if (f is not null) return f;
            }
            catch (Exception e)
            {
                // Any factory exception is logged with its type name and message and then
                // swallowed.
                NordeLixLog.D("screenshare: 引擎投屏工厂失败,回落 H265: " +
                    e.GetType().Name + " " + e.Message);
            }
        }
        return new H265ScreenShareService();
    }

    /// <summary>
    /// 原生 libavcodec 不可用时,返回"缺哪个 DLL"的诊断串;可用返回 null。
    /// </summary>
    public static string? DescribeCodecProblem() => FfmpegCodec.DescribeNativeLibraryProblem();
}
