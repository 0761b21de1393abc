/*
 * Drives NetworkUpdater's window through its own controls. WindowFixture starts three devices,
 * runs the program's entry point on an STA thread and waits for the first open form. All
 * WindowTests share that one form and run in method-name order, so the A_ to G_ tests build on
 * each other: B adds the three devices, E updates the one that needs it, and F adds localhost.
 * Reads and clicks go through the form's Invoke, so they run on the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Updater.Tests
{
    /// <summary>
    /// Starts NetworkUpdater's Main on a thread of its own, as the program starts, with three
    /// stand-in devices; the window's tests share it and run in the order of their names.
    /// </summary>
    public sealed class WindowFixture : IDisposable
    {
        public readonly FormUpdaterUI Form;
        private readonly Thread uiThread;
        /// <summary>
        /// Field initializers run before the constructor body, so all three devices are listening
        /// before the program starts.
        /// </summary>
        private readonly StandInDevice[] devices =
        {
            new StandInDevice("127.0.0.40", "--serial SN0040"),
            new StandInDevice("127.0.0.41", "--serial SN0041 --main firmware=1.0.0"),
            new StandInDevice("127.0.0.42", "--serial SN0042 --product OTHER-1"),
        };

        public WindowFixture()
        {
            uiThread = new Thread(() => typeof(FormUpdaterUI).Assembly.EntryPoint.Invoke(null, null));
            // Windows Forms needs a single-threaded apartment on the thread that owns the window.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            // Waits for a created handle as well as the form itself, because Invoke and
            // BeginInvoke need the handle.
            WindowTests.WaitFor(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated);
            Form = (FormUpdaterUI)Application.OpenForms[0];
        }

        public void Dispose()
        {
            // Close is marshalled to the window's thread. Join then waits for Main to return
            // before the devices are killed.
            Form.Invoke(new MethodInvoker(Form.Close));
            uiThread.Join();
            foreach (StandInDevice device in devices)
            {
                device.Dispose();
            }
        }
    }

    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // The letter prefixes of the test names (A_ to G_) fix the order, because later tests
            // expect the list that earlier tests left behind.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }

    /// <summary>
    /// The type name and assembly name are strings, so they must match the namespace and the test
    /// assembly exactly.
    /// </summary>
    [TestCaseOrderer("Updater.Tests.ByNameOrderer", "Updater.Tests")]
    public class WindowTests : IClassFixture<WindowFixture>
    {
        private readonly FormUpdaterUI form;

        public WindowTests(WindowFixture fixture)
        {
            form = fixture.Form;
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // The condition is checked before each sleep, so a condition that is already true
            // returns at once. It is then polled every 100 ms until the deadline, when the test
            // fails with "timed out".
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        private T OnUiThread<T>(Func<T> read)
        {
            // Invoke runs the delegate on the window's thread, blocks until it finishes and
            // returns its result as an object, which is cast back to T.
            return (T)form.Invoke(read);
        }

        private string Add(string address)
        {
            // The text, the click and the read happen in one Invoke, so the message read belongs
            // to this click.
            return OnUiThread(() =>
            {
                form.addressTextBox.Text = address;
                form.addButton.PerformClick();
                return form.messageLabel.Text;
            });
        }

        private string[] ListedAddresses()
        {
            return OnUiThread(() => form.deviceListPanel.Controls.Cast<DeviceProgressIndicatorControl>().Select(control => control.Address).ToArray());
        }

        private void SortBy(ProgressTracker.SortByCriteria criteria)
        {
            OnUiThread(() => form.sortComboBox.SelectedItem = criteria);
        }

        [Fact]
        public void A_OpensWithItsTitleListAndOverallBar()
        {
            Assert.Equal("Network Updater", form.Text);
            Assert.True(OnUiThread(() => form.deviceListPanel.Visible && form.overallProgressBar.Visible));
        }

        [Fact]
        public void B_AddsDevicesByAddressAndSelectsThoseNeedingAnUpdate()
        {
            // For example, "SN0041".Substring(4) is "41", which gives 127.0.0.41. Devices are
            // added in the order 41, 42, 40, and the list is expected to keep that order before
            // any sort.
            foreach (string serial in new[] { "SN0041", "SN0042", "SN0040" })
            {
                Add("127.0.0." + serial.Substring(4));
                WaitFor(() => form.progressTracker.FindItemByIdentifier(serial));
            }
            Assert.Equal(new[] { "127.0.0.41", "127.0.0.42", "127.0.0.40" }, ListedAddresses());
            DeviceProgressIndicatorControl needsUpdate = form.progressTracker.GetItemByAddress("127.0.0.41");
            Assert.Equal(Status.DeviceUpdateRequired, needsUpdate.Status);
            Assert.True(needsUpdate.IsSelected);
            Assert.Equal(Status.Compatible, form.progressTracker.FindItem("SN0040").Status);
            Assert.False(form.progressTracker.FindItem("SN0040").IsSelected);
            Assert.Equal(Status.Unsupported, form.progressTracker.FindItem("SN0042").Status);
        }

        [Fact]
        public void C_RefusesAnEmptyOrRepeatedAddress()
        {
            // An address of only a space is refused as empty, a repeated address is refused, and
            // the list still holds three devices.
            Assert.Equal("Enter the address of a device.", Add(" "));
            Assert.Equal("127.0.0.40 is already in the list.", Add("127.0.0.40"));
            Assert.Equal(3, ListedAddresses().Length);
        }

        [Fact]
        public void D_SortsByNameAddressAndStatus()
        {
            SortBy(ProgressTracker.SortByCriteria.Name);
            Assert.Equal(new[] { "127.0.0.41", "127.0.0.40", "127.0.0.42" }, ListedAddresses());
            SortBy(ProgressTracker.SortByCriteria.Address);
            Assert.Equal(new[] { "127.0.0.40", "127.0.0.41", "127.0.0.42" }, ListedAddresses());
            // Sorting by whether an update is required puts 41 first, ahead of the up-to-date 40
            // and the unsupported 42.
            SortBy(ProgressTracker.SortByCriteria.RequiresUpdate);
            Assert.Equal(new[] { "127.0.0.41", "127.0.0.40", "127.0.0.42" }, ListedAddresses());
        }

        [Fact]
        public void E_UpdatesTheSelectedDevice()
        {
            // The delegate returns 0 only because OnUiThread needs a Func with a result.
            OnUiThread(() => { form.updateButton.PerformClick(); return 0; });
            // The update is given up to 60 seconds. Afterwards, 41 must report up to date at
            // version 2.0.0.
            WaitFor(() => form.progressTracker.FindItem("SN0041").Status == Status.Compatible, 60);
            Assert.Equal("2.0.0", form.progressTracker.FindItem("SN0041").Version);
            // The test expects 33 on the overall bar once one of the three listed devices has been
            // updated.
            WaitFor(() => OnUiThread(() => form.overallProgressBar.Value) == 33);
        }

        [Fact]
        public void F_SortsAnAddressThatIsNotDottedNumbersFirst()
        {
            // The hostname is expected to sort ahead of every dotted address when sorting by
            // address.
            Add("localhost");
            WaitFor(() => form.progressTracker.FindItemByIdentifier("localhost"));
            SortBy(ProgressTracker.SortByCriteria.Name);
            SortBy(ProgressTracker.SortByCriteria.Address);
            Assert.Equal(new[] { "localhost", "127.0.0.40", "127.0.0.41", "127.0.0.42" }, ListedAddresses());
        }

        [Fact]
        public void G_AWorkerAddingOrClearingDoesNotHoldTheListWhileWaitingForTheWindow()
        {
            // No device process listens at 127.0.0.43. The item only needs to exist in the list,
            // or be gone from it, while the worker runs.
            UpdaterCore device = new UpdaterCore("127.0.0.43", null);
            Assert.True(LookUpWhileAWorkerRuns(() => form.progressTracker.AddItem("127.0.0.43", device), "127.0.0.43"));
            Assert.False(LookUpWhileAWorkerRuns(form.progressTracker.Clear, "127.0.0.43"));
        }

        /// <summary>
        /// The window starts the work on a worker and, while that runs, looks the address up.
        /// </summary>
        private bool LookUpWhileAWorkerRuns(Action work, string address)
        {
            // BeginInvoke keeps the test thread free. On the window's thread, the delegate starts
            // the worker, sleeps one second and then looks up the address. If the worker held the
            // list while waiting on the busy window, the lookup would block and WaitOne would time
            // out with "deadlocked".
            IAsyncResult lookUp = form.BeginInvoke(new Func<bool>(() =>
            {
                new Thread(() => work()).Start();
                Thread.Sleep(1000);
                return form.progressTracker.FindItemByAddress(address);
            }));
            Assert.True(lookUp.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)), "deadlocked");
            // EndInvoke returns the lookup's result. AddItem should leave the address findable,
            // and Clear should leave it not found.
            return (bool)form.EndInvoke(lookUp);
        }
    }
}
