using System.Net;
using Xunit;

namespace Garlavex.PnS.Tests;

/// <summary>The service's jobs through GarlavexPnSHost as the README starts it.</summary>
[Collection("service")]
public sealed class ServiceTests
{
    private readonly ServiceFixture _fixture;

    public ServiceTests(ServiceFixture fixture) => _fixture = fixture;

    [Fact]
    public void ControlPlaneRefusesRequestsWithoutTheKeyAndStartsAndStopsWithIt()
    {
        string keyFile = Path.Combine(AppContext.BaseDirectory, "..", "Service", "config", ".internal-api");
        // The key file must hold exactly 64 lowercase hex characters and be readable and writable
        // only by its owner.
        Assert.Matches("^[0-9a-f]{64}$", File.ReadAllText(keyFile));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));

        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + PnSControlPlane.ApiPort) };
        // A request with no key header is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, http.Send(new HttpRequestMessage(HttpMethod.Post, "/start")).StatusCode);
        var wrongKey = new HttpRequestMessage(HttpMethod.Get, "/status");
        // A key of the right form but the wrong value is refused as well.
        wrongKey.Headers.Add(PnSControlPlane.InternalApiHeaderName, new string('0', 64));
        Assert.Equal(HttpStatusCode.Unauthorized, http.Send(wrongKey).StatusCode);
        // The refused /start must leave the state unchanged.
        Assert.Equal(PnSState.Idle, RallaNo.ServiceState);

        using var driver = RallaNo.Connect();
        Assert.Equal(PnSErrorCode.Success, driver.Start());
        Assert.Equal(PnSState.DataExchange, RallaNo.ServiceState);
        Assert.Equal(PnSErrorCode.Success, driver.Stop());
        Assert.Equal(PnSState.Idle, RallaNo.ServiceState);
    }

    [Fact]
    public void SecondInstanceIsRefused()
    {
        // The fixture's host already holds the port, so this second host must fail and name that
        // port on stderr.
        using var second = ServiceFixture.Launch(ServiceFixture.HostPath, _fixture.ConfigPath);
        Assert.True(second.WaitForExit(20000));
        Assert.NotEqual(0, second.ExitCode);
        Assert.Contains(PnSControlPlane.ApiPort.ToString(), second.StandardError.ReadToEnd());
    }

    [Fact]
    public void CablePullRaisesAlarmsAndEventsAndReplugClearsThem()
    {
        using var driver = RallaNo.Connect();
        var links = new List<bool>();
        var connections = new List<PnSConnectedChangedEventArgs>();
        // Handlers are attached before Start so the first link event is not missed.
        driver.Events.LinkChanged += (_, e) => { lock (links) links.Add(e.LinkUp); };
        driver.Events.ConnectedChanged += (_, e) => { lock (connections) connections.Add(e); };
        Assert.Equal(PnSErrorCode.Success, driver.Start());
        // The cable is pulled only after the link has been seen up.
        ServiceFixture.WaitUntil(() => { lock (links) return links.Contains(true); }, "首次链路事件");
        try
        {
            _fixture.Cable("down");
            string[] expected = { "LinkDown", "ConnectionLost", "WatchdogTrip", "InputIopsBad" };
            // SetEquals requires exactly these four alarms, with none extra.
            ServiceFixture.WaitUntil(() => driver.Alarms.Select(a => a.Id).ToHashSet().SetEquals(expected), "拔线报警");
            Assert.All(driver.Diagnostics.Alarms, a => Assert.Equal(1, a.Count));
            Assert.False(driver.IoStatus.InputDataGood);
            ServiceFixture.WaitUntil(() => { lock (links) return links.Contains(false); }, "链路 Down 事件");
            ServiceFixture.WaitUntil(() => { lock (connections) return connections.Any(c => !c.Connected && c.EverConnected); }, "掉线事件");

            _fixture.Cable("up");
            // Replugging clears the active alarms, but the history below must keep all four.
            ServiceFixture.WaitUntil(() => driver.Alarms.Count == 0, "插回后报警清除");
            ServiceFixture.WaitUntil(() => { lock (links) return links.LastOrDefault(); }, "链路 Up 事件");
            Assert.Superset(expected.ToHashSet(), driver.AlarmHistory.Select(a => a.Id).ToHashSet());
            PnSDiagSnapshot snapshot = driver.DiagSnapshot;
            Assert.True(snapshot.WatchdogTrips >= 1);
            // At least 4 alarms must have been received and acknowledged, one for each alarm
            // expected above.
            Assert.True(snapshot.StackAlarmRxCount >= 4);
            Assert.True(snapshot.StackAlarmTxAckOk >= 4);
        }
        finally
        {
            // The cable is replugged and the driver stopped even on failure, so later tests see
            // the link up and the service Idle.
            _fixture.Cable("up");
            driver.Stop();
        }
    }

    [Fact]
    public void RecordsComeFromTheConfigFile()
    {
        using var driver = RallaNo.Connect();
        PnSUserRecords records = driver.Records;
        Assert.Equal(1, records.Count);
        PnSUserRecord record = Assert.Single(records.Records);
        // The length is 3 from the three bytes of c0ffee, and DataHex comes back in uppercase.
        Assert.Equal("1/2/48/3/C0FFEE", $"{record.Slot}/{record.Subslot}/{record.Index}/{record.Length}/{record.DataHex}");
    }
}
