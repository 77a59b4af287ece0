/*
 * Builds the ordered list of base URLs a request may use and classifies exceptions as host-name
 * resolution failures. CandidateBases returns only the normalized primary unless fallback is
 * enabled, the primary equals the production base and the path starts with an allowed prefix. In
 * that case it appends the meeting alternate, and for the wider prefix set the second alternate
 * too, and can then move a remembered base to the front. IsHostResolutionFailure is the test that
 * separates DNS failures from all other errors. HostFailureMessage turns a failed base and its
 * exception into user-facing text.
 */
namespace BrivoDor.Meeting;

/// <summary>
/// Automatic failover between NordeLix's biz entry points.
///
/// When DNS for the primary host fails, an idempotent request can be retried
/// on an alternate host serving the same /api/v1, and the caller may remember
/// the winner for the session.
///
/// Safety rules (must not regress):
///  - Only the production biz base is rerouted; any other base is used as is.
///  - Only the meeting/replay/crash namespaces (all alternates) and the
///    schedule/lessons/ratings paths (meeting alternate only).
///  - Host-resolution failure only (SocketException / .NET
///    HttpRequestError.NameResolutionError / known resolver messages).
///    Never retries on TCP refused, timeout, TLS, HTTP error status, or other
///    high-level errors.
/// </summary>
public static class MeetingEndpointFallback
{
    public const string ProductionBizBase = "https://vbiz.nordelix.example";

    /// <summary>Alternate biz host for the meeting-related paths.</summary>
    public const string MeetingAltBase = "https://v.nordelix.example";

    /// <summary>
    /// Alternate biz host that also serves the replay surface so the
    /// full /meeting/ + /replay/ + /crash/ namespaces can be retried.
    /// </summary>
    public const string SlbAltBase = "https://vmedia.nordelix.example";

    /// <summary>False when NORDELIX_DISABLE_ENDPOINT_FALLBACK is 1|true|yes|on.</summary>
    public static bool Enabled
    {
        // The variable is read on each access rather than cached.
        get
        {
            var v = (Environment.GetEnvironmentVariable("NORDELIX_DISABLE_ENDPOINT_FALLBACK") ?? "")
                .Trim().ToLowerInvariant();
            // Any value other than these four after trimming and lower-casing, including an unset
            // variable, leaves fallback on; for example " TRUE " disables it, while "2" does not.
            return v is not ("1" or "true" or "yes" or "on");
        }
    }

    /// <summary>
    /// Null becomes empty and trailing slashes are stripped, so a base with and without a trailing
    /// slash compares equal.
    /// </summary>
    public static string NormalizeBase(string? baseUrl) =>
        (baseUrl ?? "").Trim().TrimEnd('/');

    /// <summary>Host-resolution failure only. Never retries on connect/TLS/HTTP.</summary>
    public static bool IsHostResolutionFailure(Exception ex)
    {
        // The whole InnerException chain is walked, so a resolution error wrapped inside another
        // exception still counts.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                return true;
            if (cur is System.Net.Sockets.SocketException se &&
                se.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain
                    or System.Net.Sockets.SocketError.NoData
                    or System.Net.Sockets.SocketError.NoRecovery)
                return true;
            // Message matching covers failures that surface as neither typed case; these are plain
            // substring checks on resolver message text.
            var msg = cur.Message ?? "";
            if (msg.Contains("不知道这样的主机", StringComparison.Ordinal) ||
                msg.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("nodename nor servname", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("getaddrinfo", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static readonly string[] SafeOnAllDomains =
    {
        "/api/v1/meeting/", "/api/v1/replay/", "/api/v1/crash/",
    };

    /// <summary>Paths that may be retried on the meeting alternate host only.</summary>
    private static readonly string[] SafeOnMeetingDomain =
    {
        "/api/v1/schedule", "/api/v1/lessons", "/api/v1/ratings",
    };

    /// <summary>
    /// Ordered bases: primary first, then allowed alternates. Other hosts and
    /// paths outside the safe lists get a single-entry list only.
    /// </summary>
    public static List<string> CandidateBases(string? primaryBase, string? path,
        string? preferredBase = null)
    {
        var primary = NormalizeBase(primaryBase);
        var chain = new List<string>();
        // A null or blank primary yields an empty list, not a list holding an empty string.
        if (primary.Length == 0) return chain;
        chain.Add(primary);

        if (!Enabled)
            return chain;
        // The comparison runs on the normalized value, so a primary with a trailing slash still
        // matches the production base.
        if (!string.Equals(primary, ProductionBizBase, StringComparison.OrdinalIgnoreCase))
            return chain;

        var p = path ?? "";
        var allowMeeting = false;
        var allowSlb = false;
        // Prefix tests are case-sensitive. These three prefixes end in a slash, but the
        // meeting-only prefixes do not, so a path such as /api/v1/schedules also matches the
        // schedule entry.
        foreach (var prefix in SafeOnAllDomains)
            if (p.StartsWith(prefix, StringComparison.Ordinal))
            {
                allowMeeting = true;
                allowSlb = true;
                break;
            }
        // This is skipped when a wider prefix already matched, because that prefix already enables
        // both alternates.
        if (!allowSlb)
            foreach (var prefix in SafeOnMeetingDomain)
                if (p.StartsWith(prefix, StringComparison.Ordinal))
                {
                    allowMeeting = true;
                    break;
                }

        if (allowMeeting) chain.Add(MeetingAltBase);
        if (allowSlb) chain.Add(SlbAltBase);

        // Move the preferred base to the front when it is in the chain
        var preferred = NormalizeBase(preferredBase);
        // For example, the chain [primary, meeting alternate, second alternate] with the second
        // alternate preferred becomes [second alternate, primary, meeting alternate]. A preferred
        // base that is not in the chain is ignored, so it can never add a host.
        if (preferred.Length > 0)
        {
            var idx = chain.FindIndex(b => string.Equals(b, preferred, StringComparison.OrdinalIgnoreCase));
            // An index of 0 means the base is already first, and -1 means it is absent; neither
            // case reorders the chain.
            if (idx > 0)
            {
                chain.RemoveAt(idx);
                chain.Insert(0, preferred);
            }
        }
        return chain;
    }

    public static string HostOf(string baseUrl)
    {
        var u = NormalizeBase(baseUrl);
        // When the value is not an absolute URI with a host, the normalized string itself is
        // returned.
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : u;
    }

    public static string HostFailureMessage(string baseUrl, Exception cause)
    {
        var host = HostOf(baseUrl);
        // Only the reason phrase depends on the exception; every error that is not a resolution
        // failure gets the generic can't-connect wording.
        var reason = IsHostResolutionFailure(cause) ? "域名解析失败" : "无法连接";
        return $"无法连接服务器({host} {reason}),请检查本机网络或 DNS 设置后重试;" +
               "若仍无法连接,请联系客服。";
    }
}
