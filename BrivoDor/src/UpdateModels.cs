/*
 * The snapshot embeds the server payload and adds the current phase, a progress fraction, raw byte
 * counts, an optional package path and an error.
 */
using System;

namespace BrivoDor;

public sealed record AppUpdatePayload(
    string Platform,
    string CurrentVersion,
    string LatestVersion,
    bool HasUpdate,
    string UpdateType,
    bool Force,
    string DownloadUrl,
    string PackageUrl,
    string FileName,
    long SizeBytes,
    string Sha256,
    string ReleaseNotes,
    long PublishedAt,
    string Source,
    bool InAppUpdateBlocked = false,
    string BlockedNotice = "");

public readonly record struct AppUpdateProgress(long Received, long Total)
{
    /// <summary>
    /// Yields 0 when Total is zero or negative, so no division by zero; otherwise Received over
    /// Total is clamped to 0..1, e.g. 50 of 200 gives 0.25 and 150 of 100 gives 1.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Received / Total, 0, 1);
}

/// <summary>
/// The factories pair a true Ok with a path and a null Error, and a false Ok with an error and a
/// null path.
/// </summary>
public sealed record AppUpdateResult(bool Ok, string? FilePath, string? Error)
{
    public static AppUpdateResult Success(string path) => new(true, path, null);

    public static AppUpdateResult Fail(string error) => new(false, null, error);
}

public sealed record AppUpdateSnapshot(
    AppUpdatePayload Payload,
    AppUpdatePhase Phase,
    double Progress,
    long Received,
    long Total,
    string? PackagePath,
    string? Error);

public enum AppUpdateAction
{
    None,
    ForceDownload,
    ForceReady,
    ForceManual,
    OptionalDownload,
    OptionalReady,
    OptionalManual,
}

public enum AppUpdatePhase
{
    Idle,
    Checking,
    Downloading,
    Downloaded,
    Manual,
    Dismissed,
}
