/*
 * Defines the fixed lowercase category names a report may carry and maps any input string onto one
 * of them, so every queued report ends up with a known category.
 */
using System;

namespace BrivoDor;

/// <summary>
/// 报错上报类别(小写固定取值)。
/// </summary>
public static class ErrorCategories
{
    /// <summary>
    /// 网络和 HTTP/TLS 错误 / network/HTTP/TLS issues.
    /// </summary>
    public const string Network = "network";
    /// <summary>
    /// 加入课堂或会议失败 / join failures.
    /// </summary>
    public const string Join = "join";
    /// <summary>
    /// 音视频设备与采集问题 / audio-video devices and capture.
    /// </summary>
    public const string Media = "media";
    /// <summary>
    /// 屏幕共享失败 / screen sharing failures.
    /// </summary>
    public const string Share = "share";
    /// <summary>
    /// 回放与播放器问题 / playback or player issues.
    /// </summary>
    public const string Playback = "playback";
    /// <summary>
    /// 授权、登录、权限与令牌问题 / license, login, permission and token issues.
    /// </summary>
    public const string Auth = "auth";
    /// <summary>
    /// 升级、下载或安装失败 / upgrade, download or install failures.
    /// </summary>
    public const string Update = "update";
    /// <summary>
    /// 设置、启动或恢复问题 / settings, startup or recovery problems.
    /// </summary>
    public const string Ui = "ui";
    /// <summary>
    /// 第三方 SDK 错误 / third-party SDK errors.
    /// </summary>
    public const string Sdk = "sdk";
    /// <summary>
    /// 其它未分类 / unclassified.
    /// </summary>
    public const string Other = "other";

    /// <summary>
    /// 全部有效类别。
    /// </summary>
    public static readonly string[] All =
    {
        Network, Join, Media, Share, Playback, Auth, Update, Ui, Sdk, Other
    };

    /// <summary>
    /// 小写化并校验类别;未知类别归为 other。
    /// </summary>
    public static string Normalize(string? category)
    {
        // Null becomes empty, and surrounding spaces and case are dropped: " Network " gives
        // "network".
        var c = (category ?? "").Trim().ToLowerInvariant();
        // Anything not listed in All maps to other: "crash" gives "other", and so does null.
        return Array.IndexOf(All, c) >= 0 ? c : Other;
    }
}
