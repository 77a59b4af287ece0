/*
 * The channel this build was published on, as crash and error reports carry it: the pre-release
 * tag of the assembly's informational version ("0.3.64-beta.2" gives "beta"), or "release" for a
 * version without one.
 */
using System.Reflection;

namespace BrivoDor;

public static class BuildChannels
{
    public static string Current { get; } = Resolve(
        typeof(BuildChannels).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    public static string Resolve(string? informationalVersion)
    {
        var version = (informationalVersion ?? "").Split('+')[0];
        var dash = version.IndexOf('-');
        if (dash < 0 || dash == version.Length - 1) return "release";
        return version[(dash + 1)..].Split('.')[0].ToLowerInvariant();
    }
}
