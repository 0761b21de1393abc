/*
 * Sets up the output folder that every test relies on. It makes that folder the current directory
 * and builds the firmware package there once, through make_package.sh, before any member is used.
 * It also starts child programs with their standard output redirected. StandInDevice runs
 * device.py for one address, blocks until the device reports that it is listening, and kills the
 * process on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The stand-in devices listen on port 443 of their own addresses, and the programs read the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// The tests run from the output folder, where the programs find their package, key and resources.
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// The assembly's CodeBase URI is turned into a local path. Build is the folder of the test
        /// assembly, and Root is its parent, where the stubs folder is found.
        /// </summary>
        public static readonly string Build = Path.GetDirectoryName(new Uri(typeof(TestEnvironment).Assembly.CodeBase).LocalPath);
        public static readonly string Root = Path.GetDirectoryName(Build);

        /// <summary>
        /// A static constructor runs once, before the first use of the class, so every test that
        /// calls TestEnvironment finds the package already built.
        /// </summary>
        static TestEnvironment()
        {
            Directory.SetCurrentDirectory(Build);
            Run("sh", Path.Combine(Root, "stubs", "make_package.sh") + " " + Path.Combine(Root, "stubs", "sample") + " " + Build, Build);
        }

        public static Tuple<int, string> Run(string program, string arguments, string directory)
        {
            using (Process process = Start(program, arguments, directory))
            {
                // Output is read to the end before WaitForExit, because a child that fills the
                // pipe would otherwise block and never exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        public static Process Start(string program, string arguments, string directory)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true });
        }

        public static string ConsoleArguments(string arguments)
        {
            return Path.Combine(Build, "UpdaterConsole.exe") + " " + arguments;
        }

        public static Tuple<int, string> RunConsole(string arguments, string directory = null)
        {
            return Run("mono", ConsoleArguments(arguments), directory ?? Build);
        }
    }

    /// <summary>
    /// One stand-in device (stubs/device.py) for the length of a test.
    /// </summary>
    sealed class StandInDevice : IDisposable
    {
        private readonly Process process;

        public StandInDevice(string address, string options = "")
        {
            // The address comes first, then "--reboot-time 2", then any options the test adds.
            ProcessStartInfo start = new ProcessStartInfo("python3", Path.Combine(TestEnvironment.Root, "stubs", "device.py") + " " + address + " --reboot-time 2 " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process = Process.Start(start);
            // Standard error is drained asynchronously, so the device process never stalls on a
            // full error pipe.
            process.BeginErrorReadLine();
            // Blocks until the first output line, and fails unless that line contains "listening",
            // so a test never contacts a device that is not ready yet.
            Assert.Contains("listening", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The process is killed and then awaited, so its address and port are free before the
            // next test starts one there.
            process.Kill();
            process.WaitForExit();
        }
    }
}
