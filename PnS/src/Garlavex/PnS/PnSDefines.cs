/*
 * Declares the enums the PnS API shares: error and runtime codes, event levels, states, I/O
 * directions, address areas, data types, license and trial values, and IOxS. Nothing here runs;
 * each enum only maps names to integer values.
 */
using System;

namespace Garlavex.PnS;

/// <summary>
/// Success is zero and every failure is negative, so a test of result &lt; 0 catches each error.
/// </summary>
public enum PnSErrorCode
{
    Success = 0,
    /// <summary>Same value as Success, the name the samples compare against.</summary>
    PnSErrorOK = Success,
    InvalidArgument = -1,
    InvalidHandle = -2,
    NotConnected = -3,
    NativeError = -4,
    LengthMismatch = -5,
    NotFound = -6,
    Busy = -7,
    NotSupported = -8,
    NativeDllNotFound = -100,
    PlatformNotSupported = -101,
    ServiceUnreachable = -102,
}

public enum PnSEventLevel
{
    Info = 0,
    Warn = 1,
    Error = 2,
}

/// <summary>
/// Each short Err name repeats a long name's value (ErrInit equals StackInitFailed, -1), so
/// ToString on such a value may return either name; -7 is undefined.
/// </summary>
public enum PnSRuntimeErrorCode
{
    None = 0,
    StackInitFailed = -1,
    ConfigInvalid = -2,
    ThreadCreateFailed = -3,
    StateMismatch = -4,
    PullPushFailed = -5,
    DapInsertFailed = -6,
    StackMissing = -8,
    DiagParamInvalid = -9,
    Ok = 0,
    ErrInit = -1,
    ErrCfg = -2,
    ErrThread = -3,
    ErrRunning = -4,
    ErrPdi = -5,
    ErrDap = -6,
    ErrNull = -8,
    ErrDiag = -9,
    Win32Error = 1,
    Unknown = -10000,
}

public enum PnSState
{
    None = 0,
    Idle = 1,
    Connecting = 2,
    Parameterized = 3,
    ApplicationReady = 4,
    DataExchange = 5,
    Aborted = 6,
    Resetting = 7,
    ConfigError = 8,
    Unknown = int.MaxValue,
}

/// <summary>
/// Flags lets Input (1) and Output (2) combine bitwise into InOut (3); test with (dir &amp; Input)
/// != 0.
/// </summary>
[Flags]
public enum PnSIoDirection
{
    None = 0,
    Input = 1 << 0,
    Output = 1 << 1,
    InOut = Input | Output,
}

public enum PnSAddressArea
{
    Unknown = 0,
    Input = 1,
    Output = 2,
    Memory = 3,
    Db = 4,
}

/// <summary>PROFINET process data types read and written by ProcessDataArrayInstance.</summary>
public enum PnSDataType
{
    /// <summary>
    /// Values are implicit from 0 in declaration order, so Bool is 0 and LWord 14; reordering
    /// renumbers them.
    /// </summary>
    Bool,
    Integer8,
    Integer16,
    Integer32,
    Integer64,
    Unsigned8,
    Unsigned16,
    Unsigned32,
    Unsigned64,
    Real32,
    Real64,
    Byte,
    Word,
    DWord,
    LWord,
}

public enum PnSAddressDataType
{
    Bit = 0,
    Byte = 1,
    Word = 2,
    DWord = 3,
}

public enum PnSLicenseStatus
{
    NotVerified = 0,
    Verifying = 1,
    Verified = 2,
    Failed = 3,
    Expired = 4,
    MachineIdMismatch = 5,
    TimeRollback = 6,
    QuotaExceeded = 7,
    Trial = 8,
}

public enum PnSLicenseType
{
    None = 0,
    Personal = 1,
    Enterprise = 2,
}

internal enum PnSTrialRemainingState
{
    Unavailable = 0,
    Available,
    Exhausted,
    NotApplicable,
}

public enum PnSIoxs
{
    /// <summary>
    /// Good is 128, the byte's high bit (0x80), and Bad is 0.
    /// </summary>
    Bad = 0,
    Good = 128,
}
