using Garlavex.PnS.Ledger;
using Garlavex.PnS.Service.Core;
using Garlavex.PnS.Service.Platform.Linux;
using Xunit;
using P = Garlavex.PnS.Ledger.TrialLedgerSeal.Presence;

namespace Garlavex.PnS.Tests;

/// <summary>The rules the jobs rest on that need nothing running.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Lower-case letters and surrounding spaces are accepted. With no width letter the type is
    /// Byte, and a bit number comes only after a dot.
    /// </summary>
    [Theory]
    [InlineData("I0.7", PnSAddressArea.Input, PnSAddressDataType.Bit, 0, 7)]
    [InlineData("q12", PnSAddressArea.Output, PnSAddressDataType.Byte, 12, 0)]
    [InlineData("IB3", PnSAddressArea.Input, PnSAddressDataType.Byte, 3, 0)]
    [InlineData("QW4", PnSAddressArea.Output, PnSAddressDataType.Word, 4, 0)]
    [InlineData(" ID8 ", PnSAddressArea.Input, PnSAddressDataType.DWord, 8, 0)]
    public void AddressParseAcceptsEachForm(string text, PnSAddressArea area, PnSAddressDataType type, int offset, int bit)
    {
        PnSAddress address = PnSAddress.Parse(text);
        Assert.Equal((area, type, offset, bit), (address.Area, address.DataType, address.ByteOffset, address.BitNumber));
    }

    [Theory]
    [InlineData("", "地址不能为空")]
    [InlineData("DB1.DBX0.0", "不支持 DB")]
    [InlineData("M0.0", "不支持 M 区")]
    [InlineData("X0", "不支持的地址区域")]
    [InlineData("I0.8", "位号必须在 0-7 之间")]
    [InlineData("I+1.0", "地址格式非法")]
    [InlineData("IW", "地址缺少偏移量")]
    [InlineData("I99999999999", "字节偏移非法")]
    public void AddressParseRejectsWithItsReason(string text, string reason)
    {
        // Each rejection is an ArgumentException whose message names its reason.
        Assert.Contains(reason, Assert.Throws<ArgumentException>(() => PnSAddress.Parse(text)).Message);
    }

    [Fact]
    public void AddressRangeCountsTheOffset()
    {
        // Offset plus width is checked: QW14 needs bytes 14 and 15 of 16 and passes. IW100 needs
        // 102 of 2 and ID0 needs 4 of 3, so both throw.
        PnSAddress.Parse("QW14").ValidateRange(16);
        Assert.Throws<ArgumentOutOfRangeException>(() => PnSAddress.Parse("IW100").ValidateRange(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => PnSAddress.Parse("ID0").ValidateRange(3));
    }

    private static string WriteConfig(string xml)
    {
        // Each config gets its own temp directory, so tests share no files.
        string path = Path.Combine(Directory.CreateTempSubdirectory("pns-config-").FullName, "PnSConfig.xml");
        File.WriteAllText(path, xml);
        return path;
    }

    [Fact]
    public void VariablesAreBuiltFromTheSlotLayout()
    {
        PnSVariables variables = PnSVariables.ParseFromFile(WriteConfig("""
            <PnSConfig><SlotLayout>
              <Module Slot="1"><Name>M1</Name><InputLength>4</InputLength><OutputLength>2</OutputLength>
                <Submodule Subslot="1"><Name>S</Name>
                  <IoItem Direction="Input" Offset="0" Length="4"><Name>Speed</Name></IoItem>
                  <IoItem Direction="Output" Offset="1" Length="1"><Name>Lamp</Name></IoItem>
                </Submodule>
              </Module>
              <Module Slot="2"><Name>M2</Name><InputLength>4</InputLength>
                <Submodule Subslot="1"><Name>S</Name><IoItem Offset="2" Length="2"><Name>Level</Name></IoItem></Submodule>
              </Module>
            </SlotLayout></PnSConfig>
            """));

        // Names join module, submodule and item, and lookup ignores case.
        Assert.Equal(3, variables.Count);
        Assert.Equal("ID0", variables.GetVariable("m1.s.speed")!.Address);
        PnSVariable lamp = variables.GetVariable("M1.S.Lamp")!;
        // A one-byte output item at offset 1 gives QB1, with bit address Q1.0.
        Assert.Equal(("QB1", "Q1.0", PnSIoDirection.Output), (lamp.Address, lamp.BitAddress, lamp.Direction));
        PnSVariable level = variables.GetVariable("M2.S.Level")!;
        // Input areas follow slot order. Slot 2 starts after slot 1's 4 input bytes, so offset 2
        // becomes image offset 6. An item without Direction is an input, and slot 1's output
        // length does not shift it.
        Assert.Equal((6, "IW6"), (level.ImageOffset, level.Address));
        // Suggestions match a case-insensitive prefix and keep layout order.
        Assert.Equal(new[] { "M1.S.Speed", "M1.S.Lamp" }, variables.SuggestVariables("M1.").Select(v => v.Name));
        Assert.Equal(new[] { "M2.S.Level" }, variables.SuggestVariables("M2.S.l").Select(v => v.Name));
        Assert.Null(variables.GetVariable("M1.S.None"));
    }

    [Theory]
    [InlineData("<PnSConfig><SlotLayout><Module Slot=\"0\" /></SlotLayout></PnSConfig>", "槽位号无效")]
    [InlineData("<PnSConfig><SlotLayout><Module Slot=\"1\"><InputLength>2</InputLength><Submodule Subslot=\"1\"><IoItem Offset=\"1\" Length=\"2\" /></Submodule></Module></SlotLayout></PnSConfig>", "越界")]
    [InlineData("<Other />", "根节点必须为 <PnSConfig>")]
    public void VariablesRejectABadLayout(string xml, string reason)
    {
        // Slot 0 is invalid, offset 1 plus length 2 exceeds a 2-byte input area, and the root must
        // be PnSConfig.
        Assert.Contains(reason, Assert.Throws<InvalidOperationException>(() => PnSVariables.ParseFromFile(WriteConfig(xml))).Message);
    }

    [Fact]
    public void ErrorCodeMapAndRuntimeMessagesHold()
    {
        Assert.True(PnSErrorCodeMap.SelfTest());
        Assert.Equal(PnSErrorCode.Success, PnSErrorCodeMap.FromNativeCode(5));
        Assert.Equal(PnSErrorCode.NotFound, PnSErrorCodeMap.FromNativeCode(PnSErrorCodeMap.NativeNotFound));
        // PnSErrorOK and Success are one value, as are ErrInit and StackInitFailed below.
        Assert.Equal(PnSErrorCode.PnSErrorOK, PnSErrorCode.Success);

        Assert.Equal(PnSRuntimeErrorCode.StackInitFailed, PnSRuntimeErrorCode.ErrInit);
        // Listed negative codes map to their names. Positive codes fall under Win32Error, and
        // unlisted negatives such as -7 are Unknown.
        Assert.Equal(PnSRuntimeErrorCode.DiagParamInvalid, PnSErrorCodeInfo.FromRaw(-9));
        Assert.Equal(PnSRuntimeErrorCode.Win32Error, PnSErrorCodeInfo.FromRaw(5));
        Assert.Equal(PnSRuntimeErrorCode.Unknown, PnSErrorCodeInfo.FromRaw(-7));
        Assert.Equal("无错误", PnSErrorCodeInfo.GetRuntimeMessage(0));
        Assert.Equal("状态非法 (重复启动/停止)", PnSErrorCodeInfo.GetRuntimeMessage(PnSRuntimeErrorCode.ErrRunning));
        Assert.Equal("包装层空句柄 (从站未启动)", PnSErrorCodeInfo.GetRuntimeMessage(-8));
        Assert.StartsWith("未知错误码", PnSErrorCodeInfo.GetRuntimeMessage(-7));
        Assert.StartsWith("Win32 错误码", PnSErrorCodeInfo.GetRuntimeMessage(3));
    }

    [Fact]
    public void RegistryReplacementStoresEachKindUnderTheStateDirectory()
    {
        string previous = Environment.GetEnvironmentVariable("GARLAVEX_PNS_STATE_DIR");
        string state = Directory.CreateTempSubdirectory("pns-registry-").FullName;
        // The registry replacement keeps its files under GARLAVEX_PNS_STATE_DIR. The previous
        // value is restored in finally.
        Environment.SetEnvironmentVariable("GARLAVEX_PNS_STATE_DIR", state);
        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Test\Values"))
            {
                key.SetValue("s", "text", RegistryValueKind.String);
                key.SetValue("e", "%HOME%/x", RegistryValueKind.ExpandString);
                key.SetValue("b", new byte[] { 1, 2 }, RegistryValueKind.Binary);
                key.SetValue("d", 7, RegistryValueKind.DWord);
                key.SetValue("q", 1L << 40, RegistryValueKind.QWord);
                key.SetValue("m", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }
            Assert.True(File.Exists(Path.Combine(state, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Test", "Values", "values.json")));

            // Key paths and value names match case-insensitively.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"software\test\VALUES", true)!)
            {
                Assert.Equal("text", key.GetValue("S"));
                // ExpandString values are expanded on read unless DoNotExpandEnvironmentNames is
                // given.
                Assert.Equal(Environment.ExpandEnvironmentVariables("%HOME%/x"), key.GetValue("e"));
                Assert.Equal("%HOME%/x", key.GetValue("e", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(new byte[] { 1, 2 }, key.GetValue("b"));
                Assert.Equal(7, key.GetValue("d"));
                Assert.Equal(1L << 40, key.GetValue("q"));
                Assert.Equal(new[] { "a", "b" }, key.GetValue("m"));
                key.DeleteValue("s", true);
                Assert.Equal("gone", key.GetValue("s", "gone"));
                // Deleting a missing value with throwOnMissing true throws.
                Assert.Throws<ArgumentException>(() => key.DeleteValue("s", true));
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Missing"));
            // A ".." part is rejected, so a key cannot leave the state directory.
            Assert.Throws<ArgumentException>(() => Registry.LocalMachine.CreateSubKey(@"SOFTWARE\..\x"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GARLAVEX_PNS_STATE_DIR", previous);
            Directory.Delete(state, true);
        }
    }

    /// <summary>
    /// Both extra media are switched off and their marks left Missing, so only the four parts
    /// passed in decide.
    /// </summary>
    private static TrialLedgerVerdict Decide(P used, P mark, P seal, P bootFile, bool uninstallMark = false)
        => TrialLedgerSeal.Decide(used, mark, seal, P.Missing, bootFile, false, P.Missing, uninstallMark, false,
            hasRegistryBootMedium: false, hasPersistentAnchorMedium: false).Verdict;

    [Fact]
    public void TrialLedgerDecisionCoversEachBranch()
    {
        // All missing is Fresh and all present is Intact. A damaged part, or a missing mark or
        // boot file beside a used value, is Tampered.
        Assert.Equal(TrialLedgerVerdict.Fresh, Decide(P.Missing, P.Missing, P.Missing, P.Missing));
        Assert.Equal(TrialLedgerVerdict.Intact, Decide(P.Ok, P.Ok, P.Ok, P.Ok));
        Assert.Equal(TrialLedgerVerdict.Tampered, Decide(P.Damaged, P.Ok, P.Ok, P.Ok));
        Assert.Equal(TrialLedgerVerdict.Tampered, Decide(P.Ok, P.Missing, P.Ok, P.Ok));
        Assert.Equal(TrialLedgerVerdict.Tampered, Decide(P.Ok, P.Ok, P.Ok, P.Missing));
        // A boot file alone is Tampered unless the uninstall mark is set, which gives Uninstalled.
        Assert.Equal(TrialLedgerVerdict.Tampered, Decide(P.Missing, P.Missing, P.Missing, P.Ok));
        Assert.Equal(TrialLedgerVerdict.Uninstalled, Decide(P.Missing, P.Missing, P.Missing, P.Ok, uninstallMark: true));
        // With both extra media in use: a lone registry boot mark, and an anchor left after a wipe.
        Assert.Equal(TrialLedgerVerdict.Tampered,
            TrialLedgerSeal.Decide(P.Ok, P.Ok, P.Ok, P.Ok, P.Missing, false, P.Ok, false, false).Verdict);
        Assert.Equal(TrialLedgerVerdict.Tampered,
            TrialLedgerSeal.Decide(P.Missing, P.Missing, P.Missing, P.Missing, P.Missing, false, P.Ok, false, false).Verdict);
        Assert.Equal(TrialLedgerVerdict.Intact,
            TrialLedgerSeal.Decide(P.Ok, P.Ok, P.Ok, P.Missing, P.Ok, false, P.Missing, false, true, false, true).Verdict);
        // The used value cannot be deleted through the managed path while the ledger is Intact.
        Assert.False(TrialLedgerSeal.AllowManagedDelete(TrialLedgerSeal.UsedValueName, TrialLedgerVerdict.Intact, out _));
    }

    [Fact]
    public void NicPolicyKeepsOnlyPhysicalPortsAndUsableMacs()
    {
        // Physical wired and wireless ports pass; virtual, Bluetooth and other non-wired ports get
        // a named reason.
        Assert.Null(PnSNicPolicy.UsablePortSkipReason("Intel Ethernet", PnSNicPolicy.NcfPhysical, 6, 14));
        Assert.Null(PnSNicPolicy.UsablePortSkipReason("Wi-Fi", PnSNicPolicy.NcfPhysical, 71, 9));
        Assert.Equal("非实体网卡", PnSNicPolicy.UsablePortSkipReason("Hyper-V Virtual Ethernet", PnSNicPolicy.NcfPhysical, 6, 14));
        Assert.Equal("蓝牙网卡", PnSNicPolicy.UsablePortSkipReason("", PnSNicPolicy.NcfPhysical, 6, 10));
        Assert.Equal("非有线网卡", PnSNicPolicy.UsablePortSkipReason("", PnSNicPolicy.NcfPhysical, 23, 0));

        Assert.True(PnSNicPolicy.IsLinuxPhysicalPort("enp3s0", false, true, 1, false));
        Assert.True(PnSNicPolicy.IsLinuxPhysicalPort("wlan0", false, true, 801, true));
        // With the other arguments as for enp3s0, the name alone refuses Docker0; eth0 is refused
        // by its third argument.
        Assert.False(PnSNicPolicy.IsLinuxPhysicalPort("Docker0", false, true, 1, false));
        Assert.False(PnSNicPolicy.IsLinuxPhysicalPort("eth0", false, false, 1, false));

        // A MAC is refused when its first octet is 02, when it has the 00:50:56 prefix, or when it
        // has fewer than six octets.
        Assert.True(PnSNicPolicy.IsAcceptableMachineIdMac("3c:52:82:01:02:03"));
        Assert.False(PnSNicPolicy.IsAcceptableMachineIdMac("02-00-00-00-00-01"));
        Assert.False(PnSNicPolicy.IsAcceptableMachineIdMac("00:50:56:01:02:03"));
        Assert.False(PnSNicPolicy.IsAcceptableMachineIdMac("3c:52:82:01:02"));

        var slots = new[] { "cpu", "uuid", "serial", "board", "MAC1", "DISK1" };
        var plans = PnSNicPolicy.ExpandMachineIdPlans(slots, new[] { "MAC1", "MAC2" }, new[] { "DISK1", " DISK2 ", "None" });
        // Disks are trimmed and "None" dropped. Plans vary the disk with the first MAC, then pair
        // the second MAC with the first disk only, three plans in all.
        Assert.Equal(new[] { "DISK1|MAC1", "DISK2|MAC1", "DISK1|MAC2" }, plans.Select(p => p.Slots[5] + "|" + p.Slots[4]));
        Assert.Equal(PnSNicPolicy.FpFlagV2, plans[1].Flags);
    }

    [Fact]
    public void NativeCodecIsBigEndianWithBitRules()
    {
        var buffer = new byte[10];
        // Big-endian at the given offset: 0x01020304 at offset 1 gives 00 01 02 03 04.
        ProcessDataCodec.WriteUInt32(0x01020304, buffer, 1);
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, buffer[..5]);
        Assert.Equal(0x01020304u, ProcessDataCodec.ReadUInt32(buffer, 1));
        ProcessDataCodec.WriteUInt16(0xBEEF, buffer, 8);
        Assert.Equal(new byte[] { 0xBE, 0xEF }, buffer[8..]);
        ProcessDataCodec.WriteUInt64(0x0102030405060708, buffer, 0);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, buffer[..8]);
        Assert.Equal(0x0102030405060708ul, ProcessDataCodec.ReadUInt64(buffer, 0));
        ProcessDataCodec.WriteSingle(1.5f, buffer, 2);
        // 1.5f is 0x3FC00000 in big-endian order; -2.25 as a double starts with 0xC0.
        Assert.Equal(new byte[] { 0x3F, 0xC0, 0, 0 }, buffer[2..6]);
        Assert.Equal(1.5f, ProcessDataCodec.ReadSingle(buffer, 2));
        ProcessDataCodec.WriteDouble(-2.25, buffer, 1);
        Assert.Equal(0xC0, buffer[1]);
        Assert.Equal(-2.25, ProcessDataCodec.ReadDouble(buffer, 1));

        // Only bit 0 counts: 0x02 is false and 0x03 is true.
        Assert.False(ProcessDataCodec.ToBoolBit0(0x02));
        Assert.True(ProcessDataCodec.ToBoolBit0(0x03));
        Assert.Equal(1, ProcessDataCodec.FromBool(true));
        Assert.True(ProcessDataCodec.GetBit(0x80, 7));
        // Bit numbers outside 0 to 7 throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => ProcessDataCodec.GetBit(0x80, 8));
        Assert.Equal(0x81, ProcessDataCodec.SetBit(0x80, 0, true));
        Assert.Equal(0x00, ProcessDataCodec.SetBit(0x80, 7, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => ProcessDataCodec.SetBit(0, -1, true));

        ProcessDataCodec.VerifyOrdinalTable(string.Join("\n", ProcessDataCodec.OrdinalGolden));
        // A table that differs from OrdinalGolden throws.
        Assert.Throws<InvalidOperationException>(() => ProcessDataCodec.VerifyOrdinalTable("D_8001=pns_codec_read_u32 @8001"));
    }
}
