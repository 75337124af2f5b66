/*
 * Tests SpidDeviceManager against StandInDeviceList. The constructor installs the list, routes
 * both events into a blocking queue and starts the manager before any display is plugged, and
 * Dispose stops it after each test. Next waits up to five seconds for the following event and
 * checks its kind, so each test must take events in the order the manager raises them. Each
 * display records every report written to it, and Sent cuts each report to its leading zero byte,
 * command and five values so they can be compared.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using SimHubSPID;
using SpidStandIn;
using Xunit;

/// <summary>
/// DeviceList.Local is one for the process, so every test that plugs a display stays in this class.
/// </summary>
public class DeviceTests : IDisposable
{
    /// <summary>
    /// Shows digits 1 2 3, with shift-light byte 1 and blink byte 2.
    /// </summary>
    private static readonly byte[] Frame = FrameTests.Digits("123", 1, 2);
    private readonly StandInDeviceList usb = StandInDeviceList.Install();
    private readonly SpidDeviceManager manager = new SpidDeviceManager();
    private readonly BlockingCollection<(string, SpidDevice)> events = new BlockingCollection<(string, SpidDevice)>();

    public DeviceTests()
    {
        manager.DeviceConnected += device => events.Add(("connected", device));
        manager.DeviceDisconnected += device => events.Add(("disconnected", device));
        manager.Start();
    }

    public void Dispose() => manager.Dispose();

    private SpidDevice Next(string kind)
    {
        Assert.True(events.TryTake(out var next, 5000), "no " + kind + " event");
        Assert.Equal(kind, next.Item1);
        return next.Item2;
    }

    /// <summary>
    /// The report's command and its five values, as written to the display.
    /// </summary>
    private static byte[][] Sent(StandInDisplay display) => display.Reports.Select(r => r.Take(7).ToArray()).ToArray();

    private static byte[] Report(byte command, byte[] values) => new byte[] { 0, command }.Concat(values).ToArray();

    private static void WaitUntilSent(StandInDisplay display, byte[] report) =>
        Assert.True(SpinWait.SpinUntil(() => Sent(display).Any(r => r.SequenceEqual(report)), 5000), "not sent");

    [Fact]
    public void PluggedDisplayConnectsTakesFramesAndIsBlankedWhenUnplugged()
    {
        var display = new StandInDisplay("SPID42");
        usb.Plug(display);
        SpidDevice device = Next("connected");
        Assert.Equal(("SPID42", 2), (device.SerialNumber, device.FirmwareVersion));
        // FindAll matches the serial regardless of case.
        Assert.Same(device, manager.FindAll("spid42").Single());

        device.QueueBrightness(9);
        device.QueueFrame(Frame);
        WaitUntilSent(display, Report(0x01, Frame));
        // An equal frame in a new array is not sent again, so the final list holds only one frame
        // report before the blank one.
        device.QueueFrame((byte[]) Frame.Clone());
        device.QueueBrightness(10);
        WaitUntilSent(display, Report(0x00, new byte[] { 10, 0, 0, 0, 0 }));

        usb.Unplug(display);
        Assert.Same(device, Next("disconnected"));
        Assert.Empty(manager.Devices);
        // A 0x02 report goes out first on connect, and queued brightness and frame items keep
        // their order across kinds. The blank frame closes the list.
        Assert.Equal(new[]
        {
            Report(0x02, new byte[5]), Report(0x00, new byte[] { 9, 0, 0, 0, 0 }), Report(0x01, Frame),
            Report(0x00, new byte[] { 10, 0, 0, 0, 0 }), Report(0x01, SpidFrameBuilder.BlankFrame),
        }, Sent(display));
    }

    [Theory]
    [InlineData(3, 3)]
    [InlineData(null, -1)]
    public void OtherFirmwareConnectsButGetsNoFrames(int? firmware, int read)
    {
        var display = new StandInDisplay("SPID7") { Firmware = firmware };
        usb.Plug(display);
        SpidDevice device = Next("connected");
        Assert.Equal(read, device.FirmwareVersion);

        device.QueueBrightness(9);
        device.QueueFrame(Frame);
        // No event marks that queued items were skipped, so the test waits 300 ms and then
        // disposes the manager. Every recorded report must still be 0x02, so neither brightness,
        // frame nor blank was written.
        Thread.Sleep(300);
        manager.Dispose();
        Assert.All(Sent(display), report => Assert.Equal(0x02, report[1]));
    }

    [Fact]
    public void FailedWriteDisconnectsUntilTheDisplayWorksAgain()
    {
        var display = new StandInDisplay("SPID9");
        usb.Plug(display);
        SpidDevice device = Next("connected");

        display.FailWrites = true;
        device.QueueFrame(Frame);
        Assert.Same(device, Next("disconnected"));
        display.FailWrites = false;

        // While the display stays plugged, the manager connects it again as a new SpidDevice and
        // reads its firmware afresh.
        SpidDevice again = Next("connected");
        Assert.NotSame(device, again);
        Assert.Equal(2, again.FirmwareVersion);
        again.QueueFrame(Frame);
        WaitUntilSent(display, Report(0x01, Frame));
    }

    [Fact]
    public void UnitsSharingASerialAreAllFound()
    {
        usb.Plug(new StandInDisplay("TWIN"));
        usb.Plug(new StandInDisplay("TWIN"));
        Next("connected");
        Next("connected");
        // Two displays with the same serial give two devices, not one.
        Assert.Equal(2, manager.FindAll("TWIN").Length);
    }
}
