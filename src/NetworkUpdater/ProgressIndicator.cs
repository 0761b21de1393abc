using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using log4net;

namespace Updater
{
	/// <summary>
	/// Wraps one WinForms ProgressBar so worker threads can set its value and colour without
	/// touching the control directly; every change is posted to the UI thread.
	/// </summary>
	public class ProgressIndicator
	{
		protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// This value is for the WinForms ProgressBar
		private const uint CLR_DEFAULT = 0xFF000000;

		// These constants don't seem to be defined in the .NET libraries?
		private const int PBM_SETBARCOLOR = (0x0400 + 9);
		private const int PBM_SETSTATE    = (0x0400 + 16);

		private ProgressBar progressBar;
		// The last value posted, which the bar shows once the queued updates have run.
		private int postedValue;

		// Custom constructor.
		public ProgressIndicator(ProgressBar bar)
		{
			progressBar = bar;

			// Always start at the OS default.
			progressBar.BackColor = SystemColors.Control;
		}
		private ProgressIndicator() { } // Prevent default constructor from being used

		/// <summary>
		/// Reads the bar's Value directly and falls back to 0 if that throws; writes are queued, so
		/// a read right after a write may still see the old value.
		/// </summary>
		public int PercentComplete
		{
			get
			{
				int value = 0;

				try
				{
					value = progressBar.Value;
				}
				catch (Exception exception)
				{
                    Log.Debug("Get PercentComplete threw an exception:", exception);
				}

				return value;
			}

			set
			{
				// Skips posting when the value is the last one posted, which avoids flooding the
				// UI thread with redundant refreshes.
				if (value != postedValue)
				{
					try
					{
						// It is important to use BeginInvoke() here instead of Invoke.
						// Invoke() makes the calling thread wait for its delegate to be
						// executed, while BeginInvoke() executes the delegate
						// asynchronously. Using Invoke() might block the device
						// updater, causing the event to time out, leaving the device
						// in a bad state.
						progressBar.BeginInvoke(new MethodInvoker(() => { SetProgressBarValue(value); }));
						postedValue = value;
					}
					catch (Exception exception)
					{
						Log.Debug("Invoking SetProgressBarValue threw an exception:", exception);
					}
				}
			}
		}

		public void SetProgressBarColor(Color newColor)
		{
			try
			{
				// It is important to use BeginInvoke() here instead of Invoke.
				// Invoke() makes the calling thread wait for its delegate to be
				// executed, while BeginInvoke() executes the delegate
				// asynchronously. Using Invoke() might block the device
				// updater, causing the event to time out, leaving the device
				// in a bad state.
				progressBar.BeginInvoke(new MethodInvoker(() => { SetColor(newColor); }));
			}
			catch (Exception exception)
			{
                Log.Debug("Invoking SetColor threw an exception:", exception);
			}
		}

        private void SetProgressBarValue(int value)
        {
            progressBar.Value = value;
            progressBar.Refresh();
        }
        
        private void SetColor(Color newColor)
        {
            progressBar.ForeColor = newColor;
            // The bar colour is set through a window message because ForeColor alone may not
            // change the drawn bar under visual styles; reading Handle here requires the UI
            // thread, hence the BeginInvoke callers.
            NativeMethods.SendMessage(progressBar.Handle, PBM_SETBARCOLOR, IntPtr.Zero, (IntPtr)(long)DotNetColorToProgressBarColor(newColor));
        }

        /// <summary>
        /// http://stackoverflow.com/questions/777548/how-do-i-change-the-color-of-the-progress-in-a-winforms-progressbar
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        private uint DotNetColorToProgressBarColor(Color color)
        {
            // Transparent maps to CLR_DEFAULT, which tells the control to return to its system
            // colour rather than painting a colour.
            if (color == Color.Transparent)
            {
                return CLR_DEFAULT;
            }
            return (uint) ColorTranslator.ToWin32(color);
        }
	}
}
