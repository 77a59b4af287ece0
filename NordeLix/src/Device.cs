/*
 * Immutable description of a media device: its id, display name and type.
 */
using System;

namespace NordeLix
{
    public sealed record Device(
        string DeviceId,
        string DeviceName,
        DeviceType Type
    );
}
