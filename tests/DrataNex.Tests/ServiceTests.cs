/*
 * Starts the stub service once for all of ServiceTests as a class fixture, learns its address from
 * its stdout, and points DRATANEX_DESKTOP_API there. The tests then drive it through DesktopApi,
 * TranslationSocket and UsageOutbox. Sign-in codes are scraped from the same stdout. Each test
 * signs in with a random address, so tests don't share accounts or balances. Credits go straight
 * to the stub's test route, outside the desktop API prefix.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using DrataNex;
using Xunit;

namespace DrataNex.Tests;

/// Runs the service stand-in on a free loopback port and points the program's DesktopApi at it.
public sealed class ServiceStub : IDisposable
{
    readonly Process process;
    readonly List<string> lines = [];
    public string Root { get; }
    public ServiceStub()
    {
        // Port 0 lets the OS pick a free port. The stub raises only Microsoft.AspNetCore logging
        // to Warning, so the hosting "Now listening on" line still reaches stdout.
        process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ServiceStub.dll"), "--urls", "http://127.0.0.1:0" }, RedirectStandardOutput = true, UseShellExecute = false })!;
        // Lines arrive on a reader thread while WaitFor scans them, hence the lock on both sides.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lock (lines) lines.Add(line); };
        process.BeginOutputReadLine();
        // A constructor can't await, so it blocks until the first listening address appears.
        Root = WaitFor(@"Now listening on: (\S+)").Result;
        Environment.SetEnvironmentVariable("DRATANEX_DESKTOP_API", Root + "/desktop-api");
    }
    public async Task<string> WaitFor(string pattern)
    {
        // Polls every 50 ms for up to 600 tries, about 30 s. The last matching line wins, so a
        // second code sent to one address returns the newer code.
        for (var tries = 0; tries < 600; tries++, await Task.Delay(50))
            lock (lines) if (lines.Select(x => Regex.Match(x, pattern)).LastOrDefault(x => x.Success) is { } found) return found.Groups[1].Value;
        throw new TimeoutException(pattern);
    }
    /// The code that the stand-in "mailed" to the address, read from its output.
    public async Task<string> SendCode(DesktopApi api, string email)
    {
        await api.Post("auth_send_code", new { email, lang = "en" });
        // {{6}} in the interpolated pattern becomes {6}, and the address is escaped because its
        // dots are regex metacharacters.
        return await WaitFor($@"mail to {Regex.Escape(email)}: sign-in code (\d{{6}})");
    }
    public async Task<string> SignIn(DesktopApi api, string email) =>
        (await api.Post("auth_login", new { email, code = await SendCode(api, email) })).GetProperty("access_token").GetString()!;
    public async Task Credit(string email, int points) => (await new HttpClient().PostAsJsonAsync(Root + "/stub/credit", new { email, hero_points = points })).EnsureSuccessStatusCode();
    public void Dispose() { process.Kill(); process.Dispose(); }
}

public class ServiceTests(ServiceStub stub) : IClassFixture<ServiceStub>
{
    readonly DesktopApi api = new();
    /// <summary>
    /// Eight hex characters of a GUID give a new account, which the stub opens with 0 points at
    /// first login.
    /// </summary>
    static string Email() => Guid.NewGuid().ToString("N")[..8] + "@example.com";

    [Fact]
    public async Task SignInGivesATokenUntilLogout()
    {
        var token = await stub.SignIn(api, Email());
        Assert.Equal(0, (await api.Post("user_get_profile", new { }, token)).GetProperty("hero_points").GetInt32());
        await api.Post("auth_logout", new { }, token);
        Assert.Equal("login_expired", (await Assert.ThrowsAsync<ApiFailure>(() => api.Post("user_get_profile", new { }, token))).Code);
    }

    [Fact]
    public async Task WrongAddressOrCodeIsRefusedWithItsCode()
    {
        Assert.Equal("email_invalid", (await Assert.ThrowsAsync<ApiFailure>(() => api.Post("auth_send_code", new { email = "nobody", lang = "en" }))).Code);
        var email = Email();
        var code = await stub.SendCode(api, email);
        var wrong = code == "000000" ? "000001" : "000000";
        Assert.Equal("code_invalid", (await Assert.ThrowsAsync<ApiFailure>(() => api.Post("auth_login", new { email, code = wrong }))).Code);
        await api.Post("auth_login", new { email, code });
        // The stub removes a code once it is used, so the same correct code fails the second time.
        Assert.Equal("code_invalid", (await Assert.ThrowsAsync<ApiFailure>(() => api.Post("auth_login", new { email, code }))).Code);
    }

    [Fact]
    public async Task AFailureWithoutAnErrorNameKeepsItsFirstWord()
    {
        // A server in front of the API may answer with JSON of its own that names no error.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); port.Start();
        // Binding port 0 and stopping at once yields a free port number for the HttpListener,
        // which answers in place of the stub.
        var root = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/"; port.Stop();
        using var server = new System.Net.HttpListener { Prefixes = { root } }; server.Start();
        var stubApi = Environment.GetEnvironmentVariable("DRATANEX_DESKTOP_API");
        // The variable is swapped only around constructing the second DesktopApi, then put back
        // for the other tests.
        Environment.SetEnvironmentVariable("DRATANEX_DESKTOP_API", root);
        var other = new DesktopApi();
        Environment.SetEnvironmentVariable("DRATANEX_DESKTOP_API", stubApi);
        foreach (var body in new[] { """{"detail":"busy"}""", """["busy"]""", """{"error":{"code":1}}""" })
        {
            // The request starts before the context is awaited, so the client waits while the
            // listener takes it and answers 503.
            var failing = Assert.ThrowsAsync<ApiFailure>(() => other.Post("config", new { }));
            var context = await server.GetContextAsync();
            context.Response.StatusCode = 503; context.Response.Close(System.Text.Encoding.UTF8.GetBytes(body), false);
            // None of the bodies has a string error field, and the expected code is the whole body
            // text.
            Assert.Equal(body, (await failing).Code);
        }
    }

    [Fact]
    public async Task ConfigTurnsReceiptsOnAndListsTheLanes()
    {
        Assert.False(api.SupportsReceipts);
        await api.LoadConfig();
        Assert.True(api.SupportsReceipts);
        var lanes = api.Config.GetProperty("lanes");
        Assert.All(new[] { "qwen", "gemini" }, x => Assert.Contains("ja", lanes.GetProperty(x).GetProperty("languages").EnumerateArray().Select(l => l.GetString())));
    }

    [Fact]
    public async Task NoPointsNoLane()
    {
        var token = await stub.SignIn(api, Email());
        // The stub checks the lane before the balance. ja and zh are both qwen languages, so this
        // call fails on the empty balance. ne, below, is missing from qwen, so that call fails on
        // the lane.
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => api.Create(token, "qwen", "ja", "zh", default));
        Assert.Equal("Not enough hero points.", L.Error(failure));
        Assert.Equal("lane_unsupported", (await Assert.ThrowsAsync<ApiFailure>(() => api.Create(token, "qwen", "ne", "zh", default))).Code);
    }

    [Theory]
    [InlineData("qwen")]
    [InlineData("gemini")]
    public async Task LiveTransportTranslatesTurnsOfTheSoundSent(string engine)
    {
        var email = Email();
        var token = await stub.SignIn(api, email);
        await stub.Credit(email, 100);
        using var socket = new TranslationSocket(await api.Create(token, engine, "ja", "zh", default));
        var source = ""; var audio = 0; var target = new TaskCompletionSource<string>();
        socket.Source += (text, final) => source = text;
        socket.Target += (text, final) => { if (final) target.TrySetResult(text); };
        socket.Audio += pcm => audio += pcm.Length;
        socket.Failed += e => target.TrySetException(e);
        await socket.Connect(default);
        var loud = new byte[3200];
        // Even sample indexes are 2500 and odd ones -2400, so each 3200-byte chunk (1600 samples,
        // 100 ms at 16 kHz) peaks at 2500.
        for (var i = 0; i < loud.Length; i += 2) BitConverter.TryWriteBytes(loud.AsSpan(i), (short)(i % 4 == 0 ? 2500 : -2400));
        // The leading silence is skipped because no turn is open yet. The three loud chunks make
        // 4800 samples, 0.3 s, and the closing silence ends the turn.
        foreach (var chunk in new[] { new byte[3200], loud, loud, loud, new byte[3200] }) socket.Send(chunk);
        Assert.Equal("[zh] 0.3 s, peak 2500", await target.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal("[ja] 0.3 s, peak 2500", source);
        // 0.3 s of 16-bit mono at 24 kHz.
        Assert.Equal(14400, audio);
    }

    [Fact]
    public async Task UsageIsSentInChunksAndASessionEndsWhenThePointsRunOut()
    {
        var email = Email();
        var token = await stub.SignIn(api, email);
        await stub.Credit(email, 10);
        await api.LoadConfig();
        var mint = await api.Create(token, "qwen", "ja", "zh", default);
        var lane = new LaneUsage(mint.LaneRef, mint.Engine);
        var outbox = new UsageOutbox(api);
        List<Receipt> paid = []; List<string> refused = []; var done = new TaskCompletionSource();
        // Queued from the last callback, as the window queues while a drain runs: the first of the
        // broke session's reports fails, its others are dropped, and the next session is tried.
        outbox.Enqueue(token, "paid", 300, lane, (receipt, error) =>
        {
            paid.Add(receipt);
            if (paid.Count < 3) return;
            outbox.Enqueue(token, "broke", 300, lane, (_, error) => refused.Add(((ApiFailure)error).Code));
            outbox.Enqueue(token, "after", 30, lane, (_, error) => done.SetResult());
        });
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // At qwen's 10 tenths per 30 s unit, charges of 4, 4 and 2 points are 120, 120 and 60 s of
        // the 300. Together they use up the 10 points credited.
        Assert.Equal([new(4, 6), new(4, 2), new(2, 0)], paid);
        Assert.Equal(["points_not_enough"], refused);
    }
}
