/*
 * Finds Android phone interfaces among present USB devices and switches a chosen one between a
 * WinUSB binding and its MTP driver, using SetupAPI, newdev and the configuration manager. Scan
 * enumerates devices, reads their properties and devnode status, and hands each to Classify, which
 * turns qualifying ones into UsbPhone records. SetupPhone and RestoreMtp follow one order: check
 * the phone still has the expected service, pick a driver model in a device info set, look again
 * just before installing, then poll Scan until the new binding shows up. BindWinUsb saves the
 * prior MTP binding in the device's registry key so RestoreMtp can reinstall it. ResetPhoneDriver
 * calls DiInstallDevice with no driver and waits for the instance to return with no service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DalraRio
{
    internal static class UsbDevices
    {
        /// <summary>
        /// Matches IDs such as USB\VID_18D1&amp;PID_2D01&amp;MI_00\ABC, capturing VID 18D1, PID
        /// 2D01 and interface 00; the MI group is optional and the last segment may not contain a
        /// backslash, so any other shape makes Classify return null.
        /// </summary>
        private static readonly Regex Id = new Regex(@"^USB\\VID_([A-F0-9]{4})&PID_([A-F0-9]{4})(?:&MI_([A-F0-9]{2}))?\\[^\\]+$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Vendor IDs, compared as four upper-case hex digits, whose WPD/MTP interfaces Classify
        /// accepts without an explicit pair and marks as supporting the test reset.
        /// </summary>
        private static readonly HashSet<string> AndroidVendors = new HashSet<string>(new[] { "22D9", "18D1", "04E8", "2717", "2A70", "0BB4", "12D1", "22B8", "0FCE", "1004", "0B05", "2D95", "2E04" });

        /// <summary>
        /// Flag values OR'd into driver searches: ClassDrivers selects the class driver list in
        /// InboxWinUsbModel, SingleInf and AllowExcluded are added to install params next to
        /// DriverPath, and InheritClassDrivers is passed when reopening the device.
        /// </summary>
        private const uint ClassDrivers = 1u;
        private const uint SingleInf = 65536u;
        private const uint AllowExcluded = 2048u;
        private const uint InheritClassDrivers = 2u;

        /// <summary>
        /// Every caller sets Size to the marshalled size before the first call that fills it;
        /// Instance is the devnode handle later passed to CM_Get_DevNode_Status.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevInfo
        {
            public uint Size;
            public Guid Class;
            public uint Instance;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Fixed header of a variable-length record: HardwareId is only the first character of a
        /// trailing string buffer, so ReadModel allocates the reported size and reads the ID from
        /// this field's offset rather than through the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DriverDetail
        {
            public int Size;
            public System.Runtime.InteropServices.ComTypes.FILETIME Date;
            public uint CompatOffset;
            public uint CompatLength;
            public UIntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Section;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Inf;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
            public ushort HardwareId;
        }

        /// <summary>
        /// Size must be set before each enumeration call; a default instance with Size 0 is what
        /// RestoreMtp uses to mean no driver has been chosen yet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DriverInfo
        {
            public int Size;
            public int Type;
            public UIntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Manufacturer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Provider;
            public System.Runtime.InteropServices.ComTypes.FILETIME Date;
            public ulong Version;
        }

        /// <summary>
        /// Cursor into an open INF, passed between SetupFindFirstLineW, SetupFindNextMatchLineW and
        /// the field readers in UsesWinUsb.
        /// </summary>
        private struct InfContext
        {
            public IntPtr Inf;
            public IntPtr CurrentInf;
            public uint Section;
            public uint Line;
        }

        /// <summary>
        /// Read and written back whole; WinUsbModel and InboxWinUsbModel change Flags, FlagsEx and
        /// DriverPath to point driver searches at one INF file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct InstallParams
        {
            public int Size;
            public uint Flags;
            public uint FlagsEx;
            public IntPtr Parent;
            public IntPtr Callback;
            public IntPtr Context;
            public IntPtr Queue;
            public IntPtr ClassReserved;
            public uint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DriverPath;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr parent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DevInfo device);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref DevInfo device, StringBuilder value, int length, out int required);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DevInfo device, uint property, out uint type, byte[] buffer, int size, out int needed);
        [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint instance, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr cls, IntPtr owner);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string instance, IntPtr owner, uint flags, ref DevInfo device);
        /// <summary>
        /// The IntPtr node overloads are called with IntPtr.Zero to change the parameters of the
        /// whole set, as InboxWinUsbModel does; the ref DevInfo overloads act on one device.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, IntPtr node, ref InstallParams parameters);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiSetDeviceInstallParamsW(IntPtr set, IntPtr node, ref InstallParams parameters);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref DevInfo node, ref InstallParams parameters);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiSetDeviceInstallParamsW(IntPtr set, ref DevInfo node, ref InstallParams parameters);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDriverInfoList(IntPtr set, ref DevInfo node, uint type);
        /// <summary>
        /// Called with IntPtr.Zero as the driver; ResetPhoneDriver is its only caller.
        /// </summary>
        [DllImport("newdev.dll", SetLastError = true)] private static extern bool DiInstallDevice(IntPtr owner, IntPtr set, ref DevInfo device, IntPtr driver, uint flags, out bool reboot);
        /// <summary>
        /// Value names and the GUID that BindWinUsb writes into the device's key; OriginalMtp holds
        /// the saved two-entry INF file name and section pair.
        /// </summary>
        private const string InterfaceGuids = "DeviceInterfaceGUIDs";
        private const string DalraRioInterface = "{5FD888F8-B21C-45E3-8963-07B3722FBEBB}";
        private const string OriginalMtp = "DalraRioPreviousMtpDriver";

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern bool SetupDiGetINFClassW(string path, out Guid cls, StringBuilder name, uint size, out uint needed);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiBuildDriverInfoList(IntPtr set, IntPtr node, uint type);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiEnumDriverInfoW(IntPtr set, ref DevInfo node, uint type, uint index, ref DriverInfo driver);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDriverInfoDetailW(IntPtr set, ref DevInfo node, ref DriverInfo driver, IntPtr detail, uint bytes, out uint needed);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr SetupDiCreateDevRegKeyW(IntPtr set, ref DevInfo node, uint scope, uint profile, uint key, IntPtr inf, string section);
        /// <summary>
        /// Same entry point as DiInstallDevice but taking a DriverInfo, so a model picked from a
        /// built driver list can be installed; BindWinUsb and RestoreMtp use it.
        /// </summary>
        [DllImport("newdev.dll", EntryPoint = "DiInstallDevice", SetLastError = true)] private static extern bool InstallSelectedDriver(IntPtr parent, IntPtr set, ref DevInfo node, ref DriverInfo driver, uint flags, out bool reboot);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern IntPtr SetupDiOpenDevRegKey(IntPtr set, ref DevInfo node, uint scope, uint profile, uint key, uint access);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SetupOpenInfFileW(string path, string cls, uint style, IntPtr errorLine);
        [DllImport("setupapi.dll")] private static extern void SetupCloseInfFile(IntPtr inf);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern bool SetupDiGetActualSectionToInstallW(IntPtr inf, string section, StringBuilder actual, uint size, out uint needed, IntPtr extension);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern bool SetupFindFirstLineW(IntPtr inf, string section, string key, out InfContext context);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern bool SetupFindNextMatchLineW(ref InfContext context, string key, out InfContext next);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] private static extern bool SetupGetStringFieldW(ref InfContext context, uint index, StringBuilder value, uint size, out uint needed);
        [DllImport("setupapi.dll")] private static extern bool SetupGetIntField(ref InfContext context, uint index, out int value);
        /// <summary>
        /// Same entry point as SetupDiBuildDriverInfoList bound to one device; callers pass 2 and
        /// then enumerate with the same type.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiBuildDriverInfoList", SetLastError = true)] private static extern bool BuildCompatibleList(IntPtr set, ref DevInfo node, uint type);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_Interface_List_SizeW(out uint count, ref Guid cls, string instance, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_IDW(uint node, StringBuilder id, int length, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_Child(out uint child, uint parent, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_Sibling(out uint sibling, uint node, uint flags);

        /// <summary>
        /// Failure yields an empty string, so a missing service reads as "" and Classify treats
        /// that as unbound; multi-string values lose trailing NULs and have inner separators turned
        /// into spaces, which is why callers split on ' ' to get the list back.
        /// </summary>
        private static string Property(IntPtr set, ref DevInfo device, uint property)
        {
            var buffer = new byte[8192]; uint type; int needed;
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref device, property, out type, buffer, buffer.Length, out needed))
            {
                return "";
            }
            // needed counts the bytes written, so a value "A\0B\0\0" becomes "A B".
            var value = Encoding.Unicode.GetString(buffer, 0, needed).TrimEnd('\0');
            return value.Replace('\0', ' ');
        }

        /// <summary>
        /// Decides from the instance ID, service, compatible IDs and class name whether a device is
        /// a phone interface worth listing; returns null for everything else, including IDs the
        /// regex rejects.
        /// </summary>
        internal static UsbPhone Classify(string instance, string name, string service, string compatible, string className, bool started, string explicitPair)
        {
            var match = Id.Match(instance.ToUpperInvariant());
            if (!match.Success) { return null; }
            var vid = match.Groups[1].Value;
            var pid = match.Groups[2].Value;
            var mi = match.Groups[3].Value;
            var pair = vid + ":" + pid;
            var ids = compatible.ToUpperInvariant();
            var svc = service.ToUpperInvariant();

            // System USB infrastructure and mass-storage devices are never recovery targets.
            if (svc == "USBCCGP" || svc == "USBHUB3" || svc == "USBHUB" || svc == "USBSTOR" || svc == "HIDUSB" ||
                ids.Contains("USB\\COMPOSITE") || Regex.IsMatch(ids, @"USB\\CLASS_(01|02|03|08|09|0A|0E|E0)") || ids.Contains("SUBCLASS_42&PROT_01")) { return null; }
            // Accessory means VID 18D1 with PID 2D00 on a node without interface, or PID 2D01 on
            // interface 00; such devices skip both the vendor/WPD test and the explicit-pair
            // filter below.
            var accessory = vid == "18D1" && ((pid == "2D00" && mi == "") || (pid == "2D01" && mi == "00"));
            var adb = vid == "22D9" && pid == "2764";
            var explicitTarget = pair.Equals(explicitPair, StringComparison.OrdinalIgnoreCase);
            // Any of four hints counts: class name WPD, a compatible ID containing MTP or
            // CLASS_06&SUBCLASS_01, or a service name containing WPD.
            var wpd = className.Equals("WPD", StringComparison.OrdinalIgnoreCase) || ids.Contains("MTP") || ids.Contains("CLASS_06&SUBCLASS_01") || svc.Contains("WPD");
            var winusb = svc == "WINUSB" || svc == "LIBUSBK";
            // Keeps three kinds: accessories, WPD interfaces of a listed vendor or of the explicit
            // pair, and 22D9:2764 or the explicit pair on interface none or 00 bound to WinUSB,
            // libusbK or nothing; for example an explicit-pair device with empty service on MI 01
            // fails all three.
            if (!accessory && !((explicitTarget || AndroidVendors.Contains(vid)) && wpd) && !((adb || explicitTarget) && (mi == "" || mi == "00") && (winusb || svc == ""))) { return null; }

            // When a pair is given, every non-accessory result must be that pair; null or
            // whitespace disables this filter, which is how ResetPhoneDriver sees all phones.
            if (!accessory && !string.IsNullOrWhiteSpace(explicitPair) && !explicitTarget) { return null; }
            // Unlike the wpd test, only compatible IDs count here for listed vendors, so a device
            // classed WPD without an MTP or class 06 subclass 01 ID does not support the reset.
            var supportsReset = accessory || (adb && (mi == "" || mi == "00")) || (AndroidVendors.Contains(vid) && (ids.Contains("MTP") || ids.Contains("USB\\CLASS_06&SUBCLASS_01")));
            // WpdClass reflects only the class name, while wpd above also accepted ID or service
            // hints; an empty name falls back to "Android phone".
            return new UsbPhone { Instance = instance, Vid = vid, Pid = pid, Interface = mi, Name = string.IsNullOrWhiteSpace(name) ? "Android phone" : name, Service = service, Started = started, Accessory = accessory, SupportsTestReset = supportsReset, WpdClass = className.Equals("WPD", StringComparison.OrdinalIgnoreCase) };
        }

        /// <summary>
        /// Lists each present USB device that Classify accepts for pair, with status, problem code
        /// and port filled in; the device info set is destroyed on every exit path.
        /// </summary>
        internal static List<UsbPhone> Scan(string pair)
        {
            var result = new List<UsbPhone>();
            var set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, 2 | 4); // present + all-class
            // -1 is the invalid handle value; the parameterless Win32Exception picks up the last
            // Win32 error.
            if (set == new IntPtr(-1)) { throw new Win32Exception(); }
            try
            {
                for (uint i = 0;; i++)
                {
                    var device = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
                    if (!SetupDiEnumDeviceInfo(set, i, ref device))
                    {
                        var error = Marshal.GetLastWin32Error();
                        // 259 ends the enumeration normally; any other failure aborts the whole
                        // scan.
                        if (error == 259) { break; }
                        throw new Win32Exception(error);
                    }
                    var id = new StringBuilder(1024); int required;
                    // Devices whose instance ID cannot be read are skipped without error.
                    if (SetupDiGetDeviceInstanceIdW(set, ref device, id, id.Capacity, out required))
                    {
                        var name = Property(set, ref device, 12); // friendly name
                        if (name.Length == 0) { name = Property(set, ref device, 0); } // description
                        uint status, problem;
                        // If the status query fails, started is false, Problem is stored as 0 and
                        // StatusKnown is false, so callers must check StatusKnown before trusting
                        // Problem; started also needs bit 8 in status and a zero problem.
                        var ready = CM_Get_DevNode_Status(out status, out problem, device.Instance, 0) == 0;
                        var started = ready && (status & 8) != 0 && problem == 0;
                        // Properties 4, 2 and 7 supply the service, compatible ID list and class
                        // name arguments in that order.
                        var phone = Classify(id.ToString(), name, Property(set, ref device, 4), Property(set, ref device, 2), Property(set, ref device, 7), started, pair);
                        if (phone != null)
                        {
                            phone.StatusKnown = ready;
                            phone.Problem = ready ? problem : 0;
                            // Takes the first location path; stripping a trailing #USBMI(n) gives
                            // every interface of one composite device the same Port, e.g.
                            // "...#USB(3)#USBMI(0)" becomes "...#USB(3)".
                            var location = Property(set, ref device, 35).Split(' ')[0];
                            phone.Port = Regex.Replace(location, @"#USBMI\(\d+\)$", "", RegexOptions.IgnoreCase);
                            result.Add(phone);
                        }
                    }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return result;
        }

        /// <summary>
        /// Returns 0 once the instance reappears repairable with no service, 1168 whenever the
        /// phone is absent or not in the expected state, 3010 when a reboot is pending, and other
        /// Win32 errors from the SetupAPI calls.
        /// </summary>
        internal static int ResetPhoneDriver(string instance, string expectedService)
        {
            var phones = Scan(null);
            // Scan(null) applies no pair filter, so the instance is looked up among all classified
            // phones.
            var phone = phones.SingleOrDefault(p => p.Instance.Equals(instance, StringComparison.OrdinalIgnoreCase));
            if (phone == null || !phone.SupportsTestReset || !phone.Ready || !string.Equals(phone.Service, expectedService, StringComparison.OrdinalIgnoreCase)) { return 1168; }
            var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (set == new IntPtr(-1)) { return Marshal.GetLastWin32Error(); }
            try
            {
                var device = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
                // The device is reopened in a fresh set and its status and service are checked
                // again directly, since either may have changed after the scan.
                if (!SetupDiOpenDeviceInfoW(set, phone.Instance, IntPtr.Zero, 0, ref device)) { return Marshal.GetLastWin32Error(); }
                uint status, problem;
                if (CM_Get_DevNode_Status(out status, out problem, device.Instance, 0) != 0 || (status & 8) == 0 || problem != 0 || !string.Equals(Property(set, ref device, 4), expectedService, StringComparison.OrdinalIgnoreCase)) { return 1168; }
                bool reboot;
                if (!DiInstallDevice(IntPtr.Zero, set, ref device, IntPtr.Zero, 0x4, out reboot)) { return Marshal.GetLastWin32Error(); }
                // A pending reboot is reported before any polling, so the unbound state is never
                // awaited in that case.
                if (reboot) { return 3010; }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            // Success means the instance returns repairable with an empty service, i.e. unbound;
            // 24 polls at 250 ms give six seconds, after which 1237 (ERROR_RETRY) is returned.
            for (var attempt = 0; attempt < 24; attempt++)
            {
                // Each poll is a full rescan; an instance that has vanished or still has a service
                // just keeps the loop going.
                var replacement = Scan(null).FirstOrDefault(p => p.Instance.Equals(instance, StringComparison.OrdinalIgnoreCase));
                if (replacement != null && replacement.CanRepair && string.IsNullOrEmpty(replacement.Service)) { return 0; }
                Thread.Sleep(250);
            }
            return 1237;
        }

        /// <summary>
        /// True only if the driver's INF, in the install section decorated for this system, has an
        /// AddService line for WinUSB whose flags field includes bit value 2; any open, lookup or
        /// read failure gives false.
        /// </summary>
        private static bool UsesWinUsb(DriverDetail detail)
        {
            var inf = SetupOpenInfFileW(detail.Inf, null, 2, IntPtr.Zero);
            if (inf == new IntPtr(-1)) { return false; }
            try
            {
                var section = new StringBuilder(256);
                uint needed;
                // The actual section carries platform decorations, and the services are looked up
                // in "<actual>.Services".
                if (!SetupDiGetActualSectionToInstallW(inf, detail.Section, section, (uint)section.Capacity, out needed, IntPtr.Zero)) { return false; }
                InfContext context;
                if (!SetupFindFirstLineW(inf, section + ".Services", "AddService", out context)) { return false; }
                while (true)
                {
                    var service = new StringBuilder(256);
                    int flags;
                    // Field 1 is the service name and field 2 its flags; "AddService = WinUSB,
                    // 0x00000002, ..." matches, while the same line with flags 0 moves on to the
                    // next AddService line.
                    if (SetupGetStringFieldW(ref context, 1, service, (uint)service.Capacity, out needed) && service.ToString().Equals("WinUSB", StringComparison.OrdinalIgnoreCase) && SetupGetIntField(ref context, 2, out flags) && (flags & 2) != 0) { return true; }
                    InfContext next;
                    if (!SetupFindNextMatchLineW(ref context, "AddService", out next)) { return false; }
                    context = next;
                }
            }
            finally { SetupCloseInfFile(inf); }
        }

        /// <summary>
        /// Two-call pattern: the first call with no buffer only reports the size, and any error
        /// other than 122 throws; sizes below the header or above 128 KB return false without
        /// reading.
        /// </summary>
        private static bool ReadModel(IntPtr set, ref DevInfo node, ref DriverInfo driver, out DriverDetail detail, out string id)
        {
            detail = new DriverDetail(); id = null; uint needed;
            if (!SetupDiGetDriverInfoDetailW(set, ref node, ref driver, IntPtr.Zero, 0, out needed) && Marshal.GetLastWin32Error() != 122) { throw new Win32Exception(); }
            var structSize = Marshal.SizeOf(typeof(DriverDetail));
            if (needed < (uint)structSize || needed > 131072) { return false; }
            var pointer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // The record's Size field must hold the fixed struct size, not the allocated size,
                // before the second call.
                Marshal.WriteInt32(pointer, structSize);
                if (!SetupDiGetDriverInfoDetailW(set, ref node, ref driver, pointer, needed, out needed)) { throw new Win32Exception(); }
                detail = (DriverDetail)Marshal.PtrToStructure(pointer, typeof(DriverDetail));
                // PtrToStringUni stops at the first NUL, so only the first hardware ID of the
                // trailing list is returned.
                id = Marshal.PtrToStringUni(IntPtr.Add(pointer, Marshal.OffsetOf(typeof(DriverDetail), "HardwareId").ToInt32()));
                return true;
            }
            finally { Marshal.FreeHGlobal(pointer); }
        }

        /// <summary>
        /// Compares only the INF file name, because the detail holds a full path, plus the install
        /// section and, when hardware is non-null, the first hardware ID, all case-insensitively.
        /// </summary>
        private static bool MatchesModel(IntPtr set, ref DevInfo node, ref DriverInfo driver, string inf, string section, string hardware)
        {
            DriverDetail detail; string id;
            return ReadModel(set, ref node, ref driver, out detail, out id) && string.Equals(Path.GetFileName(detail.Inf), inf, StringComparison.OrdinalIgnoreCase) && string.Equals(detail.Section, section, StringComparison.OrdinalIgnoreCase) && (hardware == null || string.Equals(id, hardware, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first compatible driver whose first hardware ID is one of the device's own
        /// IDs and whose INF installs WinUSB. On a hit the list is left built because selected
        /// belongs to it and is installed later; on a miss it is destroyed so the next search
        /// starts clean. A build failure with 0xE0000228 counts as no match, any other throws.
        /// </summary>
        private static bool CompatibleWinUsb(IntPtr set, ref DevInfo node, string[] ids, out DriverInfo selected, out string selectedInf)
        {
            if (BuildCompatibleList(set, ref node, 2))
            {
                for (uint i = 0;; i++)
                {
                    var driver = new DriverInfo { Size = Marshal.SizeOf(typeof(DriverInfo)) };
                    if (!SetupDiEnumDriverInfoW(set, ref node, 2, i, ref driver))
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error == 259) { break; }
                        throw new Win32Exception(error);
                    }
                    DriverDetail detail; string id;
                    if (ReadModel(set, ref node, ref driver, out detail, out id) && ids.Contains(id, StringComparer.OrdinalIgnoreCase) && UsesWinUsb(detail))
                    {
                        selectedInf = Path.GetFileName(detail.Inf); selected = driver; return true;
                    }
                }
                if (!SetupDiDestroyDriverInfoList(set, ref node, 2)) { throw new Win32Exception(); }
            }
            else
            {
                var error = Marshal.GetLastWin32Error();
                if (error != unchecked((int)0xE0000228)) { throw new Win32Exception(error); }
            }
            selected = new DriverInfo(); selectedInf = null;
            return false;
        }

        /// <summary>
        /// Searches in three stages: the default compatible list, then each oem*.inf in the Windows
        /// INF folder whose class GUID equals usbClass, tried alone, then the inbox winusb.inf.
        /// node is opened here and stays in set for the later install.
        /// </summary>
        private static DriverInfo WinUsbModel(IntPtr set, ref DevInfo node, string instance, out string selectedInf)
        {
            if (!SetupDiOpenDeviceInfoW(set, instance, IntPtr.Zero, 0, ref node)) { throw new Win32Exception(); }
            // Property returns the hardware ID list space-separated.
            var ids = Property(set, ref node, 1).Split(' ');
            DriverInfo selected;
            if (CompatibleWinUsb(set, ref node, ids, out selected, out selectedInf)) { return selected; }
            var original = new InstallParams { Size = Marshal.SizeOf(typeof(InstallParams)) };
            if (!SetupDiGetDeviceInstallParamsW(set, ref node, ref original)) { throw new Win32Exception(); }
            // Only the copy is changed per INF, so original stays intact to be written back before
            // the inbox fallback; on a hit inside the loop the params are left pointing at that
            // INF.
            var parameters = original;
            parameters.Flags |= SingleInf;
            var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            var usbClass = new Guid("88BAE032-5A81-49F0-BC3D-A4FF138216D6");
            foreach (var path in Directory.EnumerateFiles(windows, "oem*.inf"))
            {
                var name = new StringBuilder(256); uint needed; Guid cls;
                // INFs whose class cannot be read or differs from usbClass are skipped.
                if (!SetupDiGetINFClassW(path, out cls, name, (uint)name.Capacity, out needed) || cls != usbClass) { continue; }
                parameters.DriverPath = path;
                if (!SetupDiSetDeviceInstallParamsW(set, ref node, ref parameters)) { throw new Win32Exception(); }
                if (CompatibleWinUsb(set, ref node, ids, out selected, out selectedInf)) { return selected; }
            }
            // A vendor/provider preinstall is preferred; otherwise fall back to
            // Microsoft's inbox WinUSB INF.
            if (!SetupDiSetDeviceInstallParamsW(set, ref node, ref original)) { throw new Win32Exception(); }
            // The reported INF for the fallback is fixed as winusb.inf, the same file
            // InboxWinUsbModel searches.
            selectedInf = "winusb.inf";
            return InboxWinUsbModel(set, ref node, instance);
        }

        /// <summary>
        /// Points set-wide params at the inbox winusb.inf with excluded drivers allowed, builds a
        /// class driver list for the set, then reopens the device with InheritClassDrivers so it
        /// shares that list. Returns the first entry with section WINUSB and hardware ID
        /// USB\MS_COMP_WINUSB; running out of entries throws with 0xE0000228, the code
        /// CompatibleWinUsb treats as no match.
        /// </summary>
        private static DriverInfo InboxWinUsbModel(IntPtr set, ref DevInfo node, string instance)
        {
            var parameters = new InstallParams { Size = Marshal.SizeOf(typeof(InstallParams)) };
            if (!SetupDiGetDeviceInstallParamsW(set, IntPtr.Zero, ref parameters)) { throw new Win32Exception(); }
            parameters.Flags |= SingleInf;
            parameters.FlagsEx |= AllowExcluded;
            parameters.DriverPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "winusb.inf");
            if (!SetupDiSetDeviceInstallParamsW(set, IntPtr.Zero, ref parameters) || !SetupDiBuildDriverInfoList(set, IntPtr.Zero, ClassDrivers))
            { throw new Win32Exception(); }
            if (!SetupDiOpenDeviceInfoW(set, instance, IntPtr.Zero, InheritClassDrivers, ref node)) { throw new Win32Exception(); }
            for (uint i = 0;; i++)
            {
                var driver = new DriverInfo { Size = Marshal.SizeOf(typeof(DriverInfo)) };
                if (!SetupDiEnumDriverInfoW(set, ref node, ClassDrivers, i, ref driver))
                {
                    var error = Marshal.GetLastWin32Error();
                    throw new Win32Exception(error == 259 ? unchecked((int)0xE0000228) : error);
                }
                if (MatchesModel(set, ref node, ref driver, "winusb.inf", "WINUSB", @"USB\MS_COMP_WINUSB"))
                { return driver; }
            }
        }

        /// <summary>
        /// Rescans filtered to pair and requires exactly one result with this instance and pair;
        /// any other outcome, including two matching interfaces, throws Win32Exception 1168.
        /// </summary>
        internal static UsbPhone ExactPhone(string instance, string pair)
        {
            var match = Scan(pair);
            if (match.Count != 1 || !string.Equals(match[0].Instance, instance, StringComparison.OrdinalIgnoreCase) || !string.Equals(match[0].Pair, pair, StringComparison.OrdinalIgnoreCase)) { throw new Win32Exception(1168); }
            return match[0];
        }

        /// <summary>
        /// Returns an MTP binding as {INF file name, section}: installed=true reads InfPath and
        /// InfSection, false reads the saved OriginalMtp multi-string from the other key kind. Null
        /// when the key cannot be opened or the value is not two non-empty entries naming
        /// wpdmtp.inf or oem&lt;digits&gt;.inf, so {"oem12.inf", "MTP"} passes and {"usbvideo.inf",
        /// "X"} does not.
        /// </summary>
        private static string[] ReadOriginal(IntPtr set, ref DevInfo node, bool installed)
        {
            var key = SetupDiOpenDevRegKey(set, ref node, 1, 0, (uint)(installed ? 0x2 : 0x1), 0x20019);
            if (key == new IntPtr(-1)) { return null; }
            // SafeRegistryHandle owns the raw key handle and closes it on disposal.
            using (var handle = new SafeRegistryHandle(key, true)) using (var root = RegistryKey.FromHandle(handle))
            {
                var value = installed
                    ? new[] { root.GetValue("InfPath") as string, root.GetValue("InfSection") as string }
                    : root.GetValue(OriginalMtp) as string[];
                return value != null && value.Length == 2 && !string.IsNullOrEmpty(value[0]) && !string.IsNullOrEmpty(value[1]) && Regex.IsMatch(value[0], "^(wpdmtp|oem[0-9]+)\\.inf$", RegexOptions.IgnoreCase) ? value : null;
            }
        }

        /// <summary>
        /// Prepares the device key, then installs model; returns 0, 3010 when a reboot is pending,
        /// 1168 if the current binding cannot be recorded, or the install's Win32 error.
        /// </summary>
        private static int BindWinUsb(IntPtr set, ref DevInfo node, ref DriverInfo model, UsbPhone phone)
        {
            // Same key kind that ReadOriginal reads with installed=false, so the saved OriginalMtp
            // is what RestoreMtp later finds.
            var key = SetupDiCreateDevRegKeyW(set, ref node, 1, 0, 0x1, IntPtr.Zero, null);
            if (key == new IntPtr(-1)) { throw new Win32Exception(); }
            using (var handle = new SafeRegistryHandle(key, true)) using (var root = RegistryKey.FromHandle(handle))
            {
                // Record the current MTP driver binding so it can be restored later.
                if (phone.FileTransferReady)
                {
                    var original = ReadOriginal(set, ref node, true);
                    // A file-transfer ready phone is never switched without a saved binding to
                    // restore.
                    if (original == null) { return 1168; }
                    root.SetValue(OriginalMtp, original, RegistryValueKind.MultiString);
                }
                // Register the device interface GUID only when no valid one is present.
                var existing = root.GetValue(InterfaceGuids);
                var before = existing as string[];
                // A value of any other type, such as a plain string, stops the bind before
                // anything is installed.
                if (existing != null && before == null) { throw new InvalidDataException("Unexpected device interface registration."); }
                // added is true when there is no value or no entry parses as a GUID; {"junk"}
                // becomes {"junk", DalraRioInterface}, while a list with one valid GUID is left
                // alone.
                bool added = before == null || !before.Any(id => { Guid guid; return Guid.TryParse(id, out guid); });
                if (added) { root.SetValue(InterfaceGuids, (before ?? new string[0]).Concat(new[] { DalraRioInterface }).ToArray(), RegistryValueKind.MultiString); }
                bool reboot;
                if (InstallSelectedDriver(IntPtr.Zero, set, ref node, ref model, 0, out reboot)) { return reboot ? 3010 : 0; }
                int error = Marshal.GetLastWin32Error();
                // The value is put back only if it still equals exactly what was written, so a
                // change made during the failed install is kept; OriginalMtp stays as written.
                if (added)
                {
                    var after = root.GetValue(InterfaceGuids) as string[];
                    if (after != null && after.SequenceEqual((before ?? new string[0]).Concat(new[] { DalraRioInterface })))
                    {
                        if (before == null) { root.DeleteValue(InterfaceGuids, false); } else { root.SetValue(InterfaceGuids, before, RegistryValueKind.MultiString); }
                    }
                }
                return error;
            }
        }

        /// <summary>
        /// Switches a phone to WinUSB, or with inspect only finds the model and reports
        /// selectedInf. previous is the service the caller expects the phone to have now. Outside
        /// inspect mode an already Ready phone returns 0 at once; otherwise the result is 1168, the
        /// bind error, or the outcome of the wait.
        /// </summary>
        internal static int SetupPhone(string instance, string pair, string previous, bool inspect, out string selectedInf)
        {
            selectedInf = null;
            var phone = ExactPhone(instance, pair);
            if (!inspect && phone.Ready) { return 0; }
            // Unknown status, problem codes 22 and 14, and a service other than previous are
            // refused before any device set is created.
            if (!phone.StatusKnown || phone.Problem == 22 || phone.Problem == 14 || !string.Equals(phone.Service, previous, StringComparison.OrdinalIgnoreCase)) { return 1168; }
            var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (set == new IntPtr(-1)) { throw new Win32Exception(); }
            try
            {
                var device = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
                // Can throw; in inspect mode the method returns right after, without installing.
                var model = WinUsbModel(set, ref device, instance, out selectedInf);
                if (inspect) { return 0; }
                // The phone is looked up again after the search, which can take time, so the bind
                // acts on its current state.
                phone = ExactPhone(instance, pair);
                if (phone.Ready) { return 0; }
                if (!phone.CanRepair || !string.Equals(phone.Service, previous, StringComparison.OrdinalIgnoreCase)) { return 1168; }
                int error = BindWinUsb(set, ref device, ref model, phone);
                if (error != 0) { return error; }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            for (var attempt = 0; attempt < 48; attempt++) // 12 seconds: arrival, service binding, USB enumeration
            {
                var current = Scan(pair).FirstOrDefault(p => p.Instance.Equals(instance, StringComparison.OrdinalIgnoreCase));
                // Success needs this instance Ready and bound to WinUSB; any other service keeps
                // polling.
                if (current != null && current.Ready && string.Equals(current.Service, "WinUSB", StringComparison.OrdinalIgnoreCase)) { return 0; }
                Thread.Sleep(250);
            }
            // Arrival timeout is not success: do not optimistically persist a binding.
            return 1460;
        }

        /// <summary>
        /// True if node or a descendant within depth levels exposes at least one interface of the
        /// mtp class; an empty interface list still has size 1 for its terminating NUL, hence size
        /// &gt; 1. Depth 2 covers node, children and grandchildren.
        /// </summary>
        private static bool PortableInterface(uint node, int depth)
        {
            var id = new StringBuilder(512); var mtp = new Guid("6AC27878-A6FA-4155-BA85-F98F491D4F33"); uint size;
            if (CM_Get_Device_IDW(node, id, id.Capacity, 0) == 0 && CM_Get_Device_Interface_List_SizeW(out size, ref mtp, id.ToString(), 0) == 0 && size > 1) { return true; }
            uint child;
            // Children are visited through CM_Get_Child, then CM_Get_Sibling until it fails.
            if (depth > 0 && CM_Get_Child(out child, node, 0) == 0) { do { if (PortableInterface(child, depth - 1)) { return true; } } while (CM_Get_Sibling(out child, child, 0) == 0); }
            return false;
        }

        private static bool FileInterfaceReady(string instance)
        {
            // The device or one of its children must expose a Portable Devices interface.
            uint node;
            return CM_Locate_DevNodeW(out node, instance, 0) == 0 && PortableInterface(node, 2);
        }

        /// <summary>
        /// Reinstalls the MTP driver, preferring the binding saved by BindWinUsb and otherwise the
        /// first wpdmtp.inf MTP model. Accessories, unknown status and problem 22 give 1168; an
        /// already file-transfer ready phone gives 0, or 0x15 outside inspect mode while no
        /// portable interface is visible.
        /// </summary>
        internal static int RestoreMtp(string instance, string pair, string previous, bool inspect)
        {
            var phone = ExactPhone(instance, pair);
            if (phone.Accessory || !phone.StatusKnown || phone.Problem == 22) { return 1168; }
            if (phone.FileTransferReady)
            {
                if (!inspect && !FileInterfaceReady(instance)) { return 0x15; } // ERROR_NOT_READY
                return 0;
            }
            // From here the phone must still carry the service the caller expects.
            if (!string.Equals(phone.Service, previous, StringComparison.OrdinalIgnoreCase)) { return 1168; }
            var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (set == new IntPtr(-1)) { throw new Win32Exception(); }
            try
            {
                var device = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
                if (!SetupDiOpenDeviceInfoW(set, instance, IntPtr.Zero, 0, ref device)) { throw new Win32Exception(); }
                // Null when nothing valid was saved; then only the wpdmtp.inf fallback can be
                // chosen.
                var original = ReadOriginal(set, ref device, false);
                // Unlike CompatibleWinUsb, any build failure throws here.
                if (!BuildCompatibleList(set, ref device, 2)) { throw new Win32Exception(); }
                var selected = new DriverInfo();
                for (uint i = 0;; i++)
                {
                    var driver = new DriverInfo { Size = Marshal.SizeOf(typeof(DriverInfo)) };
                    if (!SetupDiEnumDriverInfoW(set, ref device, 2, i, ref driver))
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error == 259) { break; }
                        // Enumeration errors are returned, not thrown; the finally block still
                        // destroys the set.
                        return error;
                    }
                    // A saved-binding match ends the search, while the wpdmtp fallback only fills
                    // an empty slot; with [wpdmtp MTP, oem12 MTP] and a saved oem12, oem12 wins.
                    if (original != null && MatchesModel(set, ref device, ref driver, original[0], original[1], null)) { selected = driver; break; }
                    if (selected.Size == 0 && MatchesModel(set, ref device, ref driver, "wpdmtp.inf", "MTP", null)) { selected = driver; }
                }
                // Size still 0 means neither the saved binding nor the fallback was found.
                if (selected.Size == 0) { return unchecked((int)0xE0000228); }
                if (inspect) { return 0; }
                phone = ExactPhone(instance, pair);
                // State is rechecked after the search; if the phone became file-transfer ready
                // meanwhile, only the interface check decides the result.
                if (phone.FileTransferReady) { return FileInterfaceReady(instance) ? 0 : 0x15; }
                if (phone.Accessory || !phone.StatusKnown || phone.Problem == 22 || !string.Equals(previous, phone.Service, StringComparison.OrdinalIgnoreCase)) { return 1168; }
                bool reboot;
                if (!InstallSelectedDriver(IntPtr.Zero, set, ref device, ref selected, 0, out reboot)) { return Marshal.GetLastWin32Error(); }
                if (reboot) { return 3010; }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            // Holds only the most recent poll's scan result.
            var fileInterfaceReady = false;
            for (var attempt = 0; attempt < 48; attempt++)
            {
                var current = Scan(pair);
                fileInterfaceReady = current.Any(p => p.FileTransferReady && p.Instance.Equals(instance, StringComparison.OrdinalIgnoreCase));
                if (fileInterfaceReady && FileInterfaceReady(instance)) { return 0; }
                Thread.Sleep(250);
            }
            // After 48 polls, 0x15 when the last scan showed file-transfer ready but no portable
            // interface was found, 1460 when it did not.
            return fileInterfaceReady ? 0x15 : 1460;
        }
    }
}
