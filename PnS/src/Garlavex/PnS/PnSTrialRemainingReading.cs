/*
 * Immutable trial-time reading, built through four factories that pair a state with its remaining
 * time: the given span when available, zero when exhausted, and null when not applicable or
 * unavailable.
 */
using System;

namespace Garlavex.PnS;

// 封印度量读数.
internal readonly struct PnSTrialRemainingReading
{
    /// <summary>
    /// The constructor is private so readings come only from the factories; a null reason is stored
    /// as an empty string, so Reason is never null.
    /// </summary>
    private PnSTrialRemainingReading(PnSTrialRemainingState state, TimeSpan? remaining, string reason)
    {
        State = state;
        Remaining = remaining;
        Reason = reason ?? "";
    }

    internal PnSTrialRemainingState State { get; }
    internal TimeSpan? Remaining { get; }
    internal string Reason { get; }

    internal static PnSTrialRemainingReading Available(TimeSpan remaining)
    {
        return new PnSTrialRemainingReading(PnSTrialRemainingState.Available, remaining, "");
    }

    internal static PnSTrialRemainingReading Exhausted(string reason)
    {
        return new PnSTrialRemainingReading(PnSTrialRemainingState.Exhausted, TimeSpan.Zero, reason);
    }

    internal static PnSTrialRemainingReading NotApplicable(string reason)
    {
        return new PnSTrialRemainingReading(PnSTrialRemainingState.NotApplicable, null, reason);
    }

    internal static PnSTrialRemainingReading Unavailable(string reason)
    {
        return new PnSTrialRemainingReading(PnSTrialRemainingState.Unavailable, null, reason);
    }
}
