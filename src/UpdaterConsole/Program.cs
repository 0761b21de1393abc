/*
 * Command-line entry point that checks one device at a given address and brings it up to date,
 * with an optional repeated-reboot test. It can also use a serial console to force the device into
 * recovery boot before contacting it. Arguments are parsed in one pass that sets static flags on
 * UpdaterCore and local settings. The serial reboot happens during that pass, so it finishes
 * before the address is checked. Control then branches on the device status UpdaterCore reports,
 * and the result is returned as a numeric exit code. Every message goes through LogMessage, which
 * writes to the console and appends to a log file.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Matrox;

namespace Updater
{
    class Program
    {
        /// <summary>
        /// Set by the -i switch. When set, LogMessage waits for a key press after each message.
        /// </summary>
        private static bool interactive;
        /// <summary>
        /// Bare file name, so the log is written to the current directory.
        /// </summary>
        private static string logFileName;

        static int Main(string[] args)
        {
            // Runs first so the downloaded-file mark is removed before any resource assembly in
            // the folder is loaded.
            Matrox.MatroxCommon.UnblockFiles();
            logFileName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // Drops the last four characters, assumed to be the extension. For example,
            // "UpdaterConsole.exe" gives "UpdaterConsole.log".
            logFileName = logFileName.Substring(0, logFileName.Length - 4) + ".log";

            bool showUsage = false;
            string address = null;
            int exitCode = 0;
            bool performRebootTest = false;
            int rebootDelay = 0;
            SerialPort portDebugger = null;
            for (int i = 0; i < args.Length; i++)
            {
                try
                {
                    // Arguments not starting with "/" or "-" are silently ignored.
                    if (args[i].StartsWith("/") || args[i].StartsWith("-"))
                    {
                        string option = null;
                        if (args[i].StartsWith("--"))
                        {
                            option = args[i].Substring(2);
                        }
                        else
                        {
                            option = args[i].Substring(1);
                        }
                        // Options carrying "=" go to the name/value branch. Options without it are
                        // matched as bare switches below. A value containing "=" is cut at its
                        // first "=".
                        string[] nameAndValue = option.Split('=');
                        if (nameAndValue.Length > 1)
                        {
                            string optionName = nameAndValue[0].ToLower();
                            // Matching is by prefix and in this order, so "a", "addr" and
                            // "address" all set the address.
                            if (optionName.StartsWith("a"))
                            {
                                address = nameAndValue[1];
                            }
                            else if (optionName.StartsWith("u"))
                            {
                                // Only a value starting with "a", such as "all", turns on both
                                // update flags. Any other value leaves them unchanged.
                                if (nameAndValue[1].ToLower().StartsWith("a"))
                                {
                                    UpdaterCore.UpdateAllMainComponents = true;
                                    UpdaterCore.UpdateAllGoldenComponents = true;
                                }
                            }
                            else if (optionName.StartsWith("rt"))
                            {
                                performRebootTest = true;
                                // A value that does not parse leaves rebootDelay at 0, so the test
                                // runs with no pause between reboots.
                                int.TryParse(nameAndValue[1], out rebootDelay);
                            }
                            else if (optionName.StartsWith("com"))
                            {
                                int iComPort = 0;
                                if (int.TryParse(nameAndValue[1], out iComPort))
                                {
                                    if (iComPort > 0)
                                    {
                                        // Opening the port happens while arguments are parsed, so
                                        // the recovery reboot completes before the address is
                                        // checked; any exception, such as a missing port, is
                                        // swallowed by the catch around the loop, which drops a
                                        // port that did not open.
                                        portDebugger = new SerialPort("COM" + iComPort.ToString());
                                        portDebugger.BaudRate = 115200;
                                        portDebugger.Open();
                                        if (portDebugger.IsOpen)
                                        {
                                            // Sends a line break and waits half a second. A reply
                                            // ending in ">" identifies the port as the device's
                                            // serial console.
                                            portDebugger.Write("\n\r");
                                            Thread.Sleep(500);
                                            string portOutput = string.Empty;
                                            while (portDebugger.BytesToRead > 0)
                                            {
                                                portOutput += portDebugger.ReadExisting();
                                            }
                                            if (portOutput.EndsWith(">"))
                                            {
                                                // we found a serial port debugger!
                                                LogMessage(-1, "INFO: Found serial port debugger on COM" + iComPort.ToString());

                                                LogMessage(-1, "INFO: Executing command to reboot to golden:");
                                                // Every read after this point is written to the log
                                                // as it arrives, giving a live record of the
                                                // recovery boot.
                                                portDebugger.Write("reboot golden\n\r");
                                                portOutput = string.Empty;
                                                DateTime rebootCommandTime = DateTime.Now;
                                                bool dataReady = false;
                                                while (!dataReady)
                                                {
                                                    Thread.Sleep(500);
                                                    while (portDebugger.BytesToRead > 0)
                                                    {
                                                        portOutput += portDebugger.ReadExisting();
                                                    }

                                                    // Effectively the real wait loop. It drains and logs
                                                    // the port every pass, and the prompt is not probed
                                                    // until the thresholds below.
                                                    while (!dataReady)
                                                    {
                                                        portOutput = string.Empty;
                                                        while (portDebugger.BytesToRead > 0)
                                                        {
                                                            portOutput += portDebugger.ReadExisting();
                                                        }
                                                        if (!string.IsNullOrWhiteSpace(portOutput))
                                                        {
                                                            // dump what we just read to console
                                                            LogMessage(-1, portOutput);
                                                        }
                                                        TimeSpan delay = DateTime.Now - rebootCommandTime;
                                                        // At 150 s it begins sending a line break about once
                                                        // a second. If no ">" reply arrives, it keeps
                                                        // probing until the 300 s limit returns exit code 9
                                                        // from Main.
                                                        if (delay.TotalSeconds > 150)   // wait 2.5 minutes before checking for the prompt
                                                        {
                                                            portOutput = string.Empty;
                                                            portDebugger.Write("\n\r");
                                                            Thread.Sleep(1000);
                                                            while (portDebugger.BytesToRead > 0)
                                                            {
                                                                portOutput += portDebugger.ReadExisting();
                                                            }
                                                            if (portOutput.EndsWith(">"))
                                                            {
                                                                // boot succeeded
                                                                LogMessage(-1, "PASS: COM port responded with > prompt.");
                                                                dataReady = true;
                                                            }
                                                            else if (delay.TotalSeconds > 300)
                                                            {
                                                                // something went wrong, we never returned to prompt 2.5 minutes after prompting a forced exit from u-boot
                                                                LogMessage(-1, "FAIL: After waiting for 5 minutes, COM port still doesn't respond with > prompt.");
                                                                return 9;
                                                            }

                                                        }
                                                    }   // end while data is not available
                                                } // end while !dataReady
                                            }
                                            else
                                            {
                                                // we have the wrong port, so we'll close it
                                                portDebugger.Close();
                                                portDebugger = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (option == "?" || option.StartsWith("h"))
                        {
                            // Because "?" and "h" are checked before the other switches, "-help"
                            // shows usage even if other switches follow.
                            showUsage = true;
                        }
                        else if (option.StartsWith("i"))
                        {
                            interactive = true;
                        }
                        else if (option.StartsWith("v"))
                        {
                            // Any bare switch starting with "v" turns on verbose logging.
                            UpdaterCore.VerboseLogging = true;
                        }
                        else if (option.StartsWith("rt"))
                        {
                            // Without "=", the reboot test uses no delay between reboots.
                            performRebootTest = true;
                        }
                        // look for extralogging switch
                        else if (option.StartsWith("extralogging"))
                        {
                            // Has the same effect as "-v".
                            UpdaterCore.VerboseLogging = true;
                        }
                    }
                }
                catch
                {
                    // A failure while opening the serial port drops the port object, so the later
                    // steps treat the run as having no serial console.
                    if ((portDebugger != null) && !portDebugger.IsOpen)
                    {
                        portDebugger = null;
                    }
                }
            }

            // An empty address always ends in usage text and exit code 1, even when other options
            // were valid.
            if (string.IsNullOrWhiteSpace(address))
            {
                LogMessage(-1, "Address not specified.");
                showUsage = true;
                exitCode = 1;
            }

            if (showUsage)
            {
                // Only the address and help options are listed. The other switches parsed above
                // are accepted but not shown here.
                Console.WriteLine();
                Console.WriteLine("Usage:");
                Console.WriteLine("UpdaterConsole.exe [options]");
                Console.WriteLine();
                Console.WriteLine("Options:");
                Console.WriteLine("-a=, --address=<IP address>  IP address of the device to update");
                Console.WriteLine("-h, --help                   Displays this information.");
                Console.WriteLine();
            }
            else if (UpdaterCore.ValidUpdatePackage)
            {
                UpdaterCore updater;
                try
                {
                    // The serial-console case polls every 5 seconds until the status leaves
                    // DeviceContactFailure, because that path has just rebooted the device.
                    updater = new UpdaterCore(address, new UpdateDelegate(LogMessage));
                    if (portDebugger != null)
                    {
                        while (updater.DeviceStatus == Status.DeviceContactFailure)
                        {
                            Thread.Sleep(5000);
                            updater.Evaluate();
                        }
                    }
                    // Exit codes: 1 for a missing address or package, 2 locked, 3 unauthorized, 6
                    // unreachable, 7 unsupported, 8 incompatible, failed update or exception, 9
                    // serial prompt timeout.
                    switch (updater.DeviceStatus)
                    {
                        case Status.DeviceIncompatible:
                            LogMessage(-1, "Device is incompatible with this version of updater software.");
                            exitCode = 8;
                            break;
                        case Status.DeviceLocked:
                            LogMessage(-1, "Device is locked by another instance of updater software.");
                            exitCode = 2;
                            break;
                        case Status.DeviceUpdateRequired:
                            LogMessage(-1, "Device requires an update.");
                            // Requesting a reboot test skips the update and leaves the exit code
                            // at 0 for this case.
                            if (!performRebootTest)
                            {
                                // The update runs on its own thread and is polled every half
                                // second. Progress still reaches LogMessage through the delegate
                                // passed to the constructor.
                                Thread updateThread = new Thread(() => updater.PerformUpdate());
                                updateThread.Start();
                                while (updateThread.IsAlive)
                                {
                                    Thread.Sleep(500);
                                }
                                // Any status other than Compatible after the update counts as
                                // failure, code 8.
                                if (updater.DeviceStatus != Status.Compatible)
                                {
                                    exitCode = 8;
                                }
                            }
                            break;
                        case Status.DeviceUpdateUnauthorized:
                            LogMessage(-1, "You don't have permission to update this device.");
                            exitCode = 3;
                            break;
                        case Status.Unsupported:
                            LogMessage(-1, "Device is unsupported.");
                            exitCode = 7;
                            break;
                        case Status.Compatible:
                            LogMessage(-1, "Device is up to date.");
                            break;
                        default:
                            LogMessage(-1, "Device cannot be contacted.");
                            exitCode = 6;
                            break;
                    }

                    // Runs whatever status was reported above. A failure inside the test
                    // overwrites any exit code set by the switch.
                    if (performRebootTest)
                    {
                        LogMessage(-1, "Starting reboot test.");
                        // keepRebooting is never cleared, so the loop runs until a failed reboot,
                        // a lost device or a recovery-mode boot breaks out.
                        bool keepRebooting = true;
                        int rebootCounter = 0;
                        while (keepRebooting)
                        {
                            LogMessage(-1, "Performing reboot.");
                            DateTime rebootStarted = DateTime.Now;
                            if (updater.Reboot(false))
                            {
                                bool deviceOnline = false;
                                // The 600-second limit below is measured from rebootStarted, so
                                // this 30-second wait counts toward it.
                                Thread.Sleep(30000);    // spend 30 seconds in here, restart trying at 30 seconds after pushing 'reboot' command
                                while (!deviceOnline)
                                {
                                    Thread.Sleep(1000); // wait a second between attempts
                                    // The device counts as online only after the API version is
                                    // above zero and the device information request also succeeds.
                                    updater.GetApiVersion(true);
                                    if (updater.UpdaterServiceVersion.APIVersion > 0)
                                    {
                                        deviceOnline = updater.GetDeviceInformation();
                                    }
                                    TimeSpan timeElapsed = DateTime.Now - rebootStarted;
                                    if (deviceOnline)
                                    {
                                        LogMessage(-1, "INFO: Device contacted " + ((int)timeElapsed.TotalSeconds).ToString() + " seconds after reboot command was sent.");
                                    }
                                    else if (timeElapsed.TotalSeconds > 600)    // no contact 10 minutes after reboot, bail out.
                                    {
                                        LogMessage(-1, "FAIL: Device cannot be contacted 10 minutes after reboot.");
                                        exitCode = 6;
                                        break;
                                    }
                                }
                                if (!deviceOnline)
                                {
                                    break;     // break out the 'while(keepRebooting) loop
                                }
                                else
                                {
                                    // A device that returned in recovery mode fails the test with
                                    // code 8.
                                    if (updater.GoldenBoot)
                                    {
                                        LogMessage(-1, "FAIL: Device rebooted into recovery mode.");
                                        exitCode = 8;
                                        break; // device went into maintenance mode, something went wrong with a normal reboot, we'll treat it as a fail.
                                    }
                                    else
                                    {
                                        rebootCounter++;
                                        LogMessage(-1, "PASS: Device rebooted " + rebootCounter.ToString() + " time" + (rebootCounter == 1 ? string.Empty : "s") + ".");
                                    }
                                }
                                // The -rt=N value pauses N seconds between reboots. For example,
                                // 60 gives 60000 ms.
                                if (rebootDelay > 0)
                                {
                                    LogMessage(-1, "INFO: Waiting " + rebootDelay.ToString() + " seconds before performing next reboot.");
                                    Thread.Sleep(rebootDelay * 1000);
                                }
                            }
                            else
                            {
                                LogMessage(-1, "FAIL: Device did not respond to its reboot request.");
                                exitCode = 6;
                                break;  // device didn't respond to reboot
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any exception from UpdaterCore ends the run with code 8 after its message is
                    // logged.
                    LogMessage(-1, exc.Message);
                    exitCode = 8;
                }

                if (portDebugger != null)
                {
                    // On any failure, unread serial output is added to the log before the port is
                    // closed.
                    if (exitCode > 0)
                    {
                        // we're shutting down, so dump any pending data from the serial port
                        string portOutput = string.Empty;
                        while (portDebugger.BytesToRead > 0)
                        {
                            portOutput += portDebugger.ReadExisting();
                        }
                        LogMessage(-1, "Dumping COM port output:\r\n" + portOutput);
                    }
                    // now that pending output has been handled, we can go ahead and close the port.
                    portDebugger.Close();
                }
            }
            else
            {
                LogMessage(-1, "Firmware package is missing or corrupt.");
                exitCode = 1;
            }

            return exitCode;
        }


        /// <summary>
        /// Matches UpdateDelegate so UpdaterCore can report progress. percentComplete is ignored,
        /// and every call site here passes -1.
        /// </summary>
        private static void LogMessage(int percentComplete, string message)
        {
            DateTime logTime = DateTime.Now;
            Console.WriteLine(logTime + ": " + message);
            // The file is opened and closed on each message, so the log stays complete if the
            // process ends early. A failure to write it throws to the caller.
            StreamWriter log = File.AppendText(logFileName);
            log.WriteLine(logTime + ": " + message);
            log.Close();
            // In interactive mode every message, including progress from the update thread, waits
            // for a key press.
            if (interactive)
            {
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey(true);
            }
        }
    }
}
