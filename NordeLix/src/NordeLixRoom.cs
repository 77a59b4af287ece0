/*
 * Requests a classroom room from the authorization service through NordeLixApi.MakeSession, so
 * that session's proxy and TLS settings apply. A non-success status, or a response lacking either
 * roomId or roomToken, throws HttpRequestException with the response body included.
 */
using System.Net.Http;

namespace NordeLix;

/// <summary>
/// 室间路由(对等 NordeLixRoom.swift):向授权服务申请课堂房间。
/// </summary>
public static class NordeLixRoom
{
    /// <summary>授权服务返回的房间信息。</summary>
    public sealed record Room(string RoomId, string RoomToken, double Exp);

    /// <summary>请求一个房间(POST {authServerUrl}/rooms,请求体只含 appToken)。</summary>
    public static async Task<Room> CreateRoomAsync(string authServerUrl, string appToken)
    {
        var http = NordeLixApi.MakeSession();
        using var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(new { appToken }),
            System.Text.Encoding.UTF8, "application/json");
        // The path is joined as plain text, so a base URL ending in a slash produces a double
        // slash.
        using var resp = await http.PostAsync(authServerUrl + "/rooms", content);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"createRoom 失败({(int)resp.StatusCode}): {body}");
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        var root = doc.RootElement;
        var roomId = root.TryGetProperty("roomId", out var r) ? r.GetString() : null;
        var token = root.TryGetProperty("roomToken", out var t) ? t.GetString() : null;
        if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(token))
            throw new HttpRequestException("createRoom 响应异常: " + body);
        // exp is optional and becomes 0 when absent or not a number.
        var exp = root.TryGetProperty("exp", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetDouble(out var ev) ? ev : 0;
        return new Room(roomId, token, exp);
    }
}
