namespace NordeLix;

/// <summary>Per-second diagnostic report of the adaptive frame-rate gate.</summary>
public readonly record struct AdaptiveFpsSnapshot(int TargetFps, double AchievedFps, double MotionEnergy, bool CongestionHeld);
