/*
 * Tests LauncherCore through BridgeHarness: dry-run play, characters, balance and links, support,
 * settings, status, route probing, bug reports, installers, diagnostics and news covers. Commands
 * that emit can't run attached, so those tests use an unattached harness and call the core
 * directly. The other tests call commands by name and read either the JSON answer or the error
 * code that the page would get. Dry-run effects are checked in the launcher log.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Api;
using JalsaRen.Launcher.Services.Troubleshoot;

namespace JalsaRen.Launcher.Tests;

public class BridgeTests
{
    [Fact]
    public async Task PlayAsksTheTicketInTheGameLanguageAndLogsTheDryRunStart()
    {
        // Unattached, so PlayAsync is called on the core itself.
        using var h = new BridgeHarness(attach: false);
        // Empty files are enough for the executables to exist; with both present, the chosen zh
        // one shows that the game language decided.
        File.WriteAllText(Path.Combine(h.ClientDir, "r2client.exe"), "");
        File.WriteAllText(Path.Combine(h.ClientDir, "r2client_zh.exe"), "");
        h.Core.Config.UpdateUser(u => u.GameLanguage = "zh");
        await h.SignInAsync();
        var id = (await h.Core.Api.GetGameAccountsAsync(CancellationToken.None)).Items[0].Id;

        // Serialized with BridgeHost.Json so the property names are read as the page reads them.
        var answer = System.Text.Json.JsonSerializer.SerializeToElement(await h.Core.PlayAsync(id, CancellationToken.None), Bridge.BridgeHost.Json);

        var exe = Path.Combine(h.ClientDir, "r2client_zh.exe");
        Assert.Equal((id, true, exe), (answer.GetProperty("gameAccountId").GetInt64(), answer.GetProperty("dryRun").GetBoolean(), answer.GetProperty("exe").GetString()));
        var log = TestEnv.ReadLog();
        Assert.Contains("game language zh", log);
        Assert.Contains($"[dry-run] Start: \"{exe}\" ", log);
    }

    [Fact]
    public async Task PlayRefusesAnOfflineWorldBeforeTheTicketAndAClientWithoutTheLanguagesExe()
    {
        using var h = new BridgeHarness(attach: false);
        await h.SignInAsync();
        // Split gives one more piece than there are ticket log lines, so comparing the counts
        // shows that no ticket was requested while the world was offline.
        var tickets = TestEnv.ReadLog().Split("[mock-api] ticket").Length;
        // WorldState is static, so the finally block restores online for the other tests.
        MockApiHandler.WorldState = "offline";
        try
        {
            var offline = await Assert.ThrowsAsync<LauncherException>(() => h.Core.PlayAsync(null, CancellationToken.None));
            Assert.Equal("server_offline", offline.Code);
            Assert.Equal(tickets, TestEnv.ReadLog().Split("[mock-api] ticket").Length);
        }
        finally { MockApiHandler.WorldState = "online"; }

        // The fresh client folder holds no executable for the game language, so play stops there.
        var missing = await Assert.ThrowsAsync<LauncherException>(() => h.Core.PlayAsync(null, CancellationToken.None));
        Assert.Equal("client_lang_missing", missing.Code);
    }

    [Fact]
    public async Task CharactersAreListedSelectedAndAnUnknownOneCantBeRenamed()
    {
        using var h = new BridgeHarness();
        await h.SignInAsync();
        var list = await h.Call("game.accounts.list");
        var ids = list.GetProperty("characters").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()).ToList();
        // With no choice made, the first character is selected.
        Assert.Equal(ids[0], list.GetProperty("selectedId").GetInt64());

        // Selects the last character; ids[^1] is the last id listed.
        await h.Call("game.accounts.select", $$"""{"id": {{ids[^1]}}}""");
        Assert.Equal(ids[^1], (await h.Call("game.accounts.list")).GetProperty("selectedId").GetInt64());
        // An id that belongs to no character can't be renamed.
        Assert.Equal("not_found", await h.Fails("game.accounts.rename", """{"id": 987654321, "label": "Nobody"}"""));
    }

    [Fact]
    public async Task BalanceTopupAndLinks()
    {
        using var h = new BridgeHarness();
        await h.SignInAsync();
        // The mock reports a total balance of 1250.
        Assert.Equal(1250, (await h.Call("account.balance")).GetProperty("total").GetInt64());
        // A 50-coin top-up is refused as invalid_amount.
        Assert.Equal("invalid_amount", await h.Fails("account.topup.create", """{"coins": 50, "method": "sbp"}"""));
        // Plain http is refused; the https URL passes but, in dry run, is only logged, so opened
        // is false.
        Assert.Equal("bad_url", await h.Fails("topup.openCheckout", """{"url": "http://pay.example/checkout"}"""));
        Assert.False((await h.Call("topup.openCheckout", """{"url": "https://pay.example/checkout"}""")).GetProperty("opened").GetBoolean());
        Assert.Contains("[dry-run] Checkout NOT opened: https://pay.example/checkout", TestEnv.ReadLog());
        // A page path that climbs out with ".." is refused as bad_url.
        Assert.Equal("bad_url", await h.Fails("site.open", """{"page": "../evil"}"""));
    }

    [Fact]
    public async Task SupportSettingsAndStatus()
    {
        using var h = new BridgeHarness();
        await h.SignInAsync();
        Assert.NotEmpty((await h.Call("support.list")).GetProperty("items").EnumerateArray());

        // The unknown game language fails the whole request, so its minimizeOnLaunch false is not
        // applied and the setting stays true.
        Assert.Equal("bad_language", await h.Fails("settings.set", """{"gameLanguage": "xx", "minimizeOnLaunch": false}"""));
        Assert.True((await h.Call("settings.get")).GetProperty("minimizeOnLaunch").GetBoolean());

        // launcher.status emits the launcher's update state, so its API call is read directly.
        var status = await h.Core.Api.GetStatusAsync(CancellationToken.None);
        Assert.Equal("online", status.Servers.Single().Status);
        Assert.NotEmpty(status.News);
        // The bridge's servers command reports the same online state.
        Assert.Equal("online", (await h.Call("launcher.servers")).GetProperty("servers")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task RoutesAreMeasuredOverLoopbackAndAKnownChoiceIsKept()
    {
        // A loopback listener on a port chosen by the OS plays the game server, so connections to
        // the direct route succeed.
        using var game = new TcpListener(IPAddress.Loopback, 0);
        game.Start();
        var gamePort = ((IPEndPoint)game.LocalEndpoint).Port;
        // Nothing listens on this port, so every connection to the far route fails.
        var closedPort = TestEnv.FreePort();
        var routes = $$"""
            { "routes": [
                { "id": "direct", "direct": true, "host": "127.0.0.1", "channelPort": {{gamePort}}, "fieldPort": {{gamePort}} },
                { "id": "far", "host": "127.0.0.1", "channelPort": {{closedPort}}, "fieldPort": {{closedPort}}, "extraMs": 20 } ],
              "serverIps": ["127.0.0.2"] }
            """;
        // A small HTTP server serves the API for this test: /launcher/routes returns the routes
        // above, and any other path gets 404 with not_found.
        var apiPort = TestEnv.FreePort();
        using var api = new HttpListener();
        api.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
        api.Start();
        _ = Task.Run(async () =>
        {
            while (api.IsListening)
            {
                var ctx = await api.GetContextAsync();
                var found = ctx.Request.Url!.AbsolutePath.EndsWith("/launcher/routes");
                var body = Encoding.UTF8.GetBytes(found ? routes : """{"code":"not_found"}""");
                ctx.Response.StatusCode = found ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // Starts with a comma because it is appended after clientPath inside the config object; it
        // turns the mock API off and points apiBaseUrl at the local server.
        using var h = new BridgeHarness(extraConfig: $$""", "useMockApi": false, "apiBaseUrl": "http://127.0.0.1:{{apiPort}}" """);

        var view = await h.Call("route.probe");
        var status = view.GetProperty("routes").EnumerateArray().ToDictionary(r => r.GetProperty("id").GetString()!, r => r.GetProperty("status").GetString());
        // direct reaches the listener and is ok; far's closed port gives none.
        Assert.Equal(("ok", "none"), (status["direct"], status["far"]));

        // An unknown route id is a bad_request, while a known one is saved into the user config.
        Assert.Equal("bad_request", await h.Fails("route.select", """{"id": "nowhere"}"""));
        await h.Call("route.select", """{"id": "far"}""");
        Assert.Equal("far", h.Core.Config.User.Route);
    }

    [Fact]
    public async Task ABugReportReachesTheServerAndGetsItsNumber()
    {
        using var h = new BridgeHarness();
        await h.SignInAsync();
        // A report without a category is refused before it is sent.
        Assert.Equal("bug_category_required", await h.Fails("bugs.submit", """{"title": "Crash on start", "description": "It crashes"}"""));
        var sent = await h.Call("bugs.submit", """{"category": "launcher", "title": "Crash on start", "description": "It crashes at once"}""");
        Assert.True(sent.GetProperty("no").GetInt64() > 0);
        // The number arrives as the string "12"; no such report exists, so the answer is
        // bug_not_found.
        Assert.Equal("bug_not_found", await h.Fails("bugs.seen", """{"no": "12"}"""));
    }

    [Fact]
    public async Task InstallerNeedsConsentAndDryRunOnlyLogsIt()
    {
        using var h = new BridgeHarness();
        // Without consent the request is refused; with consent, dry run only logs the installer.
        Assert.Equal("bad_request", await h.Fails("installer.run", """{"id": "directx"}"""));
        var run = await h.Call("installer.run", """{"id": "directx", "consent": true}""");
        Assert.True(run.GetProperty("dryRun").GetBoolean());
        Assert.Contains("[dry-run] Installer directx NOT downloaded/run", TestEnv.ReadLog());
    }

    [Fact]
    public async Task DiagnosticsReachTheMockApi()
    {
        using var h = new BridgeHarness(attach: false);
        using var http = new HttpClient();
        // A live environment over the harness's config and API, with an empty mirror list and its
        // own HttpClient.
        var report = await DiagnosticsRunner.RunAsync(
            new LiveDiagEnvironment(h.Core.Config.ClientPath, h.Core.Config.GameLanguage, h.Core.Api, () => [], http), null, CancellationToken.None);
        Assert.Equal("ok", report.Items.Single(i => i.Id == "api").Status);
    }

    [Fact]
    public async Task ANewsCoverWhoseSourceNeverAnswersIsNull()
    {
        // No code ever reads from this socket, so the cover request gets no answer, and GetAsync
        // has to end with null.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var covers = new NewsCovers(() => []);
        Assert.Null(await covers.GetAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/news/a.png", CancellationToken.None));
    }
}
