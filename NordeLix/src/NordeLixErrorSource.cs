/*
 * Names the subsystem an error came from; None is the default.
 */
namespace NordeLix;

public enum NordeLixErrorSource
{
    None,
    Camera,
    ScreenShare
}
