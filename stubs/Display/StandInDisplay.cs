// Stand-in for SPI-D displays on USB, for the tests: this machine has no display and no hidraw. A
// StandInDisplay answers the firmware query as the display does and keeps every report written to
// it; StandInDeviceList is the list of plugged displays that HidSharp's DeviceList.Local returns.
// It is not the display: it shows nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace SpidStandIn
{
    public sealed class StandInDisplay : HidDevice
    {
        private static int count;
        private readonly string path = "standin-hidraw" + Interlocked.Increment(ref count);
        private readonly string serialNumber;
        private readonly List<byte[]> reports = new List<byte[]>();

        public StandInDisplay(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }

        /// <summary>
        /// The version that the firmware query answers; null: the display never answers.
        /// </summary>
        public int? Firmware { get; set; } = 2;

        /// <summary>
        /// While true, every write fails as it does on a pulled cable.
        /// </summary>
        public bool FailWrites { get; set; }

        public byte[][] Reports { get { lock (reports) return reports.ToArray(); } }

        public override string DevicePath => path;
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x0207;
        public override int ReleaseNumberBcd => 0x0200;

        public override string GetFileSystemName() => path;
        public override string GetSerialNumber(GetStringFlags flags) => serialNumber;
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new Stream(this);

        private sealed class Stream : HidStream
        {
            private readonly StandInDisplay display;
            private readonly Queue<byte[]> input = new Queue<byte[]>();

            public Stream(StandInDisplay display) : base(display)
            {
                this.display = display;
            }

            public override int ReadTimeout { get; set; } = Timeout.Infinite;
            public override int WriteTimeout { get; set; } = Timeout.Infinite;

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (input)
                {
                    if (input.Count == 0) Monitor.Wait(input, ReadTimeout);
                    if (input.Count == 0) throw new TimeoutException();
                    byte[] report = input.Dequeue();
                    int length = Math.Min(count, report.Length);
                    Array.Copy(report, 0, buffer, offset, length);
                    return length;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (display.FailWrites) throw new IOException("The device is not connected.");
                byte[] report = buffer.Skip(offset).Take(count).ToArray();
                lock (display.reports) display.reports.Add(report);
                if (report[1] == 0x02 && display.Firmware.HasValue)
                {
                    lock (input)
                    {
                        input.Enqueue(new byte[] { 0, 0x02, (byte) display.Firmware.Value });
                        Monitor.PulseAll(input);
                    }
                }
            }

            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    public sealed class StandInDeviceList : DeviceList
    {
        private readonly List<Device> plugged = new List<Device>();

        /// <summary>
        /// Makes a new, empty list DeviceList.Local; its setter isn't public.
        /// </summary>
        public static StandInDeviceList Install()
        {
            var list = new StandInDeviceList();
            typeof(DeviceList).GetProperty(nameof(Local)).GetSetMethod(true).Invoke(null, new object[] { list });
            return list;
        }

        public void Plug(StandInDisplay display)
        {
            lock (plugged) plugged.Add(display);
            RaiseChanged();
        }

        public void Unplug(StandInDisplay display)
        {
            lock (plugged) plugged.Remove(display);
            RaiseChanged();
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (plugged) return plugged.ToArray();
        }

        public override bool AreDriversBeingInstalled => false;
    }
}
