// Stand-in for the LiveKit library, which no registry serves: only the members the application calls.
namespace LiveKit.Proto { }
namespace LiveKit.Rtc { }
namespace LiveKit.Rtc.Internal { }
namespace LkCore { }
namespace LivekitRtc { }
