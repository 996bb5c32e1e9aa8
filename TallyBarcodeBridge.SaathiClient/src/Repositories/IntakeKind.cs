namespace TallyBarcodeBridge.SaathiClient.Repositories;

/// <summary>Which kind of document a submission is (Invoice / Bank statement / Payment receipt / Other).</summary>
public enum IntakeKind
{
    /// <summary>
    /// Values are numbered by declaration order, so reordering changes any stored or sent numeric
    /// value.
    /// </summary>
    Invoice,
    BankStatement,
    Receipt,
    Other,
}
