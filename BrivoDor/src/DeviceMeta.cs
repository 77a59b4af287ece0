/*
 * Collects device model, OS version and user name strings for connection metadata, returning an
 * empty string instead of throwing when probing fails.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace BrivoDor;

/// <summary>连接时上报的设备元数据（指挥台设备卡）。运行时探测，失败返回空串；
/// 指挥台对空字段跳过、对缺失字段忽略，离线或仍在跑的旧二进制都安全。</summary>
public static class DeviceMeta
{
    public const string Platform = "windows";

    public static string DeviceModel()
    {
        try
        {
            // Reads manufacturer and product from the BIOS registry key and drops blank values, so
            // a machine reporting only a manufacturer gets just that; an empty result falls back
            // to the machine name.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var manufacturer = key?.GetValue("SystemManufacturer") as string;
            var product = key?.GetValue("SystemProductName") as string;
            var parts = new[] { manufacturer, product }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            var model = string.Join(" ", parts).Trim();
            if (model.Length > 0) return model;
        }
        catch (Exception)
        {
            // ignored: 探测失败回退到机器名
        }

        try { return Environment.MachineName; }
        catch (Exception)
        {
            return "";
        }
    }

    public static string OsVersion()
    {
        try
        {
            var v = Environment.OSVersion.Version;
            // Uses only the major, minor and build numbers.
            return $"Windows {v.Major}.{v.Minor}.{v.Build}";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Picks the host or participant name by role, trims it and maps null to an empty string.
    /// </summary>
    public static string UserName(bool isHost, string hostName, string participantName)
        =>
            isHost
                ? (hostName ?? "").Trim()
                : (participantName ?? "").Trim();

}
