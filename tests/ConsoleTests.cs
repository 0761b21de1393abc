/*
 * Runs UpdaterConsole.exe under mono against device processes from device.py and checks the text
 * it prints and the exit code it returns. Each test starts its own StandInDevice inside a using
 * block, so the device process is killed when the test ends, and each test uses its own address.
 * Arguments go to the console through TestEnvironment.RunConsole, which returns the exit code as
 * Item1 and the whole standard output as Item2.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Updater.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void UpToDateDeviceIsLeftAlone()
        {
            // A device started with no extra options must be reported up to date, with exit code
            // 0.
            using (new StandInDevice("127.0.0.20"))
            {
                var result = TestEnvironment.RunConsole("-a=127.0.0.20");
                Assert.Contains("Device is up to date.", result.Item2);
                Assert.Equal(0, result.Item1);
            }
        }

        [Fact]
        public void DeviceNeedingAnUpdateIsUpdated()
        {
            // The "--main firmware=1.0.0" option gives this device an older main image, so the
            // console should find that it needs an update.
            using (new StandInDevice("127.0.0.21", "--main firmware=1.0.0"))
            {
                var result = TestEnvironment.RunConsole("-a=127.0.0.21");
                Assert.Contains("Device requires an update.", result.Item2);
                Assert.Contains("Update completed successfully.", result.Item2);
                Assert.Equal(0, result.Item1);

                // The second run goes to the same device process, so it only passes if the first
                // run's update is still in place there.
                result = TestEnvironment.RunConsole("-a=127.0.0.21");
                Assert.Contains("Device is up to date.", result.Item2);
                Assert.Equal(0, result.Item1);
            }
        }

        [Fact]
        public void UpdateAllRewritesMainAndGoldenImages()
        {
            using (new StandInDevice("127.0.0.22"))
            {
                // The device starts out current, yet "-u=all" must still make the console update
                // it and write the golden image, as the expected message shows.
                var result = TestEnvironment.RunConsole("-a=127.0.0.22 -u=all");
                Assert.Contains("Device requires an update.", result.Item2);
                Assert.Contains("FPGA bitstream to version 1.5.0 in the golden image.", result.Item2);
                Assert.Contains("Update completed successfully.", result.Item2);
                Assert.Equal(0, result.Item1);
            }
        }

        [Theory]
        [InlineData(null, "-a=127.0.0.29", 6, "Device cannot be contacted.")]
        [InlineData("--product OTHER-1", "-a=127.0.0.24", 7, "Device is unsupported.")]
        [InlineData("--api 2 --min-api 2", "-a=127.0.0.24", 8, "Device is incompatible with this version of updater software.")]
        [InlineData("--lock other-host --main firmware=1.0.0", "-a=127.0.0.24", 2, "Device is locked by another instance of updater software.")]
        [InlineData("--no-updates", "-a=127.0.0.24", 3, "You don't have permission to update this device.")]
        [InlineData("--lock other-host --main firmware=1.0.0", "-com=1 -a=127.0.0.24", 2, "Device is locked by another instance of updater software.")]
        [InlineData(null, "-v", 1, "Usage:")]
        public void ErrorStatusesGiveTheirExitCodes(string deviceOptions, string arguments, int exitCode, string message)
        {
            // A using block accepts null, so a row with no device options starts and disposes
            // nothing.
            using (deviceOptions == null ? null : new StandInDevice("127.0.0.24", deviceOptions))
            {
                var result = TestEnvironment.RunConsole(arguments);
                Assert.Contains(message, result.Item2);
                Assert.Equal(exitCode, result.Item1);
            }
        }

        [Fact]
        public void MissingOrCorruptPackageIsRefused()
        {
            // The temporary folder holds only the public key. File.Delete does not throw when the
            // file is absent, so every run of this test starts with no package.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-package-test")).FullName;
            File.Copy(Path.Combine(TestEnvironment.Build, "UpdaterPublicKey.pem"), Path.Combine(folder, "UpdaterPublicKey.pem"), true);
            File.Delete(Path.Combine(folder, "Firmware.zip"));
            // The folder is passed as the working directory, so the console looks for its package
            // there. No device is started, yet the test expects the package error with exit code
            // 1.
            var result = TestEnvironment.RunConsole("-a=127.0.0.24", folder);
            Assert.Contains("Firmware package is missing or corrupt.", result.Item2);
            Assert.Equal(1, result.Item1);

            // Flipping the lowest bit of the middle byte and pairing the result with the original
            // .sig leaves a package whose content no longer matches its signature.
            byte[] package = File.ReadAllBytes(Path.Combine(TestEnvironment.Build, "Firmware.zip"));
            package[package.Length / 2] ^= 1;
            File.WriteAllBytes(Path.Combine(folder, "Firmware.zip"), package);
            File.Copy(Path.Combine(TestEnvironment.Build, "Firmware.zip.sig"), Path.Combine(folder, "Firmware.zip.sig"), true);
            result = TestEnvironment.RunConsole("-a=127.0.0.24", folder);
            Assert.Contains("Firmware package is missing or corrupt.", result.Item2);
            Assert.Equal(1, result.Item1);
        }

        [Fact]
        public void RebootTestPassesUntilTheDeviceComesUpInRecovery()
        {
            using (new StandInDevice("127.0.0.23"))
            {
                // The console is started rather than run to completion, so the test can read its
                // output line by line while the "-rt" test keeps running.
                using (Process console = TestEnvironment.Start("mono", TestEnvironment.ConsoleArguments("-a=127.0.0.23 -rt"), TestEnvironment.Build))
                {
                    string line;
                    // Reads until the first-reboot PASS line. If the console exits first, ReadLine
                    // returns null, and the Assert.NotNull below reports it.
                    while ((line = console.StandardOutput.ReadLine()) != null && !line.Contains("PASS: Device rebooted 1 time."))
                    {
                    }
                    Assert.NotNull(line);
                    // The console has sent its next reboot; once the device is back, send it into recovery instead.
                    System.Threading.Thread.Sleep(3000);
                    Assert.True(new UpdaterCore("127.0.0.23", null).Reboot(true));
                    // ReadToEnd returns only when the console closes its output, so the FAIL line
                    // and the exit code are both checked after the console has finished.
                    Assert.Contains("FAIL: Device rebooted into recovery mode.", console.StandardOutput.ReadToEnd());
                    console.WaitForExit();
                    Assert.Equal(8, console.ExitCode);
                }
            }
        }
    }
}
