using SaathiStubs;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Repositories;
using TallyBarcodeBridge.SaathiClient.Storage;
using Xunit;

namespace TallyBarcodeBridge.Tests;

public class RelayTests
{
    private static async Task<string> SendAsync(SaathiRepository repo, IntakeKind kind, string note, string text = "INVOICE 42")
    {
        // A random name keeps tests from sharing a file, and .csv makes the content type text/csv.
        var path = Path.Combine(Path.GetTempPath(), "bill-" + Guid.NewGuid().ToString("N")[..6] + ".csv");
        File.WriteAllText(path, text);
        // Null means the relay accepted the upload.
        Assert.Null(await repo.SendDocumentAsync(path, kind, note));
        return path;
    }

    [Fact]
    public async Task SendDocument_ComesBackWithKindNoteAndSender()
    {
        using var session = Stand.Session(await Stand.PairAsync());
        await SendAsync(session.Repo!, IntakeKind.BankStatement, "March statement");
        var sub = Assert.Single(session.Repo!.MySubmissions());
        Assert.Equal(("bank-statement", "March statement", "Asha Rani Rao", "queued"), (sub.Kind, sub.Note, sub.UploaderName, sub.Status));
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), sub.Period);
    }

    [Fact]
    public async Task SendDocument_Failures_ShowTheRelaysTextOrTheFileError()
    {
        var pc = await Stand.PairAsync();
        // A wrong token gets a 401 with errorMessage, which SendDocumentAsync passes through
        // unchanged.
        using var session = Stand.Session(new PairedPc { RelayBaseUrl = pc.RelayBaseUrl, RelayPairId = pc.RelayPairId, DeviceToken = "not-the-token" });
        var path = Path.Combine(Path.GetTempPath(), "refused.csv");
        File.WriteAllText(path, "x");
        Assert.Equal("This PC isn't paired with the relay.", await session.Repo!.SendDocumentAsync(path, IntakeKind.Invoice, ""));
        // The missing file fails on reading, before any request.
        Assert.StartsWith("Couldn't read the file: ", await session.Repo.SendDocumentAsync(path + ".missing", IntakeKind.Invoice, ""));
    }

    [Fact]
    public async Task CaReview_ShowsAfterRefresh()
    {
        using var session = Stand.Session(await Stand.PairAsync());
        await SendAsync(session.Repo!, IntakeKind.Invoice, "");
        var id = session.Repo!.MySubmissions()[0].Id;
        await Stand.CaAsync("/ca/submissions/" + id, """{"status":"posted","note":"Booked","reviewedVoucherNo":"PUR-7"}""");
        // Still queued, because lists come from the cache until the next poll.
        Assert.Equal("queued", session.Repo.MySubmissions()[0].Status);
        await session.Repo.TriggerRefreshAsync();
        var sub = session.Repo.MySubmissions()[0];
        Assert.Equal(("posted", "Booked", "PUR-7"), (sub.Status, sub.Note, sub.ReviewedVoucherNo));
    }

    [Fact]
    public async Task OpenSubmission_GivesTheSameBytesAndName()
    {
        using var session = Stand.Session(await Stand.PairAsync());
        var path = await SendAsync(session.Repo!, IntakeKind.Receipt, "", "Paid ₹1,180 on 3 March");
        var doc = await session.Repo!.OpenSubmissionAsync(session.Repo.MySubmissions()[0]);
        // The non-ASCII text proves the bytes round-trip without being re-encoded.
        Assert.Equal(File.ReadAllBytes(path), doc.Value.Bytes);
        Assert.Equal(Path.GetFileName(path), doc.Value.Filename);
    }

    private static async Task<PendingReminder> RemindAsync(SaathiRepository repo, string message)
    {
        // The message is spliced into the JSON unescaped, so it must not contain quotes or
        // backslashes.
        await Stand.CaAsync("/ca/reminders", $$"""{"reminderKind":"gstr-due","messageTemplate":"{{message}}","flaggedBy":"CA Mehta"}""");
        await repo.TriggerRefreshAsync();
        return Assert.Single(repo.MyReminders(), r => r.Message == message);
    }

    [Fact]
    public async Task Reminders_FromTheCa_AreListed()
    {
        using var session = Stand.Session(await Stand.PairAsync());
        var rem = await RemindAsync(session.Repo!, "File GSTR-3B by the 20th");
        Assert.Equal(("gstr-due", "CA Mehta"), (rem.Kind, rem.FlaggedBy));
        Assert.NotNull(rem.FlaggedAt);
    }

    [Fact]
    public async Task MarkCompleted_IsRecordedByTheRelay_AndKeptAcrossARestart()
    {
        var pc = await Stand.PairAsync();
        using var session = Stand.Session(pc);
        var rem = await RemindAsync(session.Repo!, "Send the March bank statement");
        Assert.True(await session.Repo!.MarkReminderCompletedAsync(rem.Id));
        session.CompletedReminders!.Add(rem.Id);
        await session.Repo.TriggerRefreshAsync();
        // The stub leaves completed reminders out of GET reminders.
        Assert.DoesNotContain(session.Repo.MyReminders(), r => r.Id == rem.Id);
        // A new store reads the completion back from disk, keyed by pair id.
        Assert.True(new CompletedRemindersStore(pc.RelayPairId).Contains(rem.Id));
        // An unknown id gets a 404, so this gives false.
        Assert.False(await session.Repo.MarkReminderCompletedAsync(999_999));
    }

    [Fact]
    public async Task UnreachableRelay_SendSaysSo_AndTheLastListsStay()
    {
        // A private server, so disposing it leaves the shared one running for other tests.
        var relay = new StubServer(Stand.FreePort(), "1.0.0");
        relay.Start();
        using var session = Stand.Session(await Stand.PairAsync(relay));
        await SendAsync(session.Repo!, IntakeKind.Other, "first");
        relay.Dispose();

        var path = Path.Combine(Path.GetTempPath(), "second.csv");
        File.WriteAllText(path, "x");
        Assert.Equal("Could not reach your CA's relay. Check your internet and try again.",
            await session.Repo!.SendDocumentAsync(path, IntakeKind.Other, "second"));
        await session.Repo.TriggerRefreshAsync();
        // A refresh against the dead relay must keep the last cached list.
        Assert.Equal("first", Assert.Single(session.Repo.MySubmissions()).Note);
    }
}
