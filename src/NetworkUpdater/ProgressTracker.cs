/*
 * Keeps one DeviceProgressIndicatorControl per device in a list whose order the FlowLayoutPanel
 * follows, and drives an overall progress bar from the average of the per-device bars. Callers add
 * devices with AddItem, look them up or change their status, version, address, name or device by
 * identifier, and report progress through UpdateItem. UpdateItem colours a device's bar from an
 * encoded percentage and only ever raises the overall bar. Lookups and changes to the list take
 * one static ReaderWriterLockSlim shared by all instances, so worker threads and the UI thread can
 * use it together. Panel changes from AddItem and Clear are posted to the form with BeginInvoke,
 * while Initialize and SortItems change the panel directly on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Matrox;
using System.Reflection;
using log4net;

namespace Updater
{
	public class ProgressTracker
	{
		protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Static, so one lock guards the lists of every tracker instance. Recursion is enabled, so
		/// a thread already holding the lock can enter it again, as happens when
		/// AddControlToContainer takes the write lock under AddItem's upgradeable read lock.
		/// </summary>
		private static ReaderWriterLockSlim deviceProgressIndicatorControlListLocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// Wraps the overall bar; UpdateItem only ever raises its value.
		/// </summary>
		private ProgressIndicator mainProgressIndicator = null;
		/// <summary>
		/// After SortItems, this list's order is the order the panel shows; every lookup returns
		/// the first match in it.
		/// </summary>
		List<DeviceProgressIndicatorControl> deviceProgressIndicatorControlList = new List<DeviceProgressIndicatorControl>();
		private FlowLayoutPanel progressListContainer = null;
		/// <summary>
		/// Last overall value written by UpdateItem; nothing in this class reads it.
		/// </summary>
		int percentComplete = 0;
		private UpdateDelegate updateDelegate = null;
        private FormUpdaterUI parentForm = null;

		public ProgressTracker(ProgressBar mainProgressBar, FlowLayoutPanel container, UpdateDelegate updateDelegate, FormUpdaterUI parentForm)
		{
			mainProgressIndicator = new ProgressIndicator(mainProgressBar);
			progressListContainer = container;
			this.updateDelegate = updateDelegate;
            this.parentForm = parentForm;
			// Initialize sets the overall bar to 0 and empties the panel and the list, so a new
			// tracker starts with no devices.
			this.Initialize();
		}
		private ProgressTracker() { } // Prevent default constructor from being used

        public enum SortByCriteria
        {
            Name,
            SerialNumber,
            Address,
            RequiresUpdate,
        }

        /// <summary>
        /// Clears the panel directly on the calling thread, unlike Clear, which posts that to the
        /// form. The overall bar is posted 0 only if 0 differs from the last value posted to it.
        /// </summary>
        public void Initialize()
		{
			percentComplete = 0;
			mainProgressIndicator.PercentComplete = 0;
			progressListContainer.Controls.Clear();
			deviceProgressIndicatorControlListLocker.EnterWriteLock();
			deviceProgressIndicatorControlList.Clear();
 			deviceProgressIndicatorControlListLocker.ExitWriteLock();
		}

		public bool FindItemByIdentifier(string identifier)
		{
			// True when some control has exactly this identifier; the search runs in FindItem
			// under the read lock.
			return (FindItem(identifier) != null);
		}
		public bool FindItemByAddress(string address)
		{
			bool result = false;

			// Linear scan under the read lock that stops at the first control whose Address equals
			// the given string exactly.
			deviceProgressIndicatorControlListLocker.EnterReadLock();
			foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
			{
				if (deviceProgressIndicatorControl.Address == address)
				{
					result = true;
					break;
				}
			}
			deviceProgressIndicatorControlListLocker.ExitReadLock();

			return result;
		}

		/// <summary>
		/// Same scan as FindItemByAddress, but returns the first matching control, or null when
		/// none matches.
		/// </summary>
		public DeviceProgressIndicatorControl GetItemByAddress(string address)
		{
			DeviceProgressIndicatorControl result = null;
 			deviceProgressIndicatorControlListLocker.EnterReadLock();
			foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
			{
				if (deviceProgressIndicatorControl.Address == address)
				{
					result = deviceProgressIndicatorControl;
					break;
				}
			}
			deviceProgressIndicatorControlListLocker.ExitReadLock();

			return result;
		}

		/// <summary>
		/// Same search as FindItem: the first control with this identifier, or null.
		/// </summary>
		public DeviceProgressIndicatorControl GetItemByIdentifier(string identifier)
		{
			DeviceProgressIndicatorControl result = null;
 			deviceProgressIndicatorControlListLocker.EnterReadLock();
			foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
			{
				if (deviceProgressIndicatorControl.Identifier == identifier)
				{
					result = deviceProgressIndicatorControl;
					break;
				}
			}
			deviceProgressIndicatorControlListLocker.ExitReadLock();

			return result;
		}

		/// <summary>
		/// Returns IsSelected as read back after setting it, and false when no control has the
		/// identifier, so false alone doesn't tell a missing device from a deselected one.
		/// </summary>
		public bool SelectItem(string identifier, bool selected)
		{
			bool result = false;
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.IsSelected = selected;
				result = deviceProgressIndicatorControl.IsSelected;
			}

			return result;
		}

		/// <summary>
		/// This and the following setters find the control by identifier and do nothing when no
		/// control has it.
		/// </summary>
		public void SetStatus(string identifier, Status status)
		{
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.Status = status;
			}
		}

		public void SetVersion(string identifier, string version)
		{
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.Version = version;
			}
		}

		/// <summary>
		/// Keeps the control's address and its device's NetworkAddress in step whenever the control
		/// has a device.
		/// </summary>
		public void SetAddress(string identifier, string address)
		{
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.Address = address;
                if(deviceProgressIndicatorControl.Device != null)
                {
                    deviceProgressIndicatorControl.Device.NetworkAddress = address;
                }
			}
		}

		public void SetName(string identifier, string name)
		{
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.ProductName = name;
			}
		}

		public void SetDevice(string identifier, UpdaterCore device)
		{
			DeviceProgressIndicatorControl deviceProgressIndicatorControl = FindItem(identifier);
			if (deviceProgressIndicatorControl != null)
			{
				deviceProgressIndicatorControl.Device = device;
			}
		}

		/// <summary>
		/// Adds a control unless one already has the same identifier or a Device that Equals the
		/// given device; returns false for such a duplicate and true after adding.
		/// </summary>
		public bool AddItem(string identifier, UpdaterCore device)
		{
			bool result = true;

 			// The upgradeable read lock lets readers keep going during the duplicate scan, and
 			// because only one thread can hold upgradeable mode, no other AddItem can add between
 			// this check and the add.
 			deviceProgressIndicatorControlListLocker.EnterUpgradeableReadLock();

			foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
			{
				if ((deviceProgressIndicatorControl.Identifier == identifier) ||
                    (deviceProgressIndicatorControl.Device.Equals(device)))
				{
					result = false;
					break;
				}
			}

			if (result == true)
			{
				AddControlToContainer(identifier, device);
			}

 			deviceProgressIndicatorControlListLocker.ExitUpgradeableReadLock();
			
			return result;
		}

		public void RemoveItem(string identifier)
		{
		}

		/// <summary>
		/// The list is emptied at once under the write lock; the panel follows only when the form
		/// runs the queued clear.
		/// </summary>
		public void Clear()
		{
			deviceProgressIndicatorControlListLocker.EnterWriteLock();
			deviceProgressIndicatorControlList.Clear();
			try
			{
                // BeginInvoke queues the panel's clearing in the list's order without waiting for
                // the UI thread, which may itself be waiting on this lock.
                parentForm.BeginInvoke(new MethodInvoker(() => { progressListContainer.Controls.Clear(); }));
			}
			catch (Exception exception)
			{
                Log.Debug("Invoking Clear threw an exception:", exception);
			}
			deviceProgressIndicatorControlListLocker.ExitWriteLock();
		}

        /// <summary>
        /// Reorders the list and rebuilds the panel in that order; with fewer than two controls
        /// nothing changes.
        /// </summary>
        public void SortItems(SortByCriteria criteria)
        {
            // The list is read and rebuilt under the write lock, so no worker changes it meanwhile.
            deviceProgressIndicatorControlListLocker.EnterWriteLock();
            if (this.deviceProgressIndicatorControlList.Count > 1)
            {
                List<DeviceProgressIndicatorControl> sortedList = new List<DeviceProgressIndicatorControl>();

                // Name groups controls by product name in the order each name first appears, not
                // alphabetically: names B, A, B give B, B, A.
                if (criteria == SortByCriteria.Name)
                {
                    List<string> sortedNameList = new List<string>();
                    foreach (DeviceProgressIndicatorControl control in this.deviceProgressIndicatorControlList)
                    {
                        if (!sortedNameList.Contains(control.ProductName))
                        {
                            sortedNameList.Add(control.ProductName);
                        }
                    }
                    foreach (string name in sortedNameList)
                    {
                        foreach (DeviceProgressIndicatorControl control in this.deviceProgressIndicatorControlList)
                        {
                            if (control.ProductName == name)
                            {
                                sortedList.Add(control);
                            }
                        }
                    }
                }
                else if ((criteria == SortByCriteria.Address) || (criteria == SortByCriteria.SerialNumber))
                {
                    List<string> stringsToSort = new List<string>();
                    foreach (DeviceProgressIndicatorControl control in this.deviceProgressIndicatorControlList)
                    {
                        if (criteria == SortByCriteria.Address)
                        {
                            stringsToSort.Add(control.Address);
                        }
                        else
                        {
                            stringsToSort.Add(control.Identifier);
                        }
                    }
                    if (criteria == SortByCriteria.Address)
                    {
                        // Special case sorting using Version objects; an address that is missing or
                        // not in dotted numbers has none and sorts first.
                        stringsToSort = (from arg in stringsToSort orderby (Version.TryParse(arg, out Version version) ? version : null) select arg).ToList<string>();
                    }
                    else
                    {
                        stringsToSort.Sort();
                    }
                    // Each sorted key takes the first control with that key not yet taken, so two
                    // controls sharing an address are both kept.
                    foreach (string key in stringsToSort)
                    {
                        foreach (DeviceProgressIndicatorControl control in this.deviceProgressIndicatorControlList)
                        {
                            if (criteria == SortByCriteria.Address)
                            {
                                if ((control.Address == key) && !sortedList.Contains(control))
                                {
                                    sortedList.Add(control);
                                    break;
                                }
                            }
                            else if (control.Identifier == key)
                            {
                                // Serial-number keys take the first control with that identifier
                                // without checking sortedList, which matches each control once
                                // because AddItem refuses duplicate identifiers.
                                sortedList.Add(control);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Add the unknown items
                    for (int index = this.deviceProgressIndicatorControlList.Count - 1; index >= 0; index--)
                    {
                        // This branch orders Unknown, then UpdateRequired, then UpdateCanceled,
                        // then the rest. Each pass walks backward so RemoveAt doesn't shift
                        // entries not yet visited, which also reverses order inside a group:
                        // Unknown controls at positions 1 and 3 come out as 3, 1.
                        DeviceProgressIndicatorControl control = this.deviceProgressIndicatorControlList[index];
                        if (control.Status == Status.Unknown)
                        {
                            sortedList.Add(control);
                            this.deviceProgressIndicatorControlList.RemoveAt(index);
                        }
                    }

                    // Add the update needed items
                    if (this.deviceProgressIndicatorControlList.Count > 1)
                    {
                        // The Count > 1 guards skip a pass when one control is left; that control
                        // then lands in the remainder, which comes last either way.
                        for (int index = this.deviceProgressIndicatorControlList.Count - 1; index >= 0; index--)
                        {
                            DeviceProgressIndicatorControl control = this.deviceProgressIndicatorControlList[index];
                            if (control.Status == Status.UpdateRequired)
                            {
                                sortedList.Add(control);
                                this.deviceProgressIndicatorControlList.RemoveAt(index);
                            }
                        }
                    }

                    // Add the update cancelled items
                    if (this.deviceProgressIndicatorControlList.Count > 1)
                    {
                        for (int index = this.deviceProgressIndicatorControlList.Count - 1; index >= 0; index--)
                        {
                            DeviceProgressIndicatorControl control = this.deviceProgressIndicatorControlList[index];
                            if (control.Status == Status.UpdateCanceled)
                            {
                                sortedList.Add(control);
                                this.deviceProgressIndicatorControlList.RemoveAt(index);
                            }
                        }
                    }

                    // Add the remainder
                    foreach (DeviceProgressIndicatorControl control in this.deviceProgressIndicatorControlList)
                    {
                        sortedList.Add(control);
                    }
                }

                // Create a new container
                this.progressListContainer.Controls.Clear();
                // The panel is cleared and refilled here on the calling thread while the write
                // lock is still held.
                this.deviceProgressIndicatorControlList.Clear();
                foreach (DeviceProgressIndicatorControl control in sortedList)
                {
                    this.deviceProgressIndicatorControlList.Add(control);
                    this.progressListContainer.Controls.Add(control);
                }
            }
            deviceProgressIndicatorControlListLocker.ExitWriteLock();
        }

		/// <summary>
		/// Recomputes the overall bar with no target: an empty identifier matches no control unless
		/// one has an empty identifier, so every bar is summed as it stands.
		/// </summary>
		public void Update()
		{
			UpdateItem(String.Empty, 0);
		}

		/// <summary>
		/// Sets one device's bar from an encoded value and recomputes the overall bar as the
		/// integer average of all device bars. -1 leaves the device's bar alone; below -100 shows
		/// grey at the value plus 100 made positive (-150 gives 50); -100 to -2 shows orange at the
		/// absolute value (-40 gives 40); exactly 100 is green; anything else is amber.
		/// </summary>
		public void UpdateItem(string identifier, int currentPercentComplete)
		{
			try
			{
				// Count is read before the lock is taken; an empty list skips all the work, which
				// also keeps the division below off zero.
				if (deviceProgressIndicatorControlList.Count > 0)
				{
					int numberOfDevices = 0;
					int devicePercentComplete = 0;
					DeviceProgressIndicatorControl targetProgressIndicatorControl = null;

	                deviceProgressIndicatorControlListLocker.EnterReadLock();
					try
					{
						foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
						{
							if (deviceProgressIndicatorControl.Identifier == identifier)
							{
								targetProgressIndicatorControl = deviceProgressIndicatorControl;
							}
							// Don't use the target if already set
							else
							{
								// The target's stored value is left out of the sum because its new
								// value is added below instead.
								devicePercentComplete += deviceProgressIndicatorControl.ProgressIndicator.PercentComplete;
							}
						}
						numberOfDevices = deviceProgressIndicatorControlList.Count;
					}
					finally
					{
						// Released even when a control's indicator is not there yet and the sum throws.
						deviceProgressIndicatorControlListLocker.ExitReadLock();
					}


					if (targetProgressIndicatorControl != null)
					{
						// Polls every 100 ms until the control's indicator exists before touching
						// it.
						while (targetProgressIndicatorControl.ProgressIndicator == null)
						{
							Thread.Sleep(100);
						}

						Color newColor = Color.FromArgb(193, 163, 0);
						// With -1 the target adds nothing to the sum, so it counts as 0 in the
						// average.
						if (currentPercentComplete != -1)
						{
							if (currentPercentComplete < -100)
							{
								newColor = Color.FromArgb(85, 85, 85);
								currentPercentComplete = Math.Abs(currentPercentComplete + 100);
							}
							else if (currentPercentComplete < 0)
							{
								newColor = Color.FromArgb(255, 104, 0);
								currentPercentComplete = Math.Abs(currentPercentComplete);
							}
							else if ( currentPercentComplete == 100 )
							{
								newColor = Color.Green;
							}

							devicePercentComplete += currentPercentComplete;

							targetProgressIndicatorControl.ProgressIndicator.PercentComplete = currentPercentComplete;
							targetProgressIndicatorControl.ProgressIndicator.SetProgressBarColor(newColor);
						}
					}

					// Integer division over all controls, target included: bars at 100, 50 and 0
					// give 150 / 3 = 50.
					devicePercentComplete /= numberOfDevices;

					// Stay below 100
					if (devicePercentComplete > 99)
					{
						devicePercentComplete = 99;
					}

					// The overall bar only moves up, so a lower average leaves it as it was. Its
					// getter reads the bar's Value, which reflects a posted update only once the
					// UI thread has run it.
					if (devicePercentComplete > mainProgressIndicator.PercentComplete)
					{
						percentComplete = devicePercentComplete;
						mainProgressIndicator.PercentComplete = devicePercentComplete;
					}
				}
            }
			catch
			{
			}
		}

		/// <summary>
		/// Private and called only from AddItem, under its upgradeable read lock; the write lock
		/// keeps readers out while the list grows. The control copies the device's product name and
		/// version once, at creation.
		/// </summary>
		private void AddControlToContainer(string identifier, UpdaterCore device)
		{
			deviceProgressIndicatorControlListLocker.EnterWriteLock();
			DeviceProgressIndicatorControl newControl = new DeviceProgressIndicatorControl(identifier,
                                                                                           false, 
                                                                                           updateDelegate,
																					       this.parentForm);
		    newControl.Device = device;
		    newControl.ProductName = device.ProductName;
		    newControl.Version = device.Version;

            // The list entry is added at once, so lookups find the control before it appears on
            // the panel.
            deviceProgressIndicatorControlList.Add(newControl);
			try
			{
                // BeginInvoke queues the add in the list's order without waiting for the UI thread,
                // which may itself be waiting on this lock.
                parentForm.BeginInvoke((MethodInvoker)delegate { progressListContainer.Controls.Add(newControl); } );
			}
			catch (Exception exception)
			{
                Log.Debug("Invoking AddControlToContainer threw an exception:", exception);
			}
			deviceProgressIndicatorControlListLocker.ExitWriteLock();
		}

		/// <summary>
		/// Linear search, under the read lock, for the first control with exactly this identifier;
		/// returns null when none matches. SelectItem and the per-identifier setters all rely on
		/// it.
		/// </summary>
		public DeviceProgressIndicatorControl FindItem(string identifier)
		{
			DeviceProgressIndicatorControl result = null;

			deviceProgressIndicatorControlListLocker.EnterReadLock();
			foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
			{
				if (deviceProgressIndicatorControl.Identifier == identifier)
				{
					result = deviceProgressIndicatorControl;
					break;
				}
			}
			deviceProgressIndicatorControlListLocker.ExitReadLock();

			return result;
		}
	}
}
