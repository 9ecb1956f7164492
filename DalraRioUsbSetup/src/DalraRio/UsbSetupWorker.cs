/*
 * Command-line entry point that sends install, driver-check, MTP-restore and driver-reset commands
 * to UsbDevices and everything else with two or more arguments to UsbReconnect, turning exceptions
 * into numeric exit codes. UsbReconnect finds a scanned phone by instance ID, climbs the device
 * tree to its parent hub, confirms the hub port's vendor and product IDs and then asks the hub to
 * cycle that port. Without administrator rights, --reconnect relaunches this executable with the
 * runas verb, passing its own process ID and start time, and the elevated copy cycles only if that
 * process still matches.
 */
using System;
using System.Text;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalraRio {
	static class UsbSetupWorker {
		/// <summary>
		/// Arguments arrive as Base64 of UTF-8 text; bad Base64 throws FormatException, which Main
		/// maps to 87.
		/// </summary>
		static string Decode(string value)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(value));
		}

		static int Main(string[] args)
		{
			try
			{
				if (args.Length == 4 && (args[0] == "--install" || args[0] == "--check-driver"))
				{
					string guidance;
					// A fourth argument of "-" means an empty value and is not decoded; the first
					// argument alone selects check mode.
					int result = UsbDevices.SetupPhone(Decode(args[1]), args[2], args[3] == "-" ? "" : Decode(args[3]), args[0] == "--check-driver", out guidance);
					if (args[0] == "--check-driver" && guidance != null) Console.WriteLine(guidance);
					return result;
				}
				if (args.Length == 4 && (args[0] == "--restore-mtp" || args[0] == "--check-mtp"))
					return UsbDevices.RestoreMtp(Decode(args[1]), args[2], args[3] == "-" ? "" : Decode(args[3]), args[0] == "--check-mtp");
				if (args.Length == 3 && args[0] == "--reset-driver")
					return UsbDevices.ResetPhoneDriver(Decode(args[1]), args[2]);
				// Unknown commands fall through to Run, which rejects them itself with 2.
				if (args.Length >= 2)
					return UsbReconnect.Run(args);
				return 87;
			}
			catch (Win32Exception error) { return error.NativeErrorCode; }
			catch (UnauthorizedAccessException) { return 5; }
			catch (System.Security.SecurityException) { return 5; }
			catch (FormatException) { return 87; }
			catch (IOException) { return 13; }
			catch (ArgumentException) { return 87; }
		}
	}

	static class UsbReconnect {
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
		[DllImport("cfgmgr32.dll")]
		static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern uint CM_Get_Device_IDW(uint node, StringBuilder id, int capacity, uint flags);
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern uint CM_Get_DevNode_Registry_PropertyW(uint node, uint property, out uint type, out uint value, ref uint length, uint flags);
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern uint CM_Get_Device_Interface_List_SizeW(out uint size, ref Guid cls, string id, uint flags);
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern uint CM_Get_Device_Interface_ListW(ref Guid cls, string id, [Out] char[] buffer, uint size, uint flags);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool DeviceIoControl(SafeFileHandle hub, uint code, byte[] input, int inputSize, [Out] byte[] output, int outputSize, out int returned, IntPtr async);

		static Guid HubClass = new Guid("F18A0E88-C30C-11D0-8815-00A0C906BED8");
		const uint PortInfo = 0x00220448, CyclePort = 0x00220444;

		/// <summary>
		/// A failed lookup throws InvalidOperationException, which Run turns into 2.
		/// </summary>
		static string Id(uint node)
		{
			StringBuilder id = new StringBuilder(512);
			if (CM_Get_Device_IDW(node, id, id.Capacity, 0) != 0) throw new InvalidOperationException("USB device disappeared.");
			return id.ToString();
		}

		/// <summary>
		/// Owner is null only for inspection, and that path returns before owner is read.
		/// </summary>
		static int Cycle(string instance, Process owner, bool inspectOnly)
		{
			// SingleOrDefault throws InvalidOperationException if two phones match, so duplicates
			// end as 2.
			UsbPhone phone = UsbDevices.Scan(null).SingleOrDefault(p => p.Accessory && p.Ready && p.Instance.Equals(instance, StringComparison.OrdinalIgnoreCase));
			if (phone == null) return 2;
			uint node; if (CM_Locate_DevNodeW(out node, phone.Instance, 0) != 0) return 2;
			// A phone with an interface value is a child node, so the check and port lookup use
			// its parent.
			if (phone.Interface.Length > 0) { uint parent; if (CM_Get_Parent(out parent, node, 0) != 0) return 2; node = parent; }
			if (!Id(node).StartsWith("USB\\VID_18D1&PID_" + phone.Pid + "\\", StringComparison.OrdinalIgnoreCase)) return 2;
			uint port, type, length = 4;
			// Property 0x1D must come back as a four-byte type-4 value between 1 and 255, used as
			// the hub port number.
			if (CM_Get_DevNode_Registry_PropertyW(node, 0x1D, out type, out port, ref length, 0) != 0 || type != 4 || port == 0 || port > 255) return 2;
			uint parentNode; if (CM_Get_Parent(out parentNode, node, 0) != 0) return 2; string hubId = Id(parentNode);
			// The list is a run of null-terminated strings, so a size under 2 holds no path.
			uint count; if (CM_Get_Device_Interface_List_SizeW(out count, ref HubClass, hubId, 0) != 0 || count < 2) return 2;
			char[] names = new char[count]; if (CM_Get_Device_Interface_ListW(ref HubClass, hubId, names, count, 0) != 0) return 2;
			// Exactly one hub interface must exist, or the port number could target the wrong hub.
			string[] paths = new string(names).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries); if (paths.Length != 1) return 2;
			// Inspection opens with no access rights; cycling asks for write access, with shared
			// read/write and open-existing creation.
			using (SafeFileHandle hub = CreateFileW(paths[0], inspectOnly ? 0u : 0x40000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
				if (hub.IsInvalid) return Marshal.GetLastWin32Error();
				// The same 512-byte buffer carries the port number in and the port information
				// out.
				byte[] input = new byte[512]; BitConverter.GetBytes(port).CopyTo(input, 0);
				int returned; if (!DeviceIoControl(hub, PortInfo, input, input.Length, input, input.Length, out returned, IntPtr.Zero)) return Marshal.GetLastWin32Error();
				// Bytes 12 and 14 must equal 0x18D1 and the Pid read as hex, so a Pid of "4EE1"
				// must match 0x4EE1.
				if (returned < 18 || BitConverter.ToUInt16(input, 12) != 0x18D1 || BitConverter.ToUInt16(input, 14) != Convert.ToUInt16(phone.Pid, 16)) return 2;
				if (inspectOnly) return 0;
				// If the requesting process has exited, nothing is cycled and 1223 is returned.
				if (owner.HasExited) return 1223;
				byte[] cycle = new byte[8]; BitConverter.GetBytes(port).CopyTo(cycle, 0);
				if (!DeviceIoControl(hub, CyclePort, cycle, cycle.Length, cycle, cycle.Length, out returned, IntPtr.Zero)) return Marshal.GetLastWin32Error();
				// Returns 0 when under eight bytes come back or the second four-byte value is
				// zero, otherwise 1.
				return returned < 8 || BitConverter.ToUInt32(cycle, 4) == 0 ? 0 : 1;
			}
		}

		internal static int Run(string[] args)
		{
			try {
				string instance = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
				if (args[0] == "--inspect-port") return Cycle(instance, null, true);
				if (args[0] == "--cycle-approved" && args.Length == 4) {
					// Matching start-time ticks as well as the ID keeps a reused process ID from
					// passing; a process that is gone raises ArgumentException, giving 2.
					using (Process owner = Process.GetProcessById(Int32.Parse(args[2])))
						return owner.StartTime.ToUniversalTime().Ticks != Int64.Parse(args[3]) ? 1223 : Cycle(instance, owner, false);
				}
				if (args[0] != "--reconnect" || args.Length != 2) return 2;
				using (Process current = Process.GetCurrentProcess()) {
					using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return Cycle(instance, current, false);
					// The relaunch reuses this executable, re-encodes the instance and passes the
					// ID and UTC start ticks checked above.
					ProcessStartInfo start = new ProcessStartInfo(current.MainModule.FileName, "--cycle-approved " + Convert.ToBase64String(Encoding.UTF8.GetBytes(instance)) + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks) { Verb = "runas", UseShellExecute = true, WorkingDirectory = Environment.SystemDirectory };
					// A refused elevation surfaces as a Win32Exception whose native code is
					// returned.
					using (Process elevated = Process.Start(start)) { elevated.WaitForExit(); return elevated.ExitCode; }
				}
			}
			catch (Win32Exception error) { return error.NativeErrorCode; }
			catch (ArgumentException) { return 2; }
			catch (InvalidOperationException) { return 2; }
			catch (FormatException) { return 2; }
		}
	}
}
