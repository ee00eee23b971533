namespace Garlavex.PnS.Ledger;

internal enum TrialLedgerVerdict
{
    /// <summary>
    /// Explicit values keep stored verdicts stable if members are reordered.
    /// </summary>
    Fresh = 0,
    Intact = 1,
    Uninstalled = 2,
    Tampered = 3,
}
