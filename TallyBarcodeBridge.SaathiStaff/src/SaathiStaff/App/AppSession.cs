/*
 * Owns the objects for one paired PC: a relay inbox poller, a repository that shares that poller
 * and the API cache, and a completed-reminders store keyed by the pair's relay id. StartFor tears
 * down any earlier session before building and starting a new one, and Unpair also clears the
 * pairing store.
 */
using System;
using Serilog;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Relay;
using TallyBarcodeBridge.SaathiClient.Repositories;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiStaff.App;

/// <summary>
/// One paired session. Holds the paired pc, a relay poller and a repository for it. Restarted
/// whenever a new pc is paired.
/// </summary>
public sealed class AppSession : IDisposable
{
    public PairedPc? Pc { get; private set; }
    public RelayInboxPoller? Poller { get; private set; }
    public SaathiRepository? Repo { get; private set; }
    /// <summary>
    /// StopSession does not clear this store, so after Unpair it still points to the last pair's
    /// store until the next StartFor.
    /// </summary>
    public CompletedRemindersStore? CompletedReminders { get; private set; }

    public AppSession(PairedPcStore store, ApiCache cache, ILogger logger)
    {
        Store = store;
        Cache = cache;
        Logger = logger;
    }

    public PairedPcStore Store { get; }
    public ApiCache Cache { get; }
    public ILogger Logger { get; }

    public bool IsPaired => Pc != null;

    public void StartFor(PairedPc pc)
    {
        // The old poller is stopped first so two pollers never run at once.
        StopSession();
        Pc = pc;
        CompletedReminders = new CompletedRemindersStore(pc.RelayPairId);
        Poller = new RelayInboxPoller(pc, Cache, Logger);
        Repo = new SaathiRepository(pc, Cache, Poller, Logger);
        // The poller starts only after the repository that uses it has been built.
        Poller.Start();
        Logger.Information("Saathi staff session started for {Owner} @ {Company}",
            pc.UserFullName, pc.ActiveCompany ?? "(no company)");
    }

    public void StartFromStore()
    {
        var pc = Store.Active;
        // With no active pairing, the session stays empty and IsPaired stays false.
        if (pc != null) StartFor(pc);
    }

    public void Unpair()
    {
        StopSession();
        Store.Clear();
        Pc = null;
    }

    private void StopSession()
    {
        // Errors during disposal are swallowed so teardown always finishes and the references are
        // dropped.
        try { Poller?.Dispose(); } catch { }
        Poller = null;
        Repo = null;
    }

    public void Dispose() => StopSession();
}
