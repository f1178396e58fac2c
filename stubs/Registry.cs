// Stand-in for the Windows registry types of Microsoft.Win32, which netstandard2.0 lacks and .NET
// on Linux only throws from. A key is a hive handle and a path below it; values are read through
// RegGetValue of the advapi32 stand-in (advapi32.c), where they are stored.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        LocalMachine = unchecked((int)0x80000002),
        Users = unchecked((int)0x80000003),
    }

    public enum RegistryView
    {
        Registry64 = 0x0100,
        Registry32 = 0x0200,
    }

    public sealed class RegistryKey : IDisposable
    {
        private const int REG_SZ = 1;
        private const int RRF_RT_ANY = 0xFFFF;

        private readonly string path;

        public SafeRegistryHandle Handle { get; private set; }

        private RegistryKey(SafeRegistryHandle handle, string path)
        {
            Handle = handle;
            this.path = path;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            // Both views see the one store of the stand-in.
            return new RegistryKey(new SafeRegistryHandle(new IntPtr((int)hKey), false), string.Empty);
        }

        public RegistryKey OpenSubKey(string name)
        {
            return new RegistryKey(Handle, path.Length == 0 ? name : path + @"\" + name);
        }

        public object GetValue(string name)
        {
            int type;
            int size = 0;
            if (RegGetValue(Handle, path, name, RRF_RT_ANY, out type, null, ref size) != 0)
            {
                return null;
            }

            byte[] data = new byte[size];
            RegGetValue(Handle, path, name, RRF_RT_ANY, out type, data, ref size);
            if (type != REG_SZ)
            {
                return data;
            }

            // Strings are stored as UTF-8 with their terminating zero.
            int length = Array.IndexOf(data, (byte)0);
            return Encoding.UTF8.GetString(data, 0, length < 0 ? data.Length : length);
        }

        public void Dispose()
        {
            // A hive handle is not owned, so there is nothing to free.
        }

        [DllImport("Advapi32.dll")]
        static extern int RegGetValue(SafeRegistryHandle hKey, string lpSubKey, string lpValue, int dwFlags,
                                      out int pdwType, byte[] pvData, ref int pcbData);
    }
}

namespace Microsoft.Win32.SafeHandles
{
    public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }
}
