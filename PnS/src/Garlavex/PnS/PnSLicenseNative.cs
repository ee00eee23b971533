/*
 * Wraps native license-check exports behind static methods that pick the binding on every call:
 * function pointers bound lazily through PnSNativeLibrary when not on Windows, and DllImport
 * against Core.dll on Windows, both keyed to the same D_ entry names. Strings go to native code as
 * NUL-terminated UTF-8 byte arrays, and string arrays go as arrays of pointers to unmanaged heap
 * blocks that are freed in finally blocks once the call returns. Results come back as return codes
 * or in caller-sized byte buffers that are read up to the first zero byte. CanonicalizeV3 calls
 * native code twice, first to learn the size and then to fill the buffer. Only Sha256HexManaged
 * catches load failures and falls back to the BCL hash; the other wrappers let those exceptions
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Garlavex.PnS;

internal static class PnSLicenseNative
{
    /// <summary>
    /// Used only by the DllImport attributes, so it matters only on the Windows path; the other
    /// platforms resolve through PnSNativeLibrary.
    /// </summary>
    private const string DllName = "Core.dll";

    // Linux: 经 PnSNativeLibrary 延迟绑定;Win: DllImport(Core.dll)
    private static readonly Lazy<DecryptDrl1GcmFn> LinuxDecryptDrl1Gcm = PnSNativeLibrary.BindLazy<DecryptDrl1GcmFn>("D_7043", "pns_lic_decrypt_drl1_gcm");
    /// <summary>
    /// Each binding passes the D_ entry name of the matching DllImport plus a second descriptive
    /// name, and PnSNativeLibrary decides how they are used. Value is read only inside the
    /// non-Windows branches below, so on Windows these Lazy fields are never resolved.
    /// </summary>
    private static readonly Lazy<FeatureKeyCheckFn> LinuxFeatureKeyCheck = PnSNativeLibrary.BindLazy<FeatureKeyCheckFn>("D_7044", "pns_lic_feature_key_check");
    private static readonly Lazy<TimeSeedServerFn> LinuxTimeSeedServer = PnSNativeLibrary.BindLazy<TimeSeedServerFn>("D_7004", "pns_lic_time_seed_server");
    private static readonly Lazy<TimeTrustedNowMsFn> LinuxTimeTrustedNowMs = PnSNativeLibrary.BindLazy<TimeTrustedNowMsFn>("D_7049", "pns_lic_time_trusted_now_ms");
    private static readonly Lazy<VerifyCertFn> LinuxVerifyCert = PnSNativeLibrary.BindLazy<VerifyCertFn>("D_7005", "pns_lic_verify_cert");
    private static readonly Lazy<VerifyResponseSigFn> LinuxVerifyResponseSig = PnSNativeLibrary.BindLazy<VerifyResponseSigFn>("D_7006", "pns_lic_verify_response_sig");
    private static readonly Lazy<IsAcceptedProductFn> LinuxIsAcceptedProduct = PnSNativeLibrary.BindLazy<IsAcceptedProductFn>("D_7007", "pns_lic_is_accepted_product");
    private static readonly Lazy<CertThumbV3Fn> LinuxCertThumbV3 = PnSNativeLibrary.BindLazy<CertThumbV3Fn>("D_7008", "pns_lic_cert_thumb_v3");
    private static readonly Lazy<PubkeyConfiguredFn> LinuxPubkeyConfigured = PnSNativeLibrary.BindLazy<PubkeyConfiguredFn>("D_7009", "pns_lic_pubkey_configured");
    private static readonly Lazy<CanonicalizeV3Fn> LinuxCanonicalizeV3 = PnSNativeLibrary.BindLazy<CanonicalizeV3Fn>("D_7010", "pns_lic_canonicalize_v3");
    private static readonly Lazy<ValidateStructureFn> LinuxValidateStructure = PnSNativeLibrary.BindLazy<ValidateStructureFn>("D_7012", "pns_lic_validate_structure");
    private static readonly Lazy<Sha256HexFn> LinuxSha256Hex = PnSNativeLibrary.BindLazy<Sha256HexFn>("D_7013", "pns_lic_sha256_hex");
    private static readonly Lazy<Sha256FileHexFn> LinuxSha256FileHex = PnSNativeLibrary.BindLazy<Sha256FileHexFn>("D_7014", "pns_lic_sha256_file");
    private static readonly Lazy<VerifyTrustFn> LinuxVerifyTrust = PnSNativeLibrary.BindLazy<VerifyTrustFn>("D_7015", "pns_lic_verify_trust");
    private static readonly Lazy<GateLocalCertStatusFn> LinuxGateLocalCertStatus = PnSNativeLibrary.BindLazy<GateLocalCertStatusFn>("D_7039", "pns_lic_gate_local_cert_status");
    private static readonly Lazy<GateTrialFlagsFn> LinuxGateTrialFlags = PnSNativeLibrary.BindLazy<GateTrialFlagsFn>("D_7040", "pns_lic_gate_trial_flags");
    private static readonly Lazy<GateLocalAuthenticFn> LinuxGateLocalAuthentic = PnSNativeLibrary.BindLazy<GateLocalAuthenticFn>("D_7041", "pns_lic_gate_local_authentic");
    private static readonly Lazy<GateBindCompleteFn> LinuxGateBindComplete = PnSNativeLibrary.BindLazy<GateBindCompleteFn>("D_7042", "pns_lic_gate_bind_complete");
    private static readonly Lazy<GateTrialRemainingMsFn> LinuxGateTrialRemainingMs = PnSNativeLibrary.BindLazy<GateTrialRemainingMsFn>("D_7021", "pns_lic_gate_trial_remaining_ms");
    private static readonly Lazy<BuildFingerprintCandidatesFn> LinuxBuildFingerprintCandidates = PnSNativeLibrary.BindLazy<BuildFingerprintCandidatesFn>("D_7045", "pns_lic_build_fingerprint_candidates");

    /// <summary>
    /// A static constructor runs before any static method of the class, so the resolver is in place
    /// before the first DllImport call or Lazy resolution.
    /// </summary>
    static PnSLicenseNative()
    {
        PnSNativeLibrary.EnsureResolverInstalled();
    }

    #region P/Invoke

    /// <summary>
    /// The byte[] arguments are passed as pointers to the array contents, so native writes into
    /// json and err land directly in the caller's arrays; jsonCap and errCap must not exceed their
    /// real lengths.
    /// </summary>
    [DllImport(DllName, EntryPoint = "D_7043", CallingConvention = CallingConvention.Cdecl)]
    private static extern int DecryptDrl1GcmPInvoke(byte[] b64, byte[] json, int jsonCap,
                                                    byte[] err, int errCap);

    [DllImport(DllName, EntryPoint = "D_7044", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FeatureKeyCheckPInvoke(byte[] name, byte[] code, byte[] mid,
                                                     byte[] wrappedKeyB64, byte[] canaryB64);

    [DllImport(DllName, EntryPoint = "D_7004", CallingConvention = CallingConvention.Cdecl)]
    private static extern int TimeSeedServerPInvoke(ulong serverUnixSec, long localNow);

    [DllImport(DllName, EntryPoint = "D_7049", CallingConvention = CallingConvention.Cdecl)]
    private static extern long TimeTrustedNowMsPInvoke(long wallMs);

    [DllImport(DllName, EntryPoint = "D_7005", CallingConvention = CallingConvention.Cdecl)]
    private static extern int VerifyCertPInvoke(byte[] certJsonUtf8);

    [DllImport(DllName, EntryPoint = "D_7006", CallingConvention = CallingConvention.Cdecl)]
    private static extern int VerifyResponseSigPInvoke(byte[] serverTime, byte[] body, byte[] sigB64);

    [DllImport(DllName, EntryPoint = "D_7007", CallingConvention = CallingConvention.Cdecl)]
    private static extern int IsAcceptedProductPInvoke(byte[] productType);

    [DllImport(DllName, EntryPoint = "D_7008", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CertThumbV3PInvoke(byte[] certJsonUtf8, byte[] outHex, int cap);

    [DllImport(DllName, EntryPoint = "D_7009", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PubkeyConfiguredPInvoke();

    /// <summary>
    /// Called once with a null outBuf and outCap 0 to learn the required length through outLen,
    /// then again with a buffer of that size (see CanonicalizeV3).
    /// </summary>
    [DllImport(DllName, EntryPoint = "D_7010", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CanonicalizeV3NativePInvoke([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] fields,
                                                         int nfields,
                                                         byte[] outBuf,
                                                         int outCap,
                                                         out int outLen);

    [DllImport(DllName, EntryPoint = "D_7012", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ValidateStructurePInvoke([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] fields,
                                                      int nfields, byte[] signature);

    [DllImport(DllName, EntryPoint = "D_7013", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Sha256HexNativePInvoke(byte[] dataUtf8, byte[] outHex, int cap);

    [DllImport(DllName, EntryPoint = "D_7014", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Sha256FileHexNativePInvoke(byte[] pathUtf8, byte[] outHex, int cap);

    [DllImport(DllName, EntryPoint = "D_7015", CallingConvention = CallingConvention.Cdecl)]
    private static extern int VerifyTrustNativePInvoke(byte[] pathUtf8);

    [DllImport(DllName, EntryPoint = "D_7039", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GateLocalCertStatusPInvoke(int hasCert, int serviceStatus);

    [DllImport(DllName, EntryPoint = "D_7040", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GateTrialFlagsPInvoke(int serviceStatus);

    [DllImport(DllName, EntryPoint = "D_7041", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GateLocalAuthenticPInvoke(int sigVerdict, int machineOk);

    [DllImport(DllName, EntryPoint = "D_7042", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GateBindCompletePInvoke(int machineOk, int signedFlags, int namesOk, int versionsOk, int hashesOk);

    [DllImport(DllName, EntryPoint = "D_7021", CallingConvention = CallingConvention.Cdecl)]
    private static extern long GateTrialRemainingMsPInvoke();

    /// <summary>
    /// outPtrs holds nout caller-allocated unmanaged blocks of eachCap bytes each, which native
    /// code fills with NUL-terminated candidates; the return value is how many it produced.
    /// </summary>
    [DllImport(DllName, EntryPoint = "D_7045", CallingConvention = CallingConvention.Cdecl)]
    private static extern int BuildFingerprintCandidatesRawPInvoke([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] hw, int nhw,
                                                                  [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] macs, int nmacs,
                                                                  int flags,
                                                                  [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] outPtrs, int nout, int eachCap);

    #endregion

    /// <summary>
    /// Appends one zero byte after the UTF-8 bytes, so "ab" becomes {0x61, 0x62, 0}, and null or ""
    /// becomes the single byte {0}. Native code always gets a terminated string, never a null
    /// pointer.
    /// </summary>
    internal static byte[] Utf8z(string s)
    {
        var utf8 = Encoding.UTF8.GetBytes(s ?? string.Empty);
        var z = new byte[utf8.Length + 1];
        Buffer.BlockCopy(utf8, 0, z, 0, utf8.Length);
        return z;
    }

    // 每字段一块 HGlobal 原生堆 malloc，返回指针数组，供 D_7010/D_7012 的 char **fields 消费。
    private static IntPtr[] Utf8zArray(string[] items)
    {
        // A null or empty input returns an empty array without allocating. Otherwise every element
        // gets its own AllocHGlobal block that the caller owns and must release with
        // FreeUtf8zArray.
        int n = items == null ? 0 : items.Length;
        if (n == 0)
            return Array.Empty<IntPtr>();
        var ptrs = new IntPtr[n];
        for (int i = 0; i < n; i++)
        {
            var z = Utf8z(items[i]);
            ptrs[i] = Marshal.AllocHGlobal(z.Length);
            Marshal.Copy(z, 0, ptrs[i], z.Length);
        }
        return ptrs;
    }

    // 是否绑定完整，由原生侧（pns_lic_gate_bind_complete）判定。
    internal static int GateBindComplete(int machineOk, int signedFlags, int namesOk, int versionsOk, int hashesOk)
    {
        // The platform check runs on every call rather than once, and the same pattern repeats in
        // each wrapper below.
        if (!PnSNativeLibrary.IsWindows)
            return LinuxGateBindComplete.Value.Invoke(machineOk, signedFlags, namesOk, versionsOk, hashesOk);
        return GateBindCompletePInvoke(machineOk, signedFlags, namesOk, versionsOk, hashesOk);
    }

    /// <summary>
    /// Zeroes each slot after freeing it, so a second call on the same array skips every entry
    /// instead of freeing it again.
    /// </summary>
    private static void FreeUtf8zArray(IntPtr[] ptrs)
    {
        if (ptrs == null)
            return;
        for (int i = 0; i < ptrs.Length; i++)
        {
            if (ptrs[i] != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrs[i]);
                ptrs[i] = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// These delegate types mirror the DllImport signatures one for one, including the SysInt array
    /// marshalling and Cdecl, so both platform paths pass arguments the same way.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DecryptDrl1GcmFn(byte[] b64, byte[] json, int jsonCap, byte[] err, int errCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FeatureKeyCheckFn(byte[] name, byte[] code, byte[] mid, byte[] wrappedKeyB64, byte[] canaryB64);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int TimeSeedServerFn(ulong serverUnixSec, long localNow);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate long TimeTrustedNowMsFn(long wallMs);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int VerifyCertFn(byte[] certJsonUtf8);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int VerifyResponseSigFn(byte[] serverTime, byte[] body, byte[] sigB64);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IsAcceptedProductFn(byte[] productType);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CertThumbV3Fn(byte[] certJsonUtf8, byte[] outHex, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int PubkeyConfiguredFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CanonicalizeV3Fn([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] fields, int nfields, byte[] outBuf, int outCap, out int outLen);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ValidateStructureFn([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] fields, int nfields, byte[] signature);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Sha256HexFn(byte[] dataUtf8, byte[] outHex, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Sha256FileHexFn(byte[] pathUtf8, byte[] outHex, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int VerifyTrustFn(byte[] pathUtf8);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GateLocalCertStatusFn(int hasCert, int serviceStatus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GateTrialFlagsFn(int serviceStatus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GateLocalAuthenticFn(int sigVerdict, int machineOk);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GateBindCompleteFn(int machineOk, int signedFlags, int namesOk, int versionsOk, int hashesOk);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate long GateTrialRemainingMsFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int BuildFingerprintCandidatesFn([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] hw, int nhw,
                                                                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] macs, int nmacs,
                                                                              int flags,
                                                                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt)] IntPtr[] outPtrs, int nout, int eachCap);

    /// <summary>
    /// The caller owns json and err and passes their capacities; the meaning of the return code is
    /// defined on the native side.
    /// </summary>
    internal static int DecryptDrl1Gcm(string b64, byte[] json, int jsonCap, byte[] err, int errCap)
    {
        byte[] z = Utf8z(b64);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxDecryptDrl1Gcm.Value(z, json, jsonCap, err, errCap);
        return DecryptDrl1GcmPInvoke(z, json, jsonCap, err, errCap);
    }

    /// <summary>
    /// All five strings are converted even when null, so each reaches native code as at least a
    /// lone terminator.
    /// </summary>
    internal static int FeatureKeyCheck(string name, string code, string mid, string wrappedKeyB64, string canaryB64)
    {
        byte[] n = Utf8z(name), c = Utf8z(code), m = Utf8z(mid), w = Utf8z(wrappedKeyB64), cn = Utf8z(canaryB64);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxFeatureKeyCheck.Value(n, c, m, w, cn);
        return FeatureKeyCheckPInvoke(n, c, m, w, cn);
    }

    /// <summary>
    /// Both values pass through unchanged; the native side keeps whatever state it derives from
    /// them for later TimeTrustedNowMs calls.
    /// </summary>
    internal static int TimeSeedServer(ulong serverUnixSec, long localNow)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxTimeSeedServer.Value(serverUnixSec, localNow);
        return TimeSeedServerPInvoke(serverUnixSec, localNow);
    }

    /// <summary>
    /// Hands the local wall-clock milliseconds to native code and returns its adjusted millisecond
    /// value unchanged.
    /// </summary>
    internal static long TimeTrustedNowMs(long wallMs)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxTimeTrustedNowMs.Value(wallMs);
        return TimeTrustedNowMsPInvoke(wallMs);
    }

    internal static int VerifyCert(string certJsonUtf8)
    {
        byte[] z = Utf8z(certJsonUtf8);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxVerifyCert.Value(z);
        return VerifyCertPInvoke(z);
    }

    internal static int VerifyResponseSig(string serverTime, string body, string sigB64)
    {
        byte[] t = Utf8z(serverTime), b = Utf8z(body), s = Utf8z(sigB64);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxVerifyResponseSig.Value(t, b, s);
        return VerifyResponseSigPInvoke(t, b, s);
    }

    internal static int IsAcceptedProduct(string productType)
    {
        byte[] z = Utf8z(productType);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxIsAcceptedProduct.Value(z);
        return IsAcceptedProductPInvoke(z);
    }

    /// <summary>
    /// outHex and cap work like the buffers in Sha256HexManaged: native code writes a terminated
    /// hex string of at most cap bytes.
    /// </summary>
    internal static int CertThumbV3(string certJsonUtf8, byte[] outHex, int cap)
    {
        byte[] z = Utf8z(certJsonUtf8);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxCertThumbV3.Value(z, outHex, cap);
        return CertThumbV3PInvoke(z, outHex, cap);
    }

    internal static int PubkeyConfigured()
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxPubkeyConfigured.Value();
        return PubkeyConfiguredPInvoke();
    }

    /// <summary>
    /// nfields is passed separately from the array; CanonicalizeV3 always passes fields.Length. The
    /// finally block frees the per-field blocks even when binding or the native call throws.
    /// </summary>
    private static int CanonicalizeV3Native(string[] fields, int nfields, byte[] outBuf, int outCap, out int outLen)
    {
        IntPtr[] ptrs = Utf8zArray(fields);
        try
        {
            if (!PnSNativeLibrary.IsWindows)
                return LinuxCanonicalizeV3.Value(ptrs, nfields, outBuf, outCap, out outLen);
            return CanonicalizeV3NativePInvoke(ptrs, nfields, outBuf, outCap, out outLen);
        }
        finally
        {
            FreeUtf8zArray(ptrs);
        }
    }

    /// <summary>
    /// The caller supplies nfields, so it must not exceed fields.Length, because native code reads
    /// that many pointers from the array.
    /// </summary>
    internal static int ValidateStructure(string[] fields, int nfields, string signature)
    {
        IntPtr[] ptrs = Utf8zArray(fields);
        byte[] sig = Utf8z(signature);
        try
        {
            if (!PnSNativeLibrary.IsWindows)
                return LinuxValidateStructure.Value(ptrs, nfields, sig);
            return ValidateStructurePInvoke(ptrs, nfields, sig);
        }
        finally
        {
            FreeUtf8zArray(ptrs);
        }
    }

    /// <summary>
    /// A null fieldValues makes the List constructor throw ArgumentNullException. Each pass
    /// converts and frees the fields again, so the strings are marshalled twice.
    /// </summary>
    internal static byte[] CanonicalizeV3(IEnumerable<string> fieldValues)
    {
        var list = new List<string>(fieldValues);
        string[] fields = list.ToArray();

        // Size query: with no buffer, a return of 1 and a positive needed give the byte count. Any
        // other result yields an empty array rather than an exception.
        if (CanonicalizeV3Native(fields, fields.Length, null, 0, out int needed) != 1 || needed <= 0)
            return Array.Empty<byte>();

        // Example: needed is 120, so a 120-byte buffer is filled. If written is 120 the buffer
        // itself is returned; if written is 100, the first 100 bytes are copied into a new array.
        byte[] buffer = new byte[needed];
        if (CanonicalizeV3Native(fields, fields.Length, buffer, buffer.Length, out int written) != 1 || written <= 0)
            return Array.Empty<byte>();

        // Avoids a second allocation when native code filled the buffer exactly.
        if (written == buffer.Length)
            return buffer;

        byte[] result = new byte[written];
        Buffer.BlockCopy(buffer, 0, result, 0, written);
        return result;
    }

    /// <summary>
    /// The returned code is checked by Sha256HexManaged, where 1 means outHex holds a terminated
    /// hex digest.
    /// </summary>
    private static int Sha256HexNative(string dataUtf8, byte[] outHex, int cap)
    {
        byte[] z = Utf8z(dataUtf8);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxSha256Hex.Value(z, outHex, cap);
        return Sha256HexNativePInvoke(z, outHex, cap);
    }

    private static int Sha256FileHexNative(string pathUtf8, byte[] outHex, int cap)
    {
        byte[] z = Utf8z(pathUtf8);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxSha256FileHex.Value(z, outHex, cap);
        return Sha256FileHexNativePInvoke(z, outHex, cap);
    }

    // pns_lic_verify_trust：0 = 已签名(OS 公共信任链)，非 0 = 未签名/不可信。
    private static int VerifyTrustNative(string pathUtf8)
    {
        // Any return value other than 0 reads as untrusted in VerifyTrustManaged, including
        // negative error codes.
        byte[] z = Utf8z(pathUtf8);
        if (!PnSNativeLibrary.IsWindows)
            return LinuxVerifyTrust.Value(z);
        return VerifyTrustNativePInvoke(z);
    }

    internal static int GateLocalCertStatus(int hasCert, int serviceStatus)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxGateLocalCertStatus.Value(hasCert, serviceStatus);
        return GateLocalCertStatusPInvoke(hasCert, serviceStatus);
    }

    internal static int GateTrialFlags(int serviceStatus)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxGateTrialFlags.Value(serviceStatus);
        return GateTrialFlagsPInvoke(serviceStatus);
    }

    internal static int GateLocalAuthentic(int sigVerdict, int machineOk)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxGateLocalAuthentic.Value(sigVerdict, machineOk);
        return GateLocalAuthenticPInvoke(sigVerdict, machineOk);
    }

    internal static long GateTrialRemainingMs()
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxGateTrialRemainingMs.Value();
        return GateTrialRemainingMsPInvoke();
    }

    // SHA-256(data) 十六进制。C 侧是权威实现（pns_lic_sha256_hex）；
    // 原生不可用时退化为 BCL SHA256 + BitConverter。
    internal static string Sha256HexManaged(string dataUtf8)
    {
        // Null or empty input returns "" without hashing, so no caller ever gets the digest of an
        // empty string.
        if (string.IsNullOrEmpty(dataUtf8))
            return "";

        // 65 bytes hold 64 hex characters for a 32-byte SHA-256 digest plus the terminator.
        var outHex = new byte[65];
        try
        {
            // A native result other than 1 returns "" and does not fall back; only the three
            // load-related exceptions caught below reach the managed path.
            return Sha256HexNative(dataUtf8, outHex, outHex.Length) == 1
                ? ExtractHex(outHex)
                : "";
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
        }

        // BitConverter yields text such as "AB-CD-…", which becomes "abcd…": 64 lowercase hex
        // characters with the dashes removed.
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(dataUtf8));
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Unlike Sha256HexManaged, this has no managed fallback, so load failures propagate and any
    /// native result other than 1 gives "".
    /// </summary>
    internal static string Sha256FileHexManaged(string pathUtf8)
    {
        if (string.IsNullOrEmpty(pathUtf8))
            return "";

        var outHex = new byte[65];
        if (Sha256FileHexNative(pathUtf8, outHex, outHex.Length) != 1)
            return "";

        return ExtractHex(outHex);
    }

    // 文件是否被 OS 公共信任链认证（Authenticode / 代码签名）。
    // 未签名、不可信或验证失败都返回 false。
    internal static bool VerifyTrustManaged(string pathUtf8)
    {
        // Only a native result of exactly 0 maps to true; exceptions from loading or binding are
        // not caught here.
        return VerifyTrustNative(pathUtf8) == 0;
    }

    /// <summary>
    /// Stops at the first zero byte, or takes the whole buffer if none is found, so a 65-byte
    /// buffer with no terminator yields 65 characters.
    /// </summary>
    private static string ExtractHex(byte[] buf)
    {
        int len = 0;
        while (len < buf.Length && buf[len] != 0)
            len++;
        return Encoding.UTF8.GetString(buf, 0, len);
    }

    // ---------- D_7045：指纹候选 ----------

    // 指纹候选 flag 位。
    internal const int FpFlagV2 = 1 << 0;
    internal const int FpFlagV1 = 1 << 1;
    internal const int FpFlagLegacy = 1 << 2;
    internal const int FpFlagWithMac = 1 << 3;
    /// <summary>
    /// Bits combine in the flags argument of BuildFingerprintCandidates; each set bit adds one
    /// candidate, except WithMac, which adds one per MAC address.
    /// </summary>
    internal const int FpFlagAnchor = 1 << 4;

    internal const int FpSlotCount = 13;

    private static int BuildFingerprintCandidatesRaw(IntPtr[] hw, int nhw, IntPtr[] macs, int nmacs,
                                                     int flags,
                                                     IntPtr[] outPtrs, int nout, int eachCap)
    {
        if (!PnSNativeLibrary.IsWindows)
            return LinuxBuildFingerprintCandidates.Value(hw, nhw, macs, nmacs, flags, outPtrs, nout, eachCap);
        return BuildFingerprintCandidatesRawPInvoke(hw, nhw, macs, nmacs, flags, outPtrs, nout, eachCap);
    }

    /// <summary>
    /// Same layout as Utf8zArray, but the terminator is written directly into unmanaged memory.
    /// Null array elements become empty strings, and a null or empty array returns an empty array.
    /// </summary>
    private static IntPtr[] ToUtf8FieldPtrs(string[] fields)
    {
        if (fields == null)
            return Array.Empty<IntPtr>();

        var result = new IntPtr[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(fields[i] ?? string.Empty);
            IntPtr p = Marshal.AllocHGlobal(utf8.Length + 1);
            Marshal.Copy(utf8, 0, p, utf8.Length);
            Marshal.WriteByte(p, utf8.Length, 0);
            result[i] = p;
        }

        return result;
    }

    /// <summary>
    /// Frees every entry but leaves the pointers in place, so the array must not be freed or used
    /// again afterwards.
    /// </summary>
    private static void FreeUtf8FieldPtrs(IntPtr[] ptrs)
    {
        if (ptrs == null)
            return;
        foreach (var p in ptrs)
            Marshal.FreeHGlobal(p);
    }

    // 按 flags 拼装指纹候选；无候选时返回空数组，原生拼装失败时抛出异常。
    internal static string[] BuildFingerprintCandidates(string[] hw, string[] macs, int flags)
    {
        // A null macs counts as zero MACs, so WithMac then adds no candidates.
        int nmacs = macs?.Length ?? 0;

        // 先算候选总数，为输出端分配缓冲。
        int candidateCount = ((flags & FpFlagV2) != 0 ? 1 : 0)
                           + ((flags & FpFlagV1) != 0 ? 1 : 0)
                           + ((flags & FpFlagLegacy) != 0 ? 1 : 0)
                           + ((flags & FpFlagWithMac) != 0 ? nmacs : 0)
                           + ((flags & FpFlagAnchor) != 0 ? 1 : 0);

        // Example: flags V2 | WithMac with 3 MACs gives 1 + 3 = 4 slots. Flags with none of these
        // bits set return an empty array without calling native code.
        if (candidateCount <= 0)
            return Array.Empty<string>();

        // Fixed size of each output slot in bytes, including the terminator native code writes.
        const int EachCap = 2048;

        IntPtr[] hwPtrs = ToUtf8FieldPtrs(hw);
        // A null macs is replaced with an empty array, so native code receives a zero-length array
        // and nmacs 0.
        IntPtr[] macPtrs = ToUtf8FieldPtrs(macs ?? Array.Empty<string>());
        // One unmanaged output block per expected candidate, owned here and freed in the finally
        // block.
        IntPtr[] outBuf = new IntPtr[candidateCount];
        for (int i = 0; i < candidateCount; i++)
            outBuf[i] = Marshal.AllocHGlobal(EachCap);

        try
        {
            // The counts passed are the real lengths of the converted arrays, so they always match
            // the pointers supplied.
            int produced = BuildFingerprintCandidatesRaw(hwPtrs, hwPtrs.Length,
                                                        macPtrs, macPtrs.Length,
                                                        flags,
                                                        outBuf, outBuf.Length, EachCap);

            // A negative result throws; the finally block still frees every input and output
            // block.
            if (produced < 0)
                throw new InvalidOperationException("D_7045 指纹拼装失败 (参数/缓冲)");

            // Only the first produced slots are read, in order, so a result of 0 returns an empty
            // array.
            var result = new string[produced];
            for (int i = 0; i < produced; i++)
            {
                int len = 0;
                // The scan is bounded by EachCap, so a slot with no terminator is read as its full
                // 2048 bytes.
                while (len < EachCap && Marshal.ReadByte(outBuf[i], len) != 0)
                    len++;

                byte[] bytes = new byte[len];
                Marshal.Copy(outBuf[i], bytes, 0, len);
                result[i] = Encoding.UTF8.GetString(bytes);
            }

            return result;
        }
        finally
        {
            // Frees every allocated slot, including the ones native code did not fill, before
            // freeing the input pointer arrays.
            foreach (var p in outBuf)
                Marshal.FreeHGlobal(p);
            FreeUtf8FieldPtrs(hwPtrs);
            FreeUtf8FieldPtrs(macPtrs);
        }
    }
}
