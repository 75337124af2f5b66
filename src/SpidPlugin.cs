/*
 * SimHub plugin that keeps per-serial-number settings for SPI-D displays and pushes frames and
 * brightness to them. Init loads the saved settings and starts a SpidDeviceManager. The manager's
 * connect and disconnect events are run on the UI thread, where they create or update the matching
 * SpidDeviceSettings. On each DataUpdate, every connected device whose settings are found gets
 * either a built frame or a blank frame. Property changes on any settings object are forwarded to
 * all units sharing its serial number.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubSPID
{
    [PluginDescription("Drives SPI-D USB 7-segment displays (speed, gear, RPM, ...)")]
    [PluginAuthor("Calridor.com")]
    [PluginName("SPI-D Display")]
    public class SpidPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        private const string SettingsKey = "SpidSettings";

        private SpidDeviceManager deviceManager;
        private SpidPluginSettings settings;

        /// <summary>
        /// Each change to Devices replaces this array with a fresh copy, so FindSettings walks an
        /// array that is never modified in place. Volatile makes the new reference visible across
        /// threads.
        /// </summary>
        private volatile SpidDeviceSettings[] devicesSnapshot = new SpidDeviceSettings[0];

        private NCalcEngineBase formulaEngine;

        /// <summary>
        /// Set after a pass made outside a game, so the blank frame is sent only once and later
        /// idle updates return early.
        /// </summary>
        private bool displaysBlank;

        public ObservableCollection<SpidDeviceSettings> Devices { get; } = new ObservableCollection<SpidDeviceSettings>();

        public PluginManager PluginManager { get; set; }

        public ImageSource PictureIcon { get { return CreateIcon(); } }

        public string LeftMenuTitle { get { return "SPI-D"; } }

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("SPI-D plugin starting");
            settings = this.ReadCommonSettings(SettingsKey, () => new SpidPluginSettings());

            // Entries with an empty serial number are dropped on load, and the next save removes
            // them.
            foreach (SpidDeviceSettings s in settings.Devices.Where(d => !string.IsNullOrEmpty(d.SerialNumber)))
            {
                AddDeviceSettings(s);
            }

            formulaEngine = new NCalcEngineBase();

            deviceManager = new SpidDeviceManager();
            deviceManager.DeviceConnected += OnDeviceConnected;
            deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            deviceManager.Start();
        }

        public void End(PluginManager pluginManager)
        {
            SaveSettings();
            deviceManager?.Dispose();
            deviceManager = null;
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new SpidSettingsControl(this);
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // A local copy is used because End sets the field to null.
            var manager = deviceManager;
            if (manager == null) return;

            bool inGame = data.GameRunning && data.NewData != null;
            // For example, when the game stops, the first call queues BlankFrame for every
            // configured, non-test device and sets displaysBlank. Later calls return here until a
            // game runs again or TestMode changes.
            if (!inGame && displaysBlank) return;

            foreach (var device in manager.Devices)
            {
                SpidDeviceSettings ds = FindSettings(device.SerialNumber);
                // Unknown serials are skipped, and so are devices in TestMode, so the test pattern
                // is not overwritten.
                if (ds == null || ds.TestMode) continue;

                // Disabled devices get a blank frame even during a game.
                device.QueueFrame(inGame && ds.Enabled
                    ? SpidFrameBuilder.Build(data.NewData, ds, formulaEngine)
                    : SpidFrameBuilder.BlankFrame);
            }
            displaysBlank = !inGame;
        }

        public void SaveSettings()
        {
            if (settings == null) return;
            settings.Devices = Devices.ToList();
            this.SaveCommonSettings(SettingsKey, settings);
        }

        /// <summary>
        /// Removes a disconnected device configuration from the settings. Connected devices
        /// cannot be removed.
        /// </summary>
        public void Forget(SpidDeviceSettings deviceSettings)
        {
            if (deviceSettings == null || deviceSettings.IsConnected) return;
            deviceSettings.PropertyChanged -= OnDeviceSettingsChanged;
            Devices.Remove(deviceSettings);
            devicesSnapshot = Devices.ToArray();
            SaveSettings();
        }

        private SpidDeviceSettings FindSettings(string serialNumber)
        {
            foreach (var s in devicesSnapshot)
            {
                // Matching is case-insensitive and returns the first hit, so units sharing a
                // serial number share one settings object.
                if (string.Equals(s.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }

        private void AddDeviceSettings(SpidDeviceSettings deviceSettings)
        {
            deviceSettings.PropertyChanged += OnDeviceSettingsChanged;
            Devices.Add(deviceSettings);
            devicesSnapshot = Devices.ToArray();
        }

        private void OnDeviceConnected(SpidDevice device)
        {
            // Devices and settings properties are bound to the settings UI, so they are changed on
            // the UI thread.
            RunOnUi(() =>
            {
                SpidDeviceSettings ds = FindSettings(device.SerialNumber);
                if (ds == null)
                {
                    // A first-seen serial number creates settings and saves them at once, so the
                    // device stays listed after it is unplugged.
                    ds = new SpidDeviceSettings { SerialNumber = device.SerialNumber };
                    AddDeviceSettings(ds);
                    SaveSettings();
                }

                ds.FirmwareVersion = device.FirmwareVersion;
                UpdateConnectedUnits(ds);
                if (ds.ConnectedUnits > 1)
                {
                    SimHub.Logging.Current.Warn("SPI-D: " + ds.ConnectedUnits + " connected displays share serial number "
                        + device.SerialNumber + "; they will use the same settings.");
                }
                // Brightness and an initial frame are sent on every connect, because the unit's
                // own state is not read back.
                device.QueueBrightness(ds.Brightness);
                device.QueueFrame(ds.TestMode ? SpidFrameBuilder.TestFrame() : SpidFrameBuilder.BlankFrame);
            });
        }

        private void OnDeviceDisconnected(SpidDevice device)
        {
            RunOnUi(() =>
            {
                SpidDeviceSettings ds = FindSettings(device.SerialNumber);
                if (ds != null)
                {
                    UpdateConnectedUnits(ds);
                    // TestMode is cleared only when no unit with this serial number remains
                    // connected.
                    if (!ds.IsConnected)
                    {
                        ds.TestMode = false;
                    }
                }
            });
        }

        private void UpdateConnectedUnits(SpidDeviceSettings deviceSettings)
        {
            // Counts every connected unit with this serial number. If the manager is already gone,
            // the count is 0.
            deviceSettings.ConnectedUnits = deviceManager?.FindAll(deviceSettings.SerialNumber).Length ?? 0;
        }

        private void OnDeviceSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            var ds = (SpidDeviceSettings)sender;
            var manager = deviceManager;
            if (manager == null) return;

            foreach (var device in manager.FindAll(ds.SerialNumber))
            {
                switch (e.PropertyName)
                {
                    // Other property names are ignored here. Display settings are picked up by the
                    // next DataUpdate through SpidFrameBuilder.Build.
                    case "Brightness":
                        device.QueueBrightness(ds.Brightness);
                        break;
                    case "TestMode":
                        device.QueueFrame(ds.TestMode ? SpidFrameBuilder.TestFrame() : SpidFrameBuilder.BlankFrame);
                        // Clearing the flag makes the next out-of-game DataUpdate send a blank
                        // frame again, so turning test mode off outside a game still blanks the
                        // display.
                        displaysBlank = false;
                        break;
                }
            }
        }

        private static void RunOnUi(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // With no WPF application, or when already on the UI thread, the action runs
            // synchronously. Otherwise it is queued asynchronously.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        private static ImageSource CreateIcon()
        {
            // Seven-segment digit with all segments lit.
            var geometry = Geometry.Parse(
                "M7,3 H17 V5 H7 Z M7,11 H17 V13 H7 Z M7,19 H17 V21 H7 Z" +
                " M5,5 H7 V11 H5 Z M17,5 H19 V11 H17 Z M5,13 H7 V19 H5 Z M17,13 H19 V19 H17 Z");
            // The transparent 24×24 rectangle fixes the drawing bounds to the path's coordinate
            // space, so the digit keeps its padding.
            var drawing = new DrawingImage(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))),
                    new GeometryDrawing(Brushes.White, null, geometry),
                },
            });
            // Freezing makes the image immutable and usable from other threads. A new icon is
            // built on every PictureIcon read.
            drawing.Freeze();
            return drawing;
        }
    }
}
