/*
 * Runs the built DalraRioUsbSetup program against a device table copied from stubs/DeviceSetup,
 * passing the table's path in DALRARIO_DEVICES, and inspects the table afterwards. Most calls pass
 * a mode flag, a Base64 instance id, a vendor:product pair, and a Base64 service name or a dash.
 * Device then reads one device's section back from the table. The last test calls
 * UsbDevices.Classify directly through the UsbSetup extern alias.
 */
extern alias UsbSetup;
using System;
using System.IO;
using System.Text;
using Xunit;
using UsbDevices = UsbSetup::DalraRio.UsbDevices;

namespace DalraRio.Tests
{
    /// <summary>Runs the built DalraRioUsbSetup.exe on a copy of a stand-in device table.</summary>
    public class UsbSetupTests
    {
        private const string Accessory = @"USB\VID_18D1&PID_2D00\0A1B2C3D4E5F";
        private const string FileTransfer = @"USB\VID_18D1&PID_4EE1\0A1B2C3D4E5F";
        // POSIX keeps the low eight bits of an exit code, so ERROR_NOT_FOUND (1168) arrives as 144.
        private const int NotFound = 1168 & 0xFF;
        private static readonly string Exe = Programs.Output("DalraRioUsbSetup", "DalraRioUsbSetup.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temp file, which
        /// Table then overwrites with a sample.
        /// </summary>
        private readonly string devices = Path.GetTempFileName();

        /// <summary>
        /// Returns the table path, so a caller can read the copy before running anything, as the
        /// check-mode test does.
        /// </summary>
        private string Table(string sample)
        {
            File.Copy(Path.Combine(Programs.Root, "stubs", "DeviceSetup", sample), devices, true);
            return devices;
        }

        /// <summary>
        /// Base64 keeps the backslashes and ampersands of instance ids inside a single command-line
        /// argument.
        /// </summary>
        private static string B64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private int Setup(string arguments, out string output)
        {
            return Programs.Run(Exe, arguments, new byte[0], out output, devices: devices);
        }

        private int Setup(string arguments)
        {
            string output;
            return Setup(arguments, out output);
        }

        /// <summary>
        /// A section runs from its [instance] header to the next line that starts with [, or to the
        /// end of the file. If the header is missing, start is -1 and Substring throws.
        /// </summary>
        private string Device(string instance)
        {
            string table = File.ReadAllText(devices);
            int start = table.IndexOf("[" + instance + "]", StringComparison.Ordinal);
            int end = table.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            return table.Substring(start, (end < 0 ? table.Length : end) - start);
        }

        [Fact]
        public void InstallBindsTheAccessoryToWinUsb()
        {
            Table("accessory-phone.txt");
            Assert.Equal(0, Setup("--install " + B64(Accessory) + " 18D1:2D00 -"));
            string phone = Device(Accessory);
            // The trailing \n pins the whole value, so a longer service name would not match.
            Assert.Contains("Service=WinUSB\n", phone);
            Assert.Contains("Problem=0\n", phone);
            Assert.Contains("Hardware.DeviceInterfaceGUIDs=multi:{5FD888F8-B21C-45E3-8963-07B3722FBEBB}", phone);
            // A later run sees the phone ready and leaves it alone.
            Assert.Equal(0, Setup("--install " + B64(Accessory) + " 18D1:2D00 " + B64("WinUSB")));
        }

        [Fact]
        public void InstallKeepsTheMtpBindingThatRestoreMtpBringsBack()
        {
            Table("file-transfer-phone.txt");
            // The phone starts on the MTP service, and install succeeds when that Base64 name is
            // passed.
            Assert.Equal(0, Setup("--install " + B64(FileTransfer) + " 18D1:4EE1 " + B64("WUDFWpdMtp")));
            string casting = Device(FileTransfer);
            Assert.Contains("Service=WinUSB\n", casting);
            // Install keeps the previous MTP binding on the device, and restore-mtp then brings
            // back the MTP service, the WPD class and its interface.
            Assert.Contains("Hardware.DalraRioPreviousMtpDriver=multi:wpdmtp.inf,MTP", casting);
            Assert.Equal(0, Setup("--restore-mtp " + B64(FileTransfer) + " 18D1:4EE1 " + B64("WinUSB")));
            string restored = Device(FileTransfer);
            Assert.Contains("Service=WUDFWpdMtp\n", restored);
            Assert.Contains("Class=WPD\n", restored);
            Assert.Contains("Interfaces={6AC27878-A6FA-4155-BA85-F98F491D4F33}", restored);
        }

        [Fact]
        public void CheckModesReportWithoutChangingTheDevice()
        {
            // Table returns the temp path, so before holds the table exactly as copied.
            string before = File.ReadAllText(Table("file-transfer-phone.txt"));
            string output;
            Assert.Equal(0, Setup("--check-driver " + B64(FileTransfer) + " 18D1:4EE1 " + B64("WUDFWpdMtp"), out output));
            // check-driver prints one line, here winusb.inf, and check-mtp exits 0. Neither one
            // may change the table.
            Assert.Equal("winusb.inf", output.Trim());
            Assert.Equal(0, Setup("--check-mtp " + B64(FileTransfer) + " 18D1:4EE1 " + B64("WUDFWpdMtp")));
            Assert.Equal(before, File.ReadAllText(devices));
        }

        [Fact]
        public void ResetDriverLeavesTheReadyPhoneWithNoService()
        {
            Table("accessory-phone.txt");
            Assert.Equal(0, Setup("--install " + B64(Accessory) + " 18D1:2D00 -"));
            // reset-driver takes the service name as plain text, not Base64, and takes no
            // vendor:product pair.
            Assert.Equal(0, Setup("--reset-driver " + B64(Accessory) + " WinUSB"));
            string phone = Device(Accessory);
            Assert.Contains("Service=\n", phone);
            Assert.Contains("Problem=28\n", phone);
            // No key starting with Driver. may remain in the section after the reset.
            Assert.DoesNotContain("Driver.", phone);
        }

        [Fact]
        public void ReconnectCyclesOnlyAReadyAccessoryPort()
        {
            Table("accessory-phone.txt");
            // Before install the port is refused with exit 2. After install, both inspect-port and
            // reconnect exit 0.
            Assert.Equal(2, Setup("--reconnect " + B64(Accessory)));
            Assert.Equal(0, Setup("--install " + B64(Accessory) + " 18D1:2D00 -"));
            Assert.Equal(0, Setup("--inspect-port " + B64(Accessory)));
            Assert.Equal(0, Setup("--reconnect " + B64(Accessory)));
        }

        [Fact]
        public void StaleServicesAndBadArgumentsAreRefused()
        {
            Table("file-transfer-phone.txt");
            // Each of these three calls names a service or device the table does not match: the
            // phone is on WUDFWpdMtp, not WinUSB, and the accessory instance is absent from this
            // table. All three exit with 144.
            Assert.Equal(NotFound, Setup("--install " + B64(FileTransfer) + " 18D1:4EE1 " + B64("WinUSB")));
            Assert.Equal(NotFound, Setup("--restore-mtp " + B64(Accessory) + " 18D1:2D00 -"));
            Assert.Equal(NotFound, Setup("--reset-driver " + B64(FileTransfer) + " WinUSB"));
            // An argument that is not Base64 and an unknown flag both give 87.
            Assert.Equal(87, Setup("--install not-base64 18D1:4EE1 -"));
            Assert.Equal(87, Setup("--unknown"));
        }

        [Fact]
        public void ClassifyKeepsOnlyPhoneInterfaces()
        {
            // Accessory mode qualifies on its own, whatever the pair asked for; 2D01 only on MI_00.
            Assert.True(UsbDevices.Classify(Accessory, "", "", "", "", false, "04E8:6860").Accessory);
            // Product 2D01 on interface 01 is refused even with no pair requested.
            Assert.Null(UsbDevices.Classify(@"USB\VID_18D1&PID_2D01&MI_01\1", "", "", "", "", false, null));
            // A listed vendor's MTP interface qualifies; hubs, storage and composite parents never do.
            Assert.Equal("Android phone", UsbDevices.Classify(FileTransfer, "", "WUDFWpdMtp", @"USB\MS_COMP_MTP", "WPD", true, null).Name);
            // Only the service changes from the accepted call. USBSTOR here, or usbccgp with a
            // composite id below, is enough to refuse the device.
            Assert.Null(UsbDevices.Classify(FileTransfer, "", "USBSTOR", @"USB\MS_COMP_MTP", "WPD", true, null));
            Assert.Null(UsbDevices.Classify(FileTransfer, "", "usbccgp", @"USB\COMPOSITE", "USB", true, null));
            // Vendor 1234 is not listed, so the same MTP interface is refused when no pair is
            // given.
            Assert.Null(UsbDevices.Classify(@"USB\VID_1234&PID_0001\1", "", "WUDFWpdMtp", @"USB\MS_COMP_MTP", "WPD", true, null));
            // An explicit pair admits an unlisted vendor, unbound or on WinUSB, and drops every other phone.
            Assert.NotNull(UsbDevices.Classify(@"USB\VID_1234&PID_0001\1", "", "", "", "", false, "1234:0001"));
            // Once a pair is requested, the listed-vendor MTP phone is dropped because it is not
            // 1234:0001.
            Assert.Null(UsbDevices.Classify(FileTransfer, "", "WUDFWpdMtp", @"USB\MS_COMP_MTP", "WPD", true, "1234:0001"));
            // The ADB pair qualifies on interface 00 only and not on another driver.
            Assert.True(UsbDevices.Classify(@"USB\VID_22D9&PID_2764\1", "", "WinUSB", "", "", true, null).SupportsTestReset);
            Assert.Null(UsbDevices.Classify(@"USB\VID_22D9&PID_2764&MI_01\1", "", "", "", "", false, null));
            // The same instance that qualifies on WinUSB is refused when its service is ADB.
            Assert.Null(UsbDevices.Classify(@"USB\VID_22D9&PID_2764\1", "", "ADB", "", "", true, null));
        }
    }
}
