/*
 * Settings page code-behind. It shows the plugin's device list, binds a detail panel to the
 * selected SpidDeviceSettings and fills the combo boxes from the enum values. Test mode is
 * switched off whenever the selection moves away from a device or the control unloads. The Forget
 * button is enabled only while the selected device is disconnected.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubSPID
{
    public partial class SpidSettingsControl : UserControl
    {
        private readonly SpidPlugin plugin;
        private SpidDeviceSettings selected;

        public SpidSettingsControl()
        {
            InitializeComponent();
        }

        public SpidSettingsControl(SpidPlugin plugin) : this()
        {
            this.plugin = plugin;
            // Binding the plugin lets the XAML reach the Devices collection.
            DataContext = plugin;

            DisplayDataCombo.ItemsSource = Enum.GetValues(typeof(SpidDisplayData));
            FormulaPicker.NCalcEngine = new NCalcEngineBase();
            BlinkModeCombo.ItemsSource = Enum.GetValues(typeof(SpidBlinkMode));
            BlinkCriteriaCombo.ItemsSource = Enum.GetValues(typeof(SpidBlinkCriteria));
            ShiftLightModeCombo.ItemsSource = Enum.GetValues(typeof(SpidShiftLightMode));
            ShiftLightBlinkCombo.ItemsSource = Enum.GetValues(typeof(SpidBlinkMode));

            plugin.Devices.CollectionChanged += Devices_CollectionChanged;
            // Leaving the page stops any running test pattern and saves all settings.
            Unloaded += (s, e) => { if (selected != null) selected.TestMode = false; plugin.SaveSettings(); };

            UpdateEmptyState();

            if (plugin.Devices.Count > 0)
            {
                DeviceList.SelectedIndex = 0;
            }
        }

        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyState();
            // After a removal, such as Forget, the first remaining device is selected so the
            // detail panel does not stay empty.
            if (DeviceList.SelectedItem == null && plugin.Devices.Count > 0)
            {
                DeviceList.SelectedIndex = 0;
            }
        }

        private void UpdateEmptyState()
        {
            NoDevicesText.Visibility = plugin.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeviceList.Visibility = plugin.Devices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Test mode is turned off on the device being left, and its handler is detached, so
            // only one device is watched at a time.
            if (selected != null)
            {
                selected.TestMode = false;
                selected.PropertyChanged -= Selected_PropertyChanged;
            }

            selected = DeviceList.SelectedItem as SpidDeviceSettings;
            DevicePanel.DataContext = selected;
            DevicePanel.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
            if (selected != null)
            {
                selected.PropertyChanged += Selected_PropertyChanged;
            }

            UpdateForgetButton();
        }

        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected")
            {
                // Deferred through the control's Dispatcher, so the button is updated on the UI
                // thread whatever thread raised the change.
                Dispatcher.BeginInvoke(new Action(UpdateForgetButton));
            }
        }

        private void UpdateForgetButton()
        {
            ForgetButton.IsEnabled = selected != null && !selected.IsConnected;
        }

        private void Forget_Click(object sender, RoutedEventArgs e)
        {
            // The plugin ignores a null selection or a connected device, so this is harmless if
            // the button state is stale.
            plugin.Forget(selected);
        }
    }
}
