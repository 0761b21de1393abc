using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Matrox;

namespace Updater
{
    /// <summary>
    /// The main window: the device list with each device's progress, the overall bar, and the
    /// controls to add devices by address, update the selected ones and sort the list.
    /// </summary>
    public class FormUpdaterUI : Form
    {
        internal TextBox addressTextBox = new TextBox();
        internal Button addButton = new Button();
        internal Button updateButton = new Button();
        internal ComboBox sortComboBox = new ComboBox();
        internal FlowLayoutPanel deviceListPanel = new FlowLayoutPanel();
        internal ProgressBar overallProgressBar = new ProgressBar();
        internal Label messageLabel = new Label();
        internal ProgressTracker progressTracker;
        private List<UpnpMonitor> upnpMonitors = new List<UpnpMonitor>();
        // Firewall rules and UPnP discovery are Windows services; *NIX is told apart as MatroxCommon.UnblockFiles does.
        private bool isWindows = Path.DirectorySeparatorChar != '/';

        public FormUpdaterUI()
        {
            Text = MatroxCommon.GetResourceString("NetworkUpdaterTitle");
            ClientSize = new Size(660, 420);

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            addressTextBox.Width = 140;
            addButton.Text = MatroxCommon.GetResourceString("AddButton");
            addButton.Click += OnAddClicked;
            updateButton.Text = MatroxCommon.GetResourceString("UpdateButton");
            updateButton.Click += OnUpdateClicked;
            sortComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            sortComboBox.Items.AddRange(Enum.GetValues(typeof(ProgressTracker.SortByCriteria)).Cast<object>().ToArray());
            sortComboBox.SelectedIndexChanged += delegate { progressTracker.SortItems((ProgressTracker.SortByCriteria)sortComboBox.SelectedItem); };
            toolbar.Controls.AddRange(new Control[]
            {
                new Label { Text = MatroxCommon.GetResourceString("AddressLabel"), AutoSize = true, Anchor = AnchorStyles.Left },
                addressTextBox, addButton, updateButton,
                new Label { Text = MatroxCommon.GetResourceString("SortLabel"), AutoSize = true, Anchor = AnchorStyles.Left },
                sortComboBox,
            });
            deviceListPanel.Dock = DockStyle.Fill;
            deviceListPanel.FlowDirection = FlowDirection.TopDown;
            deviceListPanel.WrapContents = false;
            deviceListPanel.AutoScroll = true;
            deviceListPanel.BorderStyle = BorderStyle.FixedSingle;
            overallProgressBar.Dock = DockStyle.Bottom;
            messageLabel.Dock = DockStyle.Bottom;
            // Docking takes the last control first, so the list fills what the others leave.
            Controls.AddRange(new Control[] { deviceListPanel, toolbar, overallProgressBar, messageLabel });
            AcceptButton = addButton;

            progressTracker = new ProgressTracker(overallProgressBar, deviceListPanel, ShowMessage, this);
            if (!UpdaterCore.ValidUpdatePackage)
            {
                ShowMessage(-1, MatroxCommon.GetResourceString("PackageInvalid"));
                updateButton.Enabled = false;
            }
            if (isWindows)
            {
                FirewallManager.AuthorizeApplication(Application.ExecutablePath);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (isWindows && UpdaterCore.Products != null)
            {
                foreach (Product product in UpdaterCore.Products)
                {
                    UpnpMonitor monitor = new UpnpMonitor(OnUpnpDeviceFound, product.UpnpIdentifier);
                    monitor.Start();
                    upnpMonitors.Add(monitor);
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (UpnpMonitor monitor in upnpMonitors)
            {
                monitor.Dispose();
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Shows a message on the window's message line, from any thread.
        /// </summary>
        private void ShowMessage(int percentComplete, string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new UpdateDelegate(ShowMessage), percentComplete, message);
                return;
            }
            messageLabel.Text = message;
        }

        private void OnAddClicked(object sender, EventArgs e)
        {
            string address = addressTextBox.Text.Trim();
            if (address.Length == 0)
            {
                ShowMessage(-1, MatroxCommon.GetResourceString("EnterAddress"));
            }
            else if (progressTracker.FindItemByAddress(address))
            {
                ShowMessage(-1, string.Format(MatroxCommon.GetResourceString("AddressAlreadyListed"), address));
            }
            else
            {
                ShowMessage(-1, string.Format(MatroxCommon.GetResourceString("ContactingDevice"), address));
                new Thread(() => AddDevice(address)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Runs off the UI thread: evaluates the device and lists it under its serial number, or
        /// its address when it cannot be contacted; a device that needs an update is selected.
        /// </summary>
        private void AddDevice(string address)
        {
            UpdaterCore device = null;
            device = new UpdaterCore(address, (percentComplete, message) => OnDeviceProgress(device, percentComplete, message));
            string identifier = device.DeviceInformation?.SerialNumber ?? address;
            if (progressTracker.AddItem(identifier, device))
            {
                progressTracker.SetStatus(identifier, device.DeviceStatus);
                if (device.DeviceStatus == Status.DeviceUpdateRequired)
                {
                    progressTracker.SelectItem(identifier, true);
                }
            }
            else
            {
                ShowMessage(-1, string.Format(MatroxCommon.GetResourceString("AddressAlreadyListed"), identifier));
            }
        }

        /// <summary>
        /// A device's UpdateDelegate: its progress goes to its row, its messages to the message line.
        /// </summary>
        private void OnDeviceProgress(UpdaterCore device, int percentComplete, string message)
        {
            DeviceProgressIndicatorControl control = device == null ? null : progressTracker.GetItemByAddress(device.NetworkAddress);
            if (control != null)
            {
                progressTracker.UpdateItem(control.Identifier, percentComplete);
                message = control.Identifier + ": " + message;
            }
            ShowMessage(-1, message);
        }

        private void OnUpdateClicked(object sender, EventArgs e)
        {
            foreach (DeviceProgressIndicatorControl control in deviceListPanel.Controls)
            {
                if (control.IsSelected && control.Device.DeviceStatus == Status.DeviceUpdateRequired)
                {
                    // Deselected as it starts, so a second click does not start it again.
                    control.IsSelected = false;
                    new Thread(() =>
                    {
                        control.Device.PerformUpdate();
                        progressTracker.SetVersion(control.Identifier, control.Device.Version);
                        progressTracker.SetStatus(control.Identifier, control.Device.DeviceStatus);
                    }) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// UPnP found a device: a known one may have moved to a new address, any other is added.
        /// </summary>
        private void OnUpnpDeviceFound(string address, string serialNumber)
        {
            if (progressTracker.FindItemByIdentifier(serialNumber))
            {
                progressTracker.SetAddress(serialNumber, address);
            }
            else if (!progressTracker.FindItemByAddress(address))
            {
                AddDevice(address);
            }
        }
    }
}
