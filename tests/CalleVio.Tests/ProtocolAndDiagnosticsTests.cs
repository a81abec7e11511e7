using CalleVio.Win;

namespace CalleVio.Tests;

public class ProtocolAndDiagnosticsTests
{
    /// <summary>
    /// The scheme and host match in any case, and a trailing slash or a query is accepted. Another
    /// host, an extra path segment or another scheme is rejected, and null is rejected too.
    /// </summary>
    [Theory]
    [InlineData("callevio://record", true)]
    [InlineData("CALLEVIO://Record/", true)]
    [InlineData("callevio://record?from=web", true)]
    [InlineData("callevio://screenshot", false)]
    [InlineData("callevio://record/extra", false)]
    [InlineData("https://record", false)]
    [InlineData(null, false)]
    public void Only_record_links_count(string? url, bool expected) =>
        Assert.Equal(expected, ProtocolActivation.IsRecord(url));

    [Fact]
    public void A_handed_off_link_lands_in_the_watched_file()
    {
        ProtocolActivation.HandOff("callevio://record");
        Assert.Equal(Path.Combine(Config.DataFolder, "protocol.url"), ProtocolActivation.PendingPath);
        Assert.Equal("callevio://record", File.ReadAllText(ProtocolActivation.PendingPath));
    }

    [Fact]
    public async Task A_failure_line_sends_once_and_a_failed_send_says_why()
    {
        var sends = 0;
        // The fake sender counts only automatic sends. It is reset in the finally block, so later
        // tests never see this fake.
        Diagnostics.SendAsync = automatic => { if (automatic) Interlocked.Increment(ref sends); return Task.FromResult<string?>(null); };
        try
        {
            Diagnostics.Observe("hotkey Screenshot ignored: phase Selecting");
            Diagnostics.Observe("publish failed: timeout");
            Diagnostics.Observe("upload failed again");
            // Observe sends in the background, so the test waits before counting. Of the three
            // lines, exactly one automatic send is expected.
            await Task.Delay(300);
            Assert.Equal(1, sends);
        }
        finally { Diagnostics.SendAsync = null; }

        // SendAsyncSafe gives null when the send completes, and the exception's message when the
        // send throws.
        Assert.Null(await Diagnostics.SendAsyncSafe(false, () => Task.CompletedTask));
        Assert.Equal("offline", await Diagnostics.SendAsyncSafe(false, () => throw new InvalidOperationException("offline")));
    }
}
