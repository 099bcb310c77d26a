/*
 * Checks that LogScrub.Clean hides launch tickets, bearer tokens, access_token values and the part
 * of an email before the domain, while leaving the surrounding text intact.
 */
using JalsaRen.Launcher.Services.Bugs;

namespace JalsaRen.Launcher.Tests;

public class LogScrubTests
{
    [Fact]
    public void HidesTheTicketTokensAndEmails()
    {
        var log = """
            [dry-run] Start: "C:\Game\r2client.exe" hero01 TICKET123456 ru
            Authorization: Bearer abcdefghijkl
            {"access_token":"secret-value-1"}
            code sent to player.one@example.com
            "C:\Game\r2client_ko.exe" "hero02" "QUOTED654321" ko
            """;

        var clean = LogScrub.Clean(log, "nobody");

        // The ticket after the exe path and login is hidden whether the arguments are bare or
        // quoted. The login and language stay visible.
        Assert.Contains("r2client.exe\" hero01 <hidden> ru", clean);
        Assert.DoesNotContain("TICKET123456", clean);
        Assert.Contains("r2client_ko.exe\" \"hero02\" \"<hidden>\" ko", clean);
        Assert.DoesNotContain("abcdefghijkl", clean);
        Assert.DoesNotContain("secret-value-1", clean);
        Assert.DoesNotContain("player.one@example.com", clean);
        // The email's domain survives the scrub.
        Assert.Contains("@example.com", clean);
    }
}
