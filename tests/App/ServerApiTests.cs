using System.Text.Json;
using BrivoDor.Meeting;
using BrivoDor.Tests.Support;
using Xunit;

namespace BrivoDor.Tests.App;

// MeetingApi and ReplayApi against the in-process business server; NORDELIX_BIZ_BASE points them at it.
public class ServerApiTests
{
    private static LocalBizServer Serve(Func<BizRequest, object> handler)
    {
        var server = new LocalBizServer(handler);
        Environment.SetEnvironmentVariable("NORDELIX_BIZ_BASE", server.Url + "/");
        return server;
    }

    [Fact]
    public async Task LoginThenBookAndReadAMeeting()
    {
        using var server = Serve(r => r.Path switch
        {
            "/api/v1/auth/code" => LocalBizServer.Ok(new { cooldown = 60, ttlSeconds = 300 }),
            "/api/v1/auth/login" => r.Body.GetProperty("code").GetString() == "1234"
                ? LocalBizServer.Ok(new { token = "t-" + r.Body.GetProperty("phone").GetString(), registered = true,
                    user = new { id = "u1", phone = r.Body.GetProperty("phone").GetString(), displayName = "Ann" } })
                : LocalBizServer.Fail(50034, "验证码错误"),
            "/api/v1/meeting/create" => r.Token == "t-138"
                ? LocalBizServer.Ok(new { meetingNo = "123456789", title = r.Body.GetProperty("title").GetString(),
                    durationMinutes = r.Body.GetProperty("durationMinutes").GetInt32() })
                : LocalBizServer.Fail(50005, ""),
            "/api/v1/meeting/info" => LocalBizServer.Ok(new { meetingNo = r.Body.GetProperty("meetingNo").GetString(),
                status = "active", endAt = 99, replayUrl = "/replay/123456789" }),
            _ => LocalBizServer.Fail(404, "no route " + r.Path),
        });

        Assert.Equal(300, (await MeetingApi.SendLoginCodeAsync("138")).TtlSeconds);
        var login = await MeetingApi.LoginByCodeAsync("138", "1234");
        Assert.Equal(("t-138", "Ann"), (login.Token, login.User.DisplayName));
        var created = await MeetingApi.CreateMeetingAsync(login.Token, "Weekly", false, 0, 45);
        Assert.Equal(("123456789", "Weekly", 45), (created.MeetingNo, created.Title, created.DurationMinutes));
        var info = await MeetingApi.GetInfoAsync(created.MeetingNo);
        Assert.Equal(("active", 99L, "meeting"), (info.Status, info.EndAt, info.Kind));

        var wrong = await Assert.ThrowsAsync<MeetingApiException>(() => MeetingApi.LoginByCodeAsync("138", "0000"));
        Assert.Equal((50034, "验证码错误"), (wrong.Code, wrong.Message));
        var stale = await Assert.ThrowsAsync<MeetingApiException>(() => MeetingApi.CreateMeetingAsync("old", "x", true, 0, 30));
        Assert.Equal((50005, "请求失败(50005)"), (stale.Code, stale.Message));
    }

    [Fact]
    public async Task BrokenRepliesAndUnreachableServerBecomeApiErrors()
    {
        using (Serve(r => r.Path.EndsWith("/visibility")
                   ? LocalBizServer.Fail(1, "down")
                   : new LocalBizServer.Raw("<html>")))
        {
            var bad = await Assert.ThrowsAsync<MeetingApiException>(() => MeetingApi.GetShareAsync("123456789"));
            Assert.Equal(0, bad.Code);
            var vis = await MeetingApi.ReportVisibilityAsync("123456789", "t", new List<string> { "a" }, true);
            Assert.False(vis.Ended || vis.Unsupported);
            Assert.True(vis.Policy.Enabled);
        }
        var gone = await Assert.ThrowsAsync<MeetingApiException>(() => MeetingApi.GetShareAsync("123456789"));
        Assert.Equal(-1, gone.Code);
        Assert.Contains("无法连接", gone.Message);
    }

    [Fact]
    public async Task ReplayListAndRejectionText()
    {
        using var server = Serve(r => r.Body.GetProperty("userToken").GetString() == "good"
            ? LocalBizServer.Ok(new { mode = "user", items = new[] { new { roomId = r.Body.GetProperty("deviceId").GetString(), status = "ok" } } })
            : LocalBizServer.Fail(ReplayApi.CodeUserTokenInvalid, " "));
        var list = await ReplayApi.ListAsync("good", "dev-1");
        Assert.True(list.ByUserToken);
        Assert.Equal("dev-1", Assert.Single(list.Items).RoomId);
        var ex = await Assert.ThrowsAsync<ReplayApiException>(() => ReplayApi.ListAsync("bad", "dev-1"));
        Assert.Equal(ReplayApi.CodeUserTokenInvalid, ex.Code);
        Assert.Contains("重新进入", ex.Message);
    }

    [Fact]
    public async Task UpdateCheckDownloadsAndVerifiesThePackage()
    {
        Assert.Equal(0, AppUpdate.RunSelfCheck());
        using var server = Serve(r => r.Path switch
        {
            AppUpdate.CheckPath => LocalBizServer.Ok(new { hasUpdate = true, force = r.Body.GetProperty("version").GetString() == KeyCenter.AppVersion,
                latestVersion = "99.0", packageUrl = "/pkg/setup.exe", fileName = "../setup.exe", sizeBytes = 3,
                sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad" }),
            "/pkg/setup.exe" => new LocalBizServer.Raw("abc"),
            _ => new LocalBizServer.Raw("abcd"),
        });
        var payload = await AppUpdate.CheckAsync();
        Assert.True(AppUpdate.IsForceBlocking);
        Assert.Equal(AppUpdateAction.ForceDownload, AppUpdate.Decide(payload, AppUpdate.Snapshot!.Phase));
        var dir = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        var result = await AppUpdate.DownloadAsync(payload, dir);
        Assert.True(result.Ok, result.Error);
        Assert.Equal(Path.Combine(dir, "setup.exe"), result.FilePath);
        Assert.Equal(AppUpdateAction.ForceReady, AppUpdate.Decide(payload, AppUpdate.Snapshot!.Phase));
        var bad = await AppUpdate.DownloadAsync(payload with { PackageUrl = "/pkg/other" }, dir);
        Assert.False(bad.Ok);
        Assert.False(File.Exists(Path.Combine(dir, "setup.exe")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task JoinByNumberCarriesCredentialsAndRoles()
    {
        using var server = Serve(r => r.Path == "/api/v1/meeting/join" && r.Token == "acct"
            ? LocalBizServer.Ok(new
            {
                meeting = new { meetingNo = r.Body.GetProperty("meetingNo").GetString(), status = "active" },
                token = "mt", uid = 7, name = r.Body.GetProperty("name").GetString(), role = "host", userId = 99,
                liveKit = new { url = "wss://lk", token = "lt", room = "r" },
                rolePolicy = new { selfRole = "host", roles = new Dictionary<string, object> { ["99"] = "host", ["5"] = "owner", ["6"] = 1 } },
            })
            : LocalBizServer.Fail(50005, "login"));
        var join = await MeetingApi.JoinAsync("123456789", "Ann", "acct");
        Assert.Equal(("123456789", 7u, "Ann", 99L), (join.Meeting.MeetingNo, join.Uid, join.Name, join.UserId));
        Assert.Equal(new MeetingApi.LiveKitInfo("wss://lk", "lt", "r"), join.LiveKit);
        Assert.True(join.MicCanSpeak);
        Assert.True(join.RolePolicy!.IsManager);
        Assert.Equal("host", join.RolePolicy.RoleOf(99));
        Assert.Null(join.RolePolicy.RoleOf(5));
        Assert.Null(join.RolePolicy.RoleOf(6));
        Assert.Null(MeetingApi.ParseRolePolicy(System.Text.Json.JsonDocument.Parse("""{"selfRole":"Host"}""").RootElement));
        Assert.Equal(50005, (await Assert.ThrowsAsync<MeetingApiException>(() => MeetingApi.JoinAsync("123456789", "Ann", ""))).Code);
    }

    [Fact]
    public async Task MediaPolicySendsOnlyTheGivenFlags()
    {
        var bodies = new List<string>();
        using var server = Serve(r => { bodies.Add(r.Body.GetRawText()); return LocalBizServer.Ok(new { }); });
        await MeetingApi.SetMediaPolicyAsync("123456789", "t", recordingEnabled: false);
        await MeetingApi.SetMediaPolicyAsync("123456789", "t", allowMultiDevice: true, builtinCaptionsEnabled: true);
        Assert.Equal(new[] { """{"meetingNo":"123456789","recordingEnabled":false}""",
            """{"meetingNo":"123456789","allowMultiDevice":true,"builtinCaptionsEnabled":true}""" }, bodies);
    }

    [Fact]
    public async Task HostBackgroundMetadataLeadsToAVerifiedCachedDownload()
    {
        if (File.Exists(ClassroomBackgroundStore.CachePath)) File.Delete(ClassroomBackgroundStore.CachePath);
        if (File.Exists(ClassroomBackgroundStore.VersionPath)) File.Delete(ClassroomBackgroundStore.VersionPath);
        int downloads = 0;
        var version = new string('0', 64);
        using var server = Serve(r =>
        {
            if (r.Path != "/bg.jpg") return LocalBizServer.Ok(new { url = "/bg.jpg", version });
            downloads++;
            return new LocalBizServer.Raw("abc");
        });
        const string sha = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
        Assert.False(await ClassroomBackgroundStore.EnsureAsync(await ClassroomBackgroundStore.FetchMetaAsync()));
        Assert.False(File.Exists(ClassroomBackgroundStore.CachePath));
        version = sha;
        var meta = await ClassroomBackgroundStore.FetchMetaAsync();
        Assert.Equal(server.Url + "/bg.jpg", meta!.Url);
        Assert.True(await ClassroomBackgroundStore.EnsureAsync(meta));
        Assert.Equal("abc", File.ReadAllText(ClassroomBackgroundStore.CachePath));
        version = sha.ToLowerInvariant();
        Assert.False(await ClassroomBackgroundStore.EnsureAsync(await ClassroomBackgroundStore.FetchMetaAsync()));
        Assert.Equal(2, downloads);
        if (File.Exists(ClassroomBackgroundStore.CachePath)) File.Delete(ClassroomBackgroundStore.CachePath);
        if (File.Exists(ClassroomBackgroundStore.VersionPath)) File.Delete(ClassroomBackgroundStore.VersionPath);
    }
}
