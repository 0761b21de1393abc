/*
 * Holds one device's row state and shows it in the child controls. Each setter first stores its
 * value in a field, so the getters return the new value at once from any thread. It then passes
 * the control change to OnUiThread, which uses BeginInvoke to run it on the parent form's thread
 * when the caller is a worker thread. Address, ProductName and Version all lead to ShowDetails,
 * which rebuilds both text lines from the current fields. Status also sends its resource text to
 * the form's message line through the UpdateDelegate.
 */
using System.Drawing;
using System.Windows.Forms;
using Matrox;

namespace Updater
{
    /// <summary>
    /// One device's row: a check box that selects it, its name, serial, address, version and
    /// status, and its progress bar. Setters may be called from worker threads: the values are kept
    /// at once and the controls are updated on the UI thread through the form.
    /// </summary>
    public class DeviceProgressIndicatorControl : UserControl
    {
        private CheckBox selectCheckBox = new CheckBox();
        private Label detailsLabel = new Label();
        private Label statusLabel = new Label();
        private ProgressBar progressBar = new ProgressBar();
        private UpdateDelegate updateDelegate;
        private FormUpdaterUI parentForm;
        private UpdaterCore device;
        private string address;
        private string productName;
        private string version;
        private Status status;
        private bool isSelected;

        public DeviceProgressIndicatorControl(string identifier, bool selected, UpdateDelegate updateDelegate, FormUpdaterUI parentForm)
        {
            Identifier = identifier;
            this.updateDelegate = updateDelegate;
            this.parentForm = parentForm;
            Size = new Size(620, 52);
            selectCheckBox.SetBounds(4, 4, 250, 22);
            // Keeps isSelected in step with the user's clicks, so IsSelected can be read from
            // worker threads without touching the control.
            selectCheckBox.CheckedChanged += delegate { isSelected = selectCheckBox.Checked; };
            statusLabel.SetBounds(24, 28, 230, 20);
            detailsLabel.SetBounds(260, 6, 350, 20);
            progressBar.SetBounds(260, 28, 350, 18);
            Controls.AddRange(new Control[] { selectCheckBox, statusLabel, detailsLabel, progressBar });
            ProgressIndicator = new ProgressIndicator(progressBar);
            // Goes through the property so the check box shows the initial selection; the handler
            // above then sets the field again to the same value.
            IsSelected = selected;
        }

        public string Identifier { get; private set; }

        public ProgressIndicator ProgressIndicator { get; private set; }

        public UpdaterCore Device
        {
            get { return device; }
            set
            {
                device = value;
                // Setting Device also shows its address; a null value throws here on
                // value.NetworkAddress.
                Address = value.NetworkAddress;
            }
        }

        public string Address
        {
            get { return address; }
            set
            {
                address = value;
                ShowDetails();
            }
        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                productName = value;
                ShowDetails();
            }
        }

        public string Version
        {
            get { return version; }
            set
            {
                version = value;
                ShowDetails();
            }
        }

        /// <summary>
        /// Shown by its text from the resources, keyed by the status's name, here and on the message line.
        /// </summary>
        public Status Status
        {
            get { return status; }
            set
            {
                status = value;
                string text = MatroxCommon.GetResourceString(value.ToString());
                OnUiThread(() => statusLabel.Text = text);
                // -1 means there is no progress to report, so only the message line changes.
                updateDelegate(-1, Identifier + ": " + text);
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnUiThread(() => selectCheckBox.Checked = value);
            }
        }

        private void ShowDetails()
        {
            OnUiThread(() =>
            {
                // The check box shows the product name, and falls back to the address until a name
                // is set.
                selectCheckBox.Text = productName ?? address;
                detailsLabel.Text = Identifier + "    " + address + "    " + version;
            });
        }

        private void OnUiThread(MethodInvoker action)
        {
            if (parentForm.InvokeRequired)
            {
                // BeginInvoke queues the action without waiting; the ShowDetails action reads the
                // fields when it runs, so it shows their latest values.
                parentForm.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
