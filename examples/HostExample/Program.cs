/*
 * Plays the host's part in a WPF application. The plugin is initialised first, then a dispatcher
 * timer feeds it made-up telemetry every 100 ms on the UI thread, and its settings control fills
 * the window. Closing the window stops the timer before End, so no update reaches an ended plugin.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using SimHubSPID;

namespace HostExample
{
    /// <summary>
    /// Does the host's part, on Windows: starts the plugin, feeds it a car that accelerates through
    /// the gears, shows its settings screen and stops the plugin when the window closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            var pluginManager = new PluginManager();
            var plugin = new SpidPlugin { PluginManager = pluginManager };
            plugin.Init(pluginManager);

            var data = new GameData { GameRunning = true, NewData = new StatusDataBase { Gear = "1", Rpms = 3000, MaxRpm = 8000 } };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (sender, e) =>
            {
                StatusDataBase car = data.NewData;
                // Each tick adds 100 rpm. Past 7500 the rpm falls back to 3000 and the gear steps
                // up, with gear % 6 + 1 turning 6 back into 1.
                int gear = int.Parse(car.Gear);
                car.Rpms += 100;
                if (car.Rpms > 7500)
                {
                    car.Rpms = 3000;
                    car.Gear = (gear % 6 + 1).ToString();
                }
                // This uses the gear read before any shift, so 4000 rpm in second gives 4 × 2 × 6
                // = 48 km/h.
                car.SpeedKmh = car.Rpms / 1000.0 * gear * 6;
                // The lambda captures data, so any GameData the plugin assigns through ref is what
                // the next tick reads.
                plugin.DataUpdate(pluginManager, ref data);
            };
            timer.Start();

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Icon = plugin.PictureIcon,
                Content = plugin.GetWPFSettingsControl(pluginManager),
                Width = 600,
                Height = 700,
            };
            window.Closed += (sender, e) =>
            {
                timer.Stop();
                plugin.End(pluginManager);
            };
            application.Run(window);
        }
    }
}
