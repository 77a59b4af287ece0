namespace BrivoDor;

/// <summary>
/// 课堂会议的 LiveKit 接入信息:服务地址、房间与口令。
/// </summary>
public sealed record LiveKitClassroomInfo(string Url, string Room, string Token);
