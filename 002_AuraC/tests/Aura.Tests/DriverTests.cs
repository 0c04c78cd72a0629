using System;
using System.IO;
using System.Linq;
using System.Threading;
using Aura.Embedded;
using Xunit;

public class DriverTests
{
    internal static bool WaitFor(Func<bool> done, int milliseconds = 3000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(5); }
        return true;
    }

    static AuraDriver Connected()
    {
        var driver = new AuraDriver(true);
        driver.Connect("SIM");
        Assert.True(WaitFor(() => driver.Connected));
        return driver;
    }

    static (ulong registers, ulong pcm, ulong flash) Counts(AuraDriver driver)
    {
        driver.GetSimulationStatistics(out var registers, out var pcm, out var flash);
        return (registers, pcm, flash);
    }

    [Fact]
    public void VersionAndPorts()
    {
        Assert.StartsWith("AURA.Native ", AuraDriver.Version);
        var present = Directory.GetFiles("/dev").Where(f => new[] { "/dev/ttyS", "/dev/ttyUSB", "/dev/ttyACM" }.Any(f.StartsWith));
        Assert.Equal(present.OrderBy(f => f, StringComparer.Ordinal), AuraDriver.GetPorts());
    }

    [Fact]
    public void SessionConnectsReportsAndDisconnects()
    {
        using var driver = new AuraDriver(true);
        driver.Connect("SIM");
        Assert.Equal(AuraState.Connecting, driver.State);
        Assert.True(WaitFor(() => driver.Connected));
        Assert.Equal("AURA-SIM 1.0", driver.Firmware);
        Assert.StartsWith("Connected port=SIM firmware=AURA-SIM 1.0 levels=120/80/80", driver.Status);
        driver.Disconnect();
        Assert.Equal(AuraState.Disconnected, driver.State);
    }

    [Fact]
    public void PortThatCannotBeOpenedEndsInError()
    {
        using var driver = new AuraDriver(false);
        driver.Connect("/dev/aura-missing");
        Assert.True(WaitFor(() => driver.State == AuraState.Error));
        Assert.Contains("/dev/aura-missing", driver.LastError);
        Assert.Throws<AuraException>(() => driver.GetSimulationStatistics(out _, out _, out _));
    }

    [Fact]
    public void SimulatedDeviceCountsTheSettingsSentOnConnect()
    {
        using var driver = Connected();
        Assert.Equal((5ul, 0ul, 0ul), Counts(driver));
    }
}
