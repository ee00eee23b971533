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

/// <summary>One probe of the trial ledger: the verdict and a one-line reason.</summary>
internal sealed class TrialLedgerProbe
{
    internal TrialLedgerProbe(TrialLedgerVerdict verdict, string reason)
    {
        Verdict = verdict;
        Reason = reason ?? "";
    }

    internal TrialLedgerVerdict Verdict { get; }
    internal string Reason { get; }
}
