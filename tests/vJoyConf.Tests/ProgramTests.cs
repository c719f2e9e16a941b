/*
 * Runs the built vJoyConf.exe as a separate process and checks its exit code. For presets, it also
 * checks the registry values the process wrote under the vjoy device key. It wipes that key first
 * so only the new run's output is read.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace vJoyConf.Tests
{
    /// <summary>
    /// Runs vJoyConf.exe as a user does and reads back what it wrote to the registry.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The path goes up five levels from the test output folder to the vJoyConf Debug net48
        /// build, so that executable must be built first.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "vJoyConf", "bin", "Debug", "net48", "vJoyConf.exe"));

        static int Run(string arguments)
        {
            // Shell execute stays off, and the call blocks until the process exits so the exit
            // code is final.
            using (Process process = Process.Start(new ProcessStartInfo(Exe, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Theory]
        [InlineData(1, 83)]
        [InlineData(2, 77)]
        public void PresetWritesItsDescriptorAndSize(int preset, int size)
        {
            // Preset 1 targets Device07 and preset 2 targets Device08.
            int device = 6 + preset;
            string path = @"SYSTEM\CurrentControlSet\services\vjoy\Parameters\Device0" + device;
            // Passing false means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(path, false);

            Assert.Equal(0, Run(device + " " + preset));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                byte[] desc = (byte[])key.GetValue("HidReportDesctiptor");
                Assert.Equal(size, desc.Length);
                Assert.Equal(new byte[] { 0x85, (byte)preset }, new[] { desc[10], desc[11] });
                Assert.Equal(0xc0, desc[size - 1]);
                // The stored size value must match the byte array's length.
                Assert.Equal(size, key.GetValue("HidReportDesctiptorSize"));
            }
        }

        [Theory]
        [InlineData("1", 1)]
        [InlineData("x 1", 2)]
        public void BadArgumentsGiveTheirExitCode(string arguments, int exitCode)
        {
            Assert.Equal(exitCode, Run(arguments));
        }
    }
}
