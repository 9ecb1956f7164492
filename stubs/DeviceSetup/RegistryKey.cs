// Stand-in for Microsoft.Win32.RegistryKey and SafeRegistryHandle, compiled into the USB setup
// helper only off Windows: Mono's RegistryKey.FromHandle throws NotImplementedException. Only the
// members UsbDevices calls are here; they call the registry functions of advapi32.dll, which the
// device-setup stand-in (devices.c) serves from its device table.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32.SafeHandles
{
    public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr key);

        protected override bool ReleaseHandle()
        {
            return RegCloseKey(handle) == 0;
        }
    }
}

namespace Microsoft.Win32
{
    public sealed class RegistryKey : IDisposable
    {
        private readonly SafeRegistryHandle handle;

        private RegistryKey(SafeRegistryHandle handle)
        {
            this.handle = handle;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueExW(SafeRegistryHandle key, string name, IntPtr reserved, out int type, byte[] data, ref int size);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueExW(SafeRegistryHandle key, string name, int reserved, int type, byte[] data, int size);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValueW(SafeRegistryHandle key, string name);

        public static RegistryKey FromHandle(SafeRegistryHandle handle)
        {
            return new RegistryKey(handle);
        }

        /// <summary>A string for REG_SZ, a string array for REG_MULTI_SZ, null when missing.</summary>
        public object GetValue(string name)
        {
            int type, size = 0;
            if (RegQueryValueExW(handle, name, IntPtr.Zero, out type, null, ref size) != 0) return null;
            byte[] data = new byte[size];
            if (RegQueryValueExW(handle, name, IntPtr.Zero, out type, data, ref size) != 0) return null;
            string text = Encoding.Unicode.GetString(data, 0, size);
            // Every type but REG_MULTI_SZ is decoded as UTF-16 text in this stub. The real
            // GetValue gives an int for REG_DWORD and a byte array for REG_BINARY.
            if (type == 7) return text.TrimEnd('\0').Split('\0').Where(part => part.Length > 0).ToArray();
            return text.TrimEnd('\0');
        }

        public void SetValue(string name, object value, RegistryValueKind kind)
        {
            string text = kind == RegistryValueKind.MultiString
                ? string.Concat(((string[])value).Select(part => part + "\0")) + "\0"
                : value + "\0";
            byte[] data = Encoding.Unicode.GetBytes(text);
            // Every kind but MultiString is written as REG_SZ in this stub. The real SetValue
            // stores DWord and Binary values in their own types.
            int error = RegSetValueExW(handle, name, 0, kind == RegistryValueKind.MultiString ? 7 : 1, data, data.Length);
            if (error != 0) throw new System.ComponentModel.Win32Exception(error);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            if (RegDeleteValueW(handle, name) != 0 && throwOnMissingValue) throw new ArgumentException("No value named " + name + ".");
        }

        public void Dispose()
        {
            handle.Dispose();
        }
    }
}
