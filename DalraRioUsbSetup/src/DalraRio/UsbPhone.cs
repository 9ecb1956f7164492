using System;

namespace DalraRio
{
    /// <summary>
    /// One USB interface of an Android phone as UsbDevices.Scan found it, with the driver state
    /// that the setup helper and the desktop's driver page act on.
    /// </summary>
    internal sealed class UsbPhone
    {
        internal string Instance { get; set; }
        internal string Vid { get; set; }
        internal string Pid { get; set; }
        internal string Interface { get; set; }
        internal string Name { get; set; }
        internal string Service { get; set; }
        internal bool Started { get; set; }
        internal bool Accessory { get; set; }
        internal bool SupportsTestReset { get; set; }
        internal bool WpdClass { get; set; }
        internal bool StatusKnown { get; set; }
        internal uint Problem { get; set; }
        internal string Port { get; set; }

        internal string Pair
        {
            get { return Vid + ":" + Pid; }
        }

        /// <summary>The service is a casting driver, WinUSB or libusbK.</summary>
        internal bool CompatibleDriver
        {
            get { return string.Equals(Service, "WinUSB", StringComparison.OrdinalIgnoreCase) || string.Equals(Service, "libusbK", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Started on a casting driver: nothing is left to set up.</summary>
        internal bool Ready
        {
            get { return Started && CompatibleDriver; }
        }

        /// <summary>
        /// Known and not ready, and neither disabled (problem 22) nor waiting for a restart
        /// (problem 14), so a driver install can proceed.
        /// </summary>
        internal bool CanRepair
        {
            get { return StatusKnown && !Ready && Problem != 22 && Problem != 14; }
        }

        /// <summary>Started on a Portable Devices (MTP) binding.</summary>
        internal bool FileTransferReady
        {
            get { return Started && WpdClass; }
        }

        internal string DriverVerdict
        {
            get
            {
                return Ready ? "Casting driver ready"
                    : !StatusKnown ? "Driver status unknown"
                    : Problem == 22 ? "Phone interface disabled"
                    : Problem == 14 ? "Restart required"
                    : FileTransferReady ? "File transfer driver · casting needs WinUSB"
                    : string.IsNullOrEmpty(Service) ? "No driver assigned"
                    : CompatibleDriver ? "Casting driver installed · not running"
                    : Service + " driver · casting needs WinUSB";
            }
        }

        /// <summary>The label of the next driver action, or null when there is none.</summary>
        internal string SetupAction
        {
            get { return !CanRepair ? null : CompatibleDriver ? "Repair casting driver" : "Install casting driver"; }
        }

        internal string Description
        {
            get { return Name + " (" + Pair + ")"; }
        }
    }
}
