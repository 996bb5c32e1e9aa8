using System.Windows.Forms;
using TallyBarcodeBridge.SaathiClient.Pairing;
using TallyBarcodeBridge.SaathiClient.Storage;
using TallyBarcodeBridge.SaathiStaff.App.Forms;
using Xunit;

namespace TallyBarcodeBridge.Tests;

public class PairingTests
{
    [Fact]
    public async Task PairCode_IsRefusedByTheLicenceServer_WithItsFriendlyMessage()
    {
        // Clears the shared pairing file first so a pairing left by another test can't satisfy the
        // final null check.
        new PairedPcStore().Clear();
        // The stub answers every pair code with 404 PAIR_TOKEN_NOT_FOUND, and the client must show
        // its own wording, not the relay's text.
        var r = await new PairingClient(new PairedPcStore()).RedeemAsync(PairToken.TryParse("ABCD-EFGH-IJKL")!, "Ravi Kumar");
        Assert.Equal("Pair code not recognised. Double-check the code with your CA.", r.Error);
        Assert.Null(new PairedPcStore().Active);
    }

    [Fact]
    public async Task InviteLink_StoresAPairing_ThatTheNextStartReads()
    {
        // Reads back through a new store to prove the pairing reached the file, not just memory.
        var pc = await Stand.PairAsync();
        var stored = new PairedPcStore();
        Assert.True(stored.IsPaired);
        Assert.Equal(pc.RelayPairId, stored.Active!.RelayPairId);
        Assert.Equal(pc.DeviceToken, stored.Active.DeviceToken);
        Assert.Equal("Asha", stored.Active.UserFirstName);
        Assert.Equal("Demo Traders Pvt Ltd", stored.Active.ActiveCompany);
    }

    [Fact]
    public async Task UsedInvite_ShowsTheMappedMessage()
    {
        var token = PairToken.TryParse(Stand.Server.NewInviteLink())!;
        var client = new PairingClient(new PairedPcStore());
        Assert.False((await client.RedeemAsync(token, "Asha")).IsErr);
        // The stub removes an invite once it is redeemed, so the same token now gets 410
        // OTT_INVALID_OR_EXPIRED.
        var again = await client.RedeemAsync(token, "Asha");
        Assert.StartsWith("This pairing code has already been used or has expired.", again.Error);
    }

    [Fact]
    public void PairToken_ReadsCodesAndLinks_AndRejectsTheRest()
    {
        Assert.Equal("ABCD-EFGH", PairToken.TryParse("  ABCD-EFGH ")!.Token);
        var code = PairToken.TryParse("casaathi://pair?mode=code&code=XY-12&name=%20Ravi%20Kumar%20")!;
        Assert.True(code.IsPairCode);
        Assert.Equal(("XY-12", "Ravi Kumar"), (code.Token, code.UserFullName));
        var invite = PairToken.TryParse("casaathi://pair?mode=internet&relay=http%3A%2F%2Fr.example&iid=i1&ott=ab%3D%3D&role=Viewer")!;
        Assert.True(invite.IsInternet);
        Assert.Equal(("ab==", "http://r.example", "i1", "Viewer"), (invite.Token, invite.RelayBaseUrl, invite.InstallId, invite.Role));
        // An internet link without ott, a code link without code, lan mode and a link without mode
        // must all give null.
        Assert.Null(PairToken.TryParse("casaathi://pair?mode=internet&relay=x&iid=i1"));
        Assert.Null(PairToken.TryParse("casaathi://pair?mode=code&name=Ravi"));
        Assert.Null(PairToken.TryParse("casaathi://pair?mode=lan&host=pc"));
        Assert.Null(PairToken.TryParse("casaathi://pair?code=XY-12"));
        Assert.Null(PairToken.TryParse("   "));
    }

    [Fact]
    public async Task BlankName_IsRefusedBeforeAnyCall_AndAnUnreachableLicenceServerIsSaid()
    {
        var client = new PairingClient(new PairedPcStore());
        // A blank name is refused before any call, so this passes whatever the licence URL is.
        var blank = await client.RedeemAsync(PairToken.TryParse("ABCD")!, "   ");
        Assert.Equal("Enter the staff member's full name before pairing.", blank.Error);

        // Points the licence server at a port nobody listens on; the finally block restores the
        // stub so later tests still reach it.
        Environment.SetEnvironmentVariable("SAATHI_LICENSE_URL", "http://127.0.0.1:" + Stand.FreePort());
        try
        {
            var down = await client.RedeemAsync(PairToken.TryParse("ABCD")!, "Ravi");
            Assert.Equal("Could not reach the licence server. Check your internet and try again.", down.Error);
        }
        finally { Environment.SetEnvironmentVariable("SAATHI_LICENSE_URL", Stand.Server.BaseUrl); }
    }

    [Fact]
    public async Task PairingForm_EmptyCodeEmptyNameAndUnsupportedLink_EachShowTheirMessage()
    {
        new PairedPcStore().Clear();
        using var form = new PairingForm(new PairedPcStore());
        async Task<string> Pair(string code, string name)
        {
            Stand.Field<TextBox>(form, "_codeBox").Text = code;
            Stand.Field<TextBox>(form, "_nameBox").Text = name;
            // PairAsync is private, so a rename breaks this at run time rather than at compile
            // time.
            await (Task)typeof(PairingForm).GetMethod("PairAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, null);
            return Stand.Field<Label>(form, "_errorLabel").Text;
        }
        const string NoCode = "Enter the pair code your CA gave you (or paste the pairing link).";
        Assert.Equal(NoCode, await Pair("", "Ravi Kumar"));
        Assert.Equal("Enter your full name so your CA knows who's sending documents.", await Pair("ABCD-EFGH", " "));
        // An unsupported link gets the same message as an empty code.
        Assert.Equal(NoCode, await Pair("casaathi://pair?mode=lan&host=pc", "Ravi Kumar"));
        Assert.Null(form.Result);
        Assert.Null(new PairedPcStore().Active);
    }
}
