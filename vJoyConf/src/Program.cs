/*
 * Writes a HID report descriptor for one vJoy device into the registry, then asks the vJoy
 * installer library to refresh that device. Main reads a device number and a function number from
 * the command line, picks one of two hard-coded descriptors, and passes it to CreatevJoyDevice.
 * CreatevJoyDevice opens or creates the device's key under the vjoy service parameters, stores the
 * bytes and their length, and then calls the imported refresh routine with the driver version. The
 * outcome is reported only through exit codes: 0 after the switch, 1 for a wrong argument count,
 * and 2 for any exception.
 */
using System;
using System.Linq;
using vJoyInterfaceWrap;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace vJoyConf
{
    /// <summary>
    /// Holds only static members, so no state is shared between calls beyond the registry itself.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Native entry point bound by name from vJoyInstall.dll. If the DLL or export cannot be
        /// found when CreatevJoyDevice first calls it, the resulting exception reaches Main's catch
        /// and the process exits with 2.
        /// </summary>
        [DllImport("vJoyInstall.dll")]
        public static extern void refresh_vjoy_specific(ushort Revision);

        /// <summary>
        /// Expects exactly two arguments: the device number first, then the function number.
        /// </summary>
        static void Main(String[] args)
        {
            // This check runs before the try block, so a wrong argument count exits with 1 and
            // prints nothing.
            if (args.Count() != 2)
                Environment.Exit(1);

            try
            {
                // int.Parse throws FormatException for non-numeric text and OverflowException for
                // values outside int range; both are caught below and give exit code 2.
                int device = int.Parse(args[0]);
                int function = int.Parse(args[1]);
                // The label depends only on whether function equals 1, so every other value prints
                // "F1 Clutch", including values the switch then ignores.
                Console.WriteLine("Updating vJoy device " + device + " for " + (function == 1 ? "SRW-S1 Dials" : "F1 Clutch"));

                // A function other than 1 or 2 matches no case, so nothing is written and the
                // program still exits with 0.
                switch (function)
                {
                    case 1:
                        {
                            // Report ID 1 layout, traced: the physical collection holds eight
                            // 32-bit input fields (X, Y, Z, two constants, RZ, two constants), and
                            // four more 32-bit constants follow. That gives 12 × 4 = 48 bytes of
                            // axis data. Then 28 button bits plus 4 padding bits add 4 bytes, for
                            // 52 bytes after the report ID.
                            byte[] desc = {
                                             0x05, 0x01,                    // USAGE_PAGE (Generic Desktop)
                                             0x15, 0x00,                    // LOGICAL_MINIMUM (0)
                                             0x09, 0x04,                    // USAGE (Joystick)
                                             0xa1, 0x01,                    // COLLECTION (Application)
                                             0x05, 0x01,                    //   USAGE_PAGE (Generic Desktop)
                                             0x85, 0x01,                    //   REPORT_ID (1)
                                             0x09, 0x01,                    //   USAGE (Pointer)
                                             0x15, 0x00,                    //   LOGICAL_MINIMUM (0)
                                             0x26, 0xff, 0x7f,              //   LOGICAL_MAXIMUM (32767)
                                             0x75, 0x20,                    //   REPORT_SIZE (32)
                                             0x95, 0x01,                    //   REPORT_COUNT (1)
                                             0xa1, 0x00,                    //   COLLECTION (Physical)
                                             0x09, 0x30,                    //     USAGE (X)
                                             0x81, 0x02,                    //     INPUT (Data,Var,Abs)
                                             0x09, 0x31,                    //     USAGE (Y)
                                             0x81, 0x02,                    //     INPUT (Data,Var,Abs)
                                             0x09, 0x32,                    //     USAGE (Z)
                                             0x81, 0x02,                    //     INPUT (Data,Var,Abs)
                                             0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                             0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                             0x09, 0x35,                    //     USAGE (RZ)
                                             0x81, 0x02,                    //     INPUT (Data,Var,Abs)
                                             0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                             0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                             0xc0,                          //   END_COLLECTION
                                             0x75, 0x20,                    //   REPORT_SIZE (32)
                                             0x95, 0x04,                    //   REPORT_COUNT (4)
                                             0x81, 0x01,                    //   INPUT (Cnst,Ary,Abs)
                                             0x05, 0x09,                    //   USAGE_PAGE (Button)
                                             0x15, 0x00,                    //   LOGICAL_MINIMUM (0)
                                             0x25, 0x01,                    //   LOGICAL_MAXIMUM (1)
                                             0x55, 0x00,                    //   UNIT_EXPONENT (0)
                                             0x65, 0x00,                    //   UNIT (None)
                                             0x19, 0x01,                    //   USAGE_MINIMUM (Button 1)
                                             0x29, 0x1c,                    //   USAGE_MAXIMUM (Button 28)
                                             0x75, 0x01,                    //   REPORT_SIZE (1)
                                             0x95, 0x1c,                    //   REPORT_COUNT (28)
                                             0x81, 0x02,                    //   INPUT (Data,Var,Abs)
                                             0x75, 0x04,                    //   REPORT_SIZE (4)
                                             0x95, 0x01,                    //   REPORT_COUNT (1)
                                             0x81, 0x01,                    //   INPUT (Cnst,Ary,Abs)
                                             0xc0};                         // END_COLLECTION
                            // The length is passed separately so that the stored size always
                            // matches the array actually written.
                            CreatevJoyDevice(device, desc, desc.Length);
                        }
                        break;
                    case 2:
                        {
                            // Report ID 2 keeps the same 52-byte shape as case 1. X is followed by
                            // seven constant 32-bit fields and four more constants, giving 48
                            // bytes. Then one button bit plus 31 padding bits give 4 bytes, so the
                            // button area stays a whole 32 bits.
                            byte[] desc = {
                                            0x05, 0x01,                    // USAGE_PAGE (Generic Desktop)
                                            0x15, 0x00,                    // LOGICAL_MINIMUM (0)
                                            0x09, 0x04,                    // USAGE (Joystick)
                                            0xa1, 0x01,                    // COLLECTION (Application)
                                            0x05, 0x01,                    //   USAGE_PAGE (Generic Desktop)
                                            0x85, 0x02,                    //   REPORT_ID (2)
                                            0x09, 0x01,                    //   USAGE (Pointer)
                                            0x15, 0x00,                    //   LOGICAL_MINIMUM (0)
                                            0x26, 0xff, 0x7f,              //   LOGICAL_MAXIMUM (32767)
                                            0x75, 0x20,                    //   REPORT_SIZE (32)
                                            0x95, 0x01,                    //   REPORT_COUNT (1)
                                            0xa1, 0x00,                    //   COLLECTION (Physical)
                                            0x09, 0x30,                    //     USAGE (X)
                                            0x81, 0x02,                    //     INPUT (Data,Var,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0x81, 0x01,                    //     INPUT (Cnst,Ary,Abs)
                                            0xc0,                          //   END_COLLECTION
                                            0x75, 0x20,                    //   REPORT_SIZE (32)
                                            0x95, 0x04,                    //   REPORT_COUNT (4)
                                            0x81, 0x01,                    //   INPUT (Cnst,Ary,Abs)
                                            0x05, 0x09,                    //   USAGE_PAGE (Button)
                                            0x15, 0x00,                    //   LOGICAL_MINIMUM (0)
                                            0x25, 0x01,                    //   LOGICAL_MAXIMUM (1)
                                            0x55, 0x00,                    //   UNIT_EXPONENT (0)
                                            0x65, 0x00,                    //   UNIT (None)
                                            0x19, 0x01,                    //   USAGE_MINIMUM (Button 1)
                                            0x29, 0x01,                    //   USAGE_MAXIMUM (Button 1)
                                            0x75, 0x01,                    //   REPORT_SIZE (1)
                                            0x95, 0x01,                    //   REPORT_COUNT (1)
                                            0x81, 0x02,                    //   INPUT (Data,Var,Abs)
                                            0x75, 0x1f,                    //   REPORT_SIZE (31)
                                            0x95, 0x01,                    //   REPORT_COUNT (1)
                                            0x81, 0x01,                    //   INPUT (Cnst,Ary,Abs)
                                            0xc0};                         // END_COLLECTION
                            CreatevJoyDevice(device, desc, desc.Length);
                        }
                        break;
                }

                // Environment.Exit ends the process here, so on success control never reaches the
                // catch block.
                Environment.Exit(0);
            }
            catch(Exception ex)
            {
                // Only the exception message is printed, not its type or stack trace.
                Console.WriteLine("An error occured\n" + ex.Message);
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Stores desc and size under the key for device, then triggers the native refresh. Writing
        /// under HKEY_LOCAL_MACHINE needs write permission there; a denied write throws, and Main
        /// turns that into exit code 2.
        /// </summary>
        public static void CreatevJoyDevice(int device, byte[] desc, int size)
        {
            RegistryKey localMachine = Registry.LocalMachine;
            // The key name is "Device0" followed by the decimal device number: 1 gives Device01
            // and 12 gives Device012. The key is opened writable (true) so that the SetValue calls
            // below can succeed.
            RegistryKey deviceKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\vjoy\Parameters\Device0" + device.ToString(), true);
            // When the key is missing, CreateSubKey creates it along with any missing parent keys
            // and returns it writable.
            if (deviceKey == null)
                deviceKey = localMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\vjoy\Parameters\Device0" + device.ToString());

            // A byte array is stored as a binary value. The value names are written exactly as
            // spelled here, so any change to the spelling writes a different value instead of
            // replacing this one.
            deviceKey.SetValue("HidReportDesctiptor", desc);
            // The size is forced to a 32-bit DWord. Because the caller passes desc.Length, it
            // equals the byte count of the binary value written above.
            deviceKey.SetValue("HidReportDesctiptorSize", size, RegistryValueKind.DWord);
            // Releases the key handle before the native refresh runs.
            deviceKey.Close();
            // Creates a new vJoy wrapper instance on each call. The reported version is cast to
            // ushort to match the imported function's parameter, so only its low 16 bits are
            // passed.
            refresh_vjoy_specific((ushort)new vJoy().GetvJoyVersion());
        }
    }
}
