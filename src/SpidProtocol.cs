/*
 * Drives SPI-D displays over USB HID through HidSharp. SpidDeviceManager watches the local device
 * list and opens a SpidDevice, keyed by device path, for each device matching the vendor and
 * product IDs, then raises connect and disconnect events. Each SpidDevice reads its firmware
 * version once on opening. It then runs a writer thread that sends the newest queued brightness
 * and frame when signalled, skipping frames equal to the last one sent. A write failure stops that
 * thread and raises Faulted, and the manager then drops the device and rescans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubSPID
{
    internal static class SpidProtocol
    {
        public const int VendorId = 0x04D8;
        public const int ProductId = 0x0207;
        /// <summary>
        /// Writes happen only when the device reports exactly this version; see FirmwareOk.
        /// </summary>
        public const byte RequiredFirmwareVersion = 2;

        public const byte CmdSetBrightness = 0x00;
        public const byte CmdSetDisplaysAndBlinking = 0x01;
        public const byte CmdReadVersion = 0x02;

        public const int MaxBrightness = 15;

        public const byte Blank = 0x00;
        public const byte Minus = 0x40;
        public const byte LetterN = 0x52;
        public const byte LetterR = 0x50;
        public const byte LetterP = 0x5D;

        /// <summary>
        /// Indexed by digit 0 to 9; any other index throws.
        /// </summary>
        public static readonly byte[] Digits = new byte[]
        {
            0x3F, 0x0A, 0x79, 0x6B, 0x4E, 0x67, 0x77, 0x0B, 0x7F, 0x6F
        };
    }

    internal sealed class SpidDevice : IDisposable
    {
        private readonly HidDevice hidDevice;
        /// <summary>
        /// Guards pendingFrame and pendingBrightness, which callers set and the writer thread
        /// takes.
        /// </summary>
        private readonly object sync = new object();
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        private HidStream stream;
        private Thread worker;
        private volatile bool running;
        /// <summary>
        /// Holds only the newest frame: one queued before the writer wakes is replaced, not queued
        /// behind.
        /// </summary>
        private byte[] pendingFrame;
        /// <summary>
        /// Used only by the writer thread, so it needs no lock.
        /// </summary>
        private byte[] lastSentFrame;
        /// <summary>
        /// -1 means no brightness change is pending.
        /// </summary>
        private int pendingBrightness = -1;
        /// <summary>
        /// Output report size in bytes, at least 7 so the fixed indices in Write fit.
        /// </summary>
        private int reportLength;

        public SpidDevice(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            DevicePath = hidDevice.DevicePath;
            SerialNumber = ReadSerial(hidDevice);
        }

        public string DevicePath { get; }
        public string SerialNumber { get; }
        public int FirmwareVersion { get; private set; } = -1;
        public bool FirmwareOk => FirmwareVersion == SpidProtocol.RequiredFirmwareVersion;

        public event Action<SpidDevice> Faulted;

        /// <summary>
        /// Returns false, starting nothing, when the stream can't be opened. The firmware query
        /// runs on the calling thread before the writer starts, so the two never share the stream
        /// at once. The writer starts even with unsupported firmware and then discards queued work.
        /// </summary>
        public bool Open()
        {
            if (!hidDevice.TryOpen(out stream)) return false;
            stream.ReadTimeout = 300;
            stream.WriteTimeout = 500;
            reportLength = Math.Max(hidDevice.GetMaxOutputReportLength(), 7);
            FirmwareVersion = QueryFirmwareVersion();
            running = true;
            worker = new Thread(WriterLoop) { IsBackground = true, Name = "SPI-D writer " + SerialNumber };
            worker.Start();
            return true;
        }

        /// <summary>
        /// Stores the array reference itself; changing the array after queuing would change what is
        /// sent and what SameFrame compares later.
        /// </summary>
        public void QueueFrame(byte[] frame)
        {
            lock (sync) pendingFrame = frame;
            signal.Set();
        }

        /// <summary>
        /// Clamped to 0..MaxBrightness, so 20 is sent as 15.
        /// </summary>
        public void QueueBrightness(int brightness)
        {
            lock (sync) pendingBrightness = Math.Max(0, Math.Min(SpidProtocol.MaxBrightness, brightness));
            signal.Set();
        }

        /// <summary>
        /// Makes up to three attempts. Each sends the read-version command and reads reports for up
        /// to 600 ms, returning byte 2 from the first reply of at least 3 bytes whose byte 1 echoes
        /// the command. A 300 ms read timeout ends the attempt and retries, an IOException stops at
        /// once, and -1 means no answer.
        /// </summary>
        private int QueryFirmwareVersion()
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Write(SpidProtocol.CmdReadVersion);
                    byte[] response = new byte[Math.Max(hidDevice.GetMaxInputReportLength(), 3)];
                    DateTime until = DateTime.UtcNow.AddMilliseconds(600);
                    while (DateTime.UtcNow < until)
                    {
                        int read = stream.Read(response, 0, response.Length);
                        if (read >= 3 && response[1] == SpidProtocol.CmdReadVersion)
                        {
                            return response[2];
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (IOException exception)
                {
                    Current.Warn("SPI-D " + SerialNumber + ": firmware query failed: " + exception.Message);
                    return -1;
                }
            }
            return -1;
        }

        private void WriterLoop()
        {
            while (running)
            {
                // Wakes on a queue call or after one second; waking with nothing pending just
                // loops.
                signal.WaitOne(1000);
                if (!running) break;
                byte[] frame;
                int brightness;
                // Pending values are taken and reset under the lock, so each is sent at most once.
                lock (sync)
                {
                    frame = pendingFrame;
                    pendingFrame = null;
                    brightness = pendingBrightness;
                    pendingBrightness = -1;
                }
                try
                {
                    // With unsupported firmware the taken values are dropped, not kept for later.
                    if (!FirmwareOk) continue;
                    // When both are pending, brightness is sent before the frame.
                    if (brightness >= 0) Write(SpidProtocol.CmdSetBrightness, (byte) brightness, 0, 0, 0, 0);
                    if (frame != null && !SameFrame(frame, lastSentFrame))
                    {
                        Write(SpidProtocol.CmdSetDisplaysAndBlinking, frame[0], frame[1], frame[2], frame[3], frame[4]);
                        lastSentFrame = frame;
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is TimeoutException || exception is ObjectDisposedException)
                {
                    // A failure after Dispose cleared running ends quietly, without Faulted.
                    if (!running) break;
                    Current.Warn("SPI-D " + SerialNumber + ": write failed: " + exception.Message);
                    running = false;
                    // Faulted runs on this writer thread.
                    Faulted?.Invoke(this);
                    break;
                }
            }
        }

        private void Write(byte command, byte v1 = 0, byte v2 = 0, byte v3 = 0, byte v4 = 0, byte v5 = 0)
        {
            // Byte 0 is report ID 0, byte 1 the command and bytes 2 to 6 its arguments; the rest
            // of the report stays zero.
            byte[] buffer = new byte[reportLength];
            buffer[0] = 0x00;
            buffer[1] = command;
            buffer[2] = v1;
            buffer[3] = v2;
            buffer[4] = v3;
            buffer[5] = v4;
            buffer[6] = v5;
            stream.Write(buffer);
        }

        private static bool SameFrame(byte[] a, byte[] b)
        {
            // Null or different-length arrays count as different, so the first frame is always
            // sent.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int index = 0; index < a.Length; index++)
            {
                if (a[index] != b[index]) return false;
            }
            return true;
        }

        /// <summary>
        /// Falls back to the device path when the serial is blank or can't be read, so a device
        /// without a serial still gets a key to match on.
        /// </summary>
        private static string ReadSerial(HidDevice device)
        {
            try
            {
                string serial = device.GetSerialNumber();
                if (!string.IsNullOrWhiteSpace(serial)) return serial.Trim();
            }
            catch (Exception)
            {
            }
            return device.DevicePath;
        }

        /// <summary>
        /// Stops the writer and waits up to a second for it. A running device with good firmware is
        /// then sent set-displays with all arguments zero, which clears the digits, shift light and
        /// blink. A faulted device skips this step, and errors during cleanup are swallowed.
        /// </summary>
        public void Dispose()
        {
            bool wasRunning = running;
            running = false;
            signal.Set();
            worker?.Join(1000);
            if (wasRunning && FirmwareOk)
            {
                try { Write(SpidProtocol.CmdSetDisplaysAndBlinking); } catch (Exception) { }
            }
            try { stream?.Dispose(); } catch (Exception) { }
            signal.Dispose();
        }
    }

    internal sealed class SpidDeviceManager : IDisposable
    {
        private readonly object sync = new object();
        /// <summary>
        /// rescanLock makes rescans run one at a time. sync guards only the dictionary, so opening
        /// and disposing devices happen outside it.
        /// </summary>
        private readonly object rescanLock = new object();
        private readonly Dictionary<string, SpidDevice> devices =
            new Dictionary<string, SpidDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer rescanTimer;
        private volatile bool disposed;

        public event Action<SpidDevice> DeviceConnected;
        public event Action<SpidDevice> DeviceDisconnected;

        public SpidDeviceManager()
        {
            // A one-shot timer, armed only by ScheduleRescan.
            rescanTimer = new Timer(_ => Rescan(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            DeviceList.Local.Changed += OnDeviceListChanged;
            ScheduleRescan(0);
        }

        /// <summary>
        /// Returns a copy, so callers can iterate without holding the lock.
        /// </summary>
        public SpidDevice[] Devices { get { lock (sync) return devices.Values.ToArray(); } }

        /// <summary>
        /// Returns several devices when units share a serial number, and an empty array when none
        /// match.
        /// </summary>
        public SpidDevice[] FindAll(string serialNumber)
        {
            lock (sync) return devices.Values.Where(d => string.Equals(d.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            ScheduleRescan(300);
        }

        private void ScheduleRescan(int delayMs)
        {
            if (disposed) return;
            // Changing the due time restarts the delay, so a burst of list-change events within
            // 300 ms yields one rescan; the catch covers a race with Dispose.
            try { rescanTimer.Change(delayMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void Rescan()
        {
            lock (rescanLock) RescanCore();
        }

        private void RescanCore()
        {
            if (disposed) return;
            List<HidDevice> present;
            try { present = DeviceList.Local.GetHidDevices(SpidProtocol.VendorId, SpidProtocol.ProductId).ToList(); }
            catch (Exception exception) { Current.Error("SPI-D: device enumeration failed", exception); return; }
            var presentPaths = new HashSet<string>(present.Select(d => d.DevicePath), StringComparer.OrdinalIgnoreCase);
            List<SpidDevice> missing;
            List<HidDevice> added;
            lock (sync)
            {
                // Vanished devices are removed under the lock but disposed and announced after it,
                // since Dispose waits on their writer threads.
                missing = devices.Values.Where(d => !presentPaths.Contains(d.DevicePath)).ToList();
                foreach (var device in missing) devices.Remove(device.DevicePath);
                added = present.Where(d => !devices.ContainsKey(d.DevicePath)).ToList();
            }
            foreach (var device in missing)
            {
                device.Dispose();
                Current.Info("SPI-D disconnected: " + device.SerialNumber);
                DeviceDisconnected?.Invoke(device);
            }
            foreach (var hidDevice in added)
            {
                var device = new SpidDevice(hidDevice);
                // A device that won't open never enters the dictionary, so the next rescan tries
                // it again.
                if (!device.Open())
                {
                    Current.Warn("SPI-D: unable to open " + hidDevice.DevicePath);
                    device.Dispose();
                    continue;
                }
                device.Faulted += OnDeviceFaulted;
                lock (sync)
                {
                    // If Dispose ran while this device was opening, the device is closed here and
                    // the remaining new devices are not opened.
                    if (disposed) { device.Dispose(); return; }
                    devices[device.DevicePath] = device;
                }
                Current.Info("SPI-D connected: " + device.SerialNumber + ", firmware " + device.FirmwareVersion);
                DeviceConnected?.Invoke(device);
            }
        }

        /// <summary>
        /// Runs on the faulting device's writer thread. removed prevents a second disconnect event
        /// when a rescan already dropped the device. Dispose goes to the thread pool because it
        /// joins the writer, which is the current thread. The rescan a second later reopens the
        /// device if it is still present.
        /// </summary>
        private void OnDeviceFaulted(SpidDevice device)
        {
            bool removed;
            lock (sync) removed = devices.Remove(device.DevicePath);
            if (removed)
            {
                ThreadPool.QueueUserWorkItem(_ => device.Dispose());
                DeviceDisconnected?.Invoke(device);
            }
            ScheduleRescan(1000);
        }

        public void Dispose()
        {
            // Set first so timer callbacks and rescans already in progress stop early.
            disposed = true;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            rescanTimer.Dispose();
            SpidDevice[] snapshot;
            lock (sync) { snapshot = devices.Values.ToArray(); devices.Clear(); }
            foreach (var device in snapshot) device.Dispose();
        }
    }
}
