using System.Runtime.InteropServices;
using Xunit;

namespace Garlavex.PnS.Tests;

/// <summary>The SDK's jobs through RallaNo as a user program calls it, against the stand-in and the service.</summary>
[Collection("service")]
public sealed class SdkTests : IDisposable
{
    /// <summary>
    /// Pack = 1 makes this 7 bytes (2 + 1 + 4): Word at offset 0, Flag at 2, Value at 3. The field
    /// addresses checked below rely on those offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Frame
    {
        public ushort Word;
        public byte Flag;
        public float Value;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TwoBytes
    {
        public byte A;
        public byte B;
    }

    /// <summary>
    /// At 24 bytes this is larger than the 16-byte output area, so mapping it must be refused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TooLong
    {
        public long A, B, C;
    }

    /// <summary>
    /// There is no Pack here, so padding follows A. The 8-byte total fits in 16 bytes, yet mapping
    /// is still expected to be refused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Padded
    {
        public byte A;
        public int B;
    }

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own connection.
    /// </summary>
    private readonly RallaNo _driver = RallaNo.Connect();

    public void Dispose()
    {
        // Stopping before disposing puts the service back in Idle. Other tests assert Idle before
        // they call Start.
        _driver.Stop();
        _driver.Dispose();
    }

    private void Started() => Assert.Equal(PnSErrorCode.Success, _driver.Start());

    /// <summary>Waits until the controller's loopback has put the expected bytes at the head of I.</summary>
    private void WaitForLoopback(params byte[] expected)
        => ServiceFixture.WaitUntil(() => _driver.ProcessData.Inputs.AsSpan().StartsWith(expected), "I 回环");

    [Fact]
    public void StaticStatusFollowsTheIoDevice()
    {
        Assert.True(RallaNo.IsServiceReady);
        Assert.Equal(PnSState.Idle, RallaNo.ServiceState);
        Assert.False(RallaNo.ServiceConnected);
        // Before Start, the wait reason is expected to name Start.
        Assert.Contains("Start", RallaNo.ServiceWaitReason);

        Started();
        Assert.Equal(PnSState.DataExchange, RallaNo.ServiceState);
        Assert.True(RallaNo.ServiceConnected);
        Assert.Contains("运行中", RallaNo.ServiceStatusMessage);
    }

    [Fact]
    public void ConnectStartStop()
    {
        Started();
        Assert.True(_driver.Attached);
        Assert.True(_driver.IsRunning);
        Assert.True(_driver.Connected);
        // This is 16 because the fixture's PnSConfig.xml sets OutputLength to 16.
        Assert.Equal(16, _driver.OutputLength);

        Assert.Equal(PnSErrorCode.Success, _driver.Stop());
        Assert.False(_driver.Attached);
        Assert.Equal(PnSErrorCode.NotConnected, _driver.Read(out _));
        Assert.Equal(PnSErrorCode.NotConnected, _driver.SetByteAt(0, 1));
    }

    [Fact]
    public void WritesQFourWaysAndReadsTheShadowBack()
    {
        Started();
        Assert.Equal(PnSErrorCode.Success, _driver.Write(new byte[] { 1, 2, 3, 4 }));
        // The mapping covers Q bytes 0 and 1, so it overwrites the 1 and 2 written just above.
        ref TwoBytes page = ref _driver.ProcessData.OutputsMapping<TwoBytes>();
        page.A = 0xA1;
        page.B = 0xB2;
        Assert.Equal(PnSErrorCode.Success, _driver.SetByteAt(4, 5));
        // The word is stored big-endian: byte 5 becomes 6 and byte 6 becomes 7.
        _driver.ProcessData.Out[5].AsUInt16 = 0x0607;
        _driver.ProcessData.Out[7].Content = 0;
        // Clearing the byte, then setting bit 3, leaves 8 at byte 7, as the shadow check expects.
        _driver.ProcessData.Out[7].SetBit(3, true);

        Assert.Equal(PnSErrorCode.Success, _driver.ReadArea(PnSAddressArea.Output, out byte[] shadow));
        Assert.Equal(new byte[] { 0xA1, 0xB2, 3, 4, 5, 6, 7, 8 }, shadow[..8]);
        Assert.Equal(0x0607, _driver.ProcessData.Out[5].AsUInt16);
        Assert.True(_driver.ProcessData.Out[7].Bits[3]);
        Assert.False(_driver.ProcessData.Out[7].Bits[2]);
    }

    [Fact]
    public void ReadsTheControllersLoopbackOfQFourWays()
    {
        Started();
        _driver.Write(new byte[] { 9, 8, 7, 6 });
        WaitForLoopback(9, 8, 7, 6);

        Assert.Equal(PnSErrorCode.Success, _driver.Read(out byte[] input));
        Assert.Equal(16, input.Length);
        Assert.Equal(new byte[] { 9, 8, 7, 6 }, input[..4]);
        Assert.Equal(9, _driver.ByteAt(0));
        Assert.Equal(8, _driver.ProcessData.In[1].Content);
        // Bytes 7 then 6 read as 0x0706, the same big-endian order used for Q.
        Assert.Equal(0x0706, _driver.ProcessData.In[2].AsUInt16);
    }

    [Fact]
    public void StructsAreWrittenReadAndMapped()
    {
        Started();
        var sent = new Frame { Word = 0x1234, Flag = 1, Value = 2.5f };
        Assert.Equal(PnSErrorCode.Success, _driver.ProcessData.Write(ref sent));
        // Word 0x1234 arrives as 0x12, 0x34, so struct words travel big-endian.
        WaitForLoopback(0x12, 0x34, 1);
        var read = new Frame();
        Assert.Equal(PnSErrorCode.Success, _driver.ProcessData.Read(ref read));
        Assert.Equal(sent, read);

        var changes = new List<Frame>();
        // The callback can run off the test thread, so every access to changes takes the lock.
        using (var mapping = _driver.ProcessData.InputsMapping<Frame>(e => { lock (changes) changes.Add(e.Current); }))
        {
            var next = new Frame { Word = 0x4321, Flag = 0, Value = -1f };
            _driver.ProcessData.Write(ref next);
            ServiceFixture.WaitUntil(() => { lock (changes) return changes.Contains(next); }, "InputsMapping 回调");
            Assert.Equal(next, mapping.ValueSnapshot);
        }

        // Value is at offset 3 because Pack = 1 leaves no gap after the 2-byte Word and the 1-byte
        // Flag.
        Assert.Equal("ID3", _driver.ProcessData.GetFieldAddress<Frame>("Value"));
        Assert.Equal("QW0", _driver.ProcessData.GetFieldAddress<Frame>("Word", PnSAddressArea.Output));
    }

    [Fact]
    public void DiagnosticsComeFromTheServiceAndTheImage()
    {
        Started();
        ServiceFixture.WaitUntil(() => _driver.DiagSnapshot.StackCycles > 0, "服务计数周期");
        PnSDiagSnapshot snapshot = _driver.Diagnostics.Snapshot;
        Assert.True(snapshot.Ok);
        Assert.True(snapshot.LinkUp);
        Assert.Equal("DataExchange", snapshot.State);
        Assert.Equal(21u, snapshot.InputAreaLength);
        Assert.Equal(19u, snapshot.OutputAreaLength);
        Assert.True(snapshot.RxRtFrames > 0);

        PnSIoStatus io = _driver.IoStatus;
        Assert.True(io.AllGood, io.ToString());
        Assert.Equal(4, io.InputLength);
        Assert.Equal(3, io.OutputLength);
    }

    [Fact]
    public void ServiceDownIsReportedWithoutThrowingThenConnectThrows()
    {
        // The driver is stopped first, and the host is then shut down with SIGTERM.
        _driver.Stop();
        var (exitCode, output) = Fixture.StopHost();
        try
        {
            Assert.Equal(0, exitCode);
            Assert.Contains("已停止", output);
            Assert.False(RallaNo.IsServiceReady);
            Assert.Contains("18840", RallaNo.LastError);
            Assert.Equal(PnSState.None, RallaNo.ServiceState);
            Assert.Equal(PnSErrorCode.ServiceUnreachable, RallaNo.LastErrorCode);
            var refused = Assert.Throws<PnSServiceException>(() => RallaNo.Connect("127.0.0.1", PnSControlPlane.ApiPort));
            Assert.Equal(PnSErrorCode.ServiceUnreachable, refused.ErrorCode);
            Assert.Equal((int)PnSErrorCode.ServiceUnreachable, Authorization.LicenseVerdict);
        }
        finally
        {
            // The host is restarted even if an assertion fails. Later tests in the collection
            // share this same service.
            Fixture.StartHost();
        }
    }

    [Fact]
    public void WritingIAndOutOfRangeAccessAreRefused()
    {
        Started();
        Assert.Throws<InvalidOperationException>(() => _driver.ProcessData.In[0].Content = 1);
        Assert.Throws<InvalidOperationException>(() => _driver.ProcessData.In[0].AsUInt16 = 1);
        Assert.Equal(PnSErrorCode.NotSupported, _driver.WriteLinearAreaInternal(RallaNo.AddressKind.Output, 0, new byte[1]));
        // OutputLength is the first index past the end of Q.
        Assert.Equal(PnSErrorCode.LengthMismatch, _driver.SetByteAt(_driver.OutputLength, 1));
        Assert.Equal(PnSErrorCode.LengthMismatch, _driver.Write(new byte[_driver.OutputLength + 1]));
        Assert.Equal(PnSErrorCode.InvalidArgument, _driver.Write(null));
        Assert.Throws<InvalidOperationException>(() => _driver.ByteAt(16));
        // A word at byte 15 would need byte 16 as well, which lies past the end of Q.
        Assert.Throws<InvalidOperationException>(() => _driver.ProcessData.Out[15].AsUInt16 = 1);
        Assert.Throws<InvalidOperationException>(() => _driver.ProcessData.OutputsMapping<TooLong>());
        Assert.Throws<InvalidOperationException>(() => _driver.ProcessData.OutputsMapping<Padded>());
    }

    public SdkTests(ServiceFixture fixture) => Fixture = fixture;

    private ServiceFixture Fixture { get; }
}
