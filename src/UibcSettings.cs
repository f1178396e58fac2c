/*
 * Reads and sets a one-byte per-user registry value for a device, identified by DeviceId. A byte
 * of 0xff is treated as enabled and anything else as disabled. The key path is built from the SID
 * stored under the LogonUI key in HKEY_LOCAL_MACHINE, followed by a device path under that user's
 * hive in HKEY_USERS. Reading and writing go through RegGetValue and RegSetKeyValue on a base key
 * opened in the 64-bit view on 64-bit Windows. Every public path catches and logs exceptions, so
 * failures show up as a false result or an unchanged value, never as a throw.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Input
{
    public sealed class UibcSettings
    {
        private const string LogonUIKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        private const string SelectedUserSidValueName = @"SelectedUserSID";

        public string DeviceId { get; private set; }

        /// <summary>
        /// The only way to construct an instance. DeviceId is kept as given, including null.
        /// </summary>
        public static UibcSettings Create(string deviceId)
        {
            return new UibcSettings(deviceId);
        }
        private UibcSettings(string deviceId)
        {
            DeviceId = deviceId;
        }

        /// <summary>
        /// Returns true only when the stored byte is exactly 0xff. A missing key, a failed read,
        /// another byte value or any exception all give false.
        /// </summary>
        public bool IsUibcEnabled()
        {
            Log.Write("(+) DeviceId = " + Log.MaskString(DeviceId));

            bool isUibcEnabled = false;

            try
            {
                // A null DeviceId makes Replace throw inside this call. The catch below logs it
                // and the result stays false.
                string uibcSettingsKey = GetUibcSettingsKeyPath();
                isUibcEnabled = (GetUibcRegistryValue(uibcSettingsKey) == 0xff);
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e);
            }

            Log.Write("isUibcEnabled = " + isUibcEnabled);
            return isUibcEnabled;
        }

        private string GetUibcSettingsKeyPath()
        {
            Log.Write("(+)");

            // Each '#' in DeviceId becomes a path separator, so "abc#def" gives
            // ...\Enum\SWD\abc\def#Miracast\Properties\{...}\0002. If the SID value is missing or
            // is not a string, the as-cast yields null, which concatenates as empty, so the path
            // then begins with the backslash.
            string uibcSettingsKey = (GetRegistryValue(RegistryHive.LocalMachine, LogonUIKey, SelectedUserSidValueName) as string) + @"\System\CurrentControlSet\Enum\" + @"SWD\" + DeviceId.Replace("#", "\\") + @"#Miracast\Properties\{9906dc3f-964a-42f0-be3b-3b7f00b846ad}" + @"\0002";
            Log.Write("uibcSettingsKey = " + Log.MaskString(uibcSettingsKey));

            return uibcSettingsKey;
        }

        public void EnableUibc()
        {
            Log.Write("(+)");

            SetUibc(true);
        }

        /// <summary>
        /// Writes 0xff when isEnable is true and 0x00 otherwise. Only EnableUibc calls it, so only
        /// 0xff is written by the code shown.
        /// </summary>
        private void SetUibc(bool isEnable)
        {
            Log.Write("(+) isEnable = " + isEnable);

            try
            {
                string uibcSettingsKey = GetUibcSettingsKeyPath();

                byte uibcValue = 0x00;
                if (isEnable)
                {
                    uibcValue = 0xff;
                }

                SetUibcRegistryValue(uibcSettingsKey, uibcValue);
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e);
            }
        }

        [DllImport("Advapi32.dll")]
        static extern Int32 RegGetValue(
        SafeRegistryHandle hKey,
        String lpSubKey,
        String lpValue,
        Int32 dwFlags,
        out Int32 pdwType,
        IntPtr pvData,
        out Int32 pcbData);

        [DllImport("Advapi32.dll")]
        static extern Int32 RegSetKeyValue(
        SafeRegistryHandle hKey,
        string lpSubKey,
        string lpValueName,
        uint dwType,
        IntPtr lpData,
        Int32 cbData);

        /// <summary>
        /// Returns null when the key or the value is missing, or when any exception occurs; that
        /// exception is logged here and not passed on.
        /// </summary>
        private object GetRegistryValue(RegistryHive registryHive, string subKey, string valueName)
        {
            object value = null;
            try
            {
                using (RegistryKey baseKey = OpenView(registryHive))
                using (RegistryKey key = baseKey.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        value = key.GetValue(valueName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e);
            }

            return value;
        }

        /// <summary>
        /// Reads into a one-byte unmanaged buffer. Only a result of 0 means success, and only then
        /// is the byte taken. Otherwise 0x00 is returned, which IsUibcEnabled reads as disabled.
        /// </summary>
        private byte GetUibcRegistryValue(string subKey)
        {
            byte uibcValue = 0x00;

            try
            {
                using (RegistryKey baseKey = OpenView(RegistryHive.Users))
                {
                    IntPtr buffer = Marshal.AllocHGlobal(1);
                    Int32 bufferSize = 1;
                    Int32 type;
                    // The subkey is opened relative to HKEY_USERS, so the SID at the start of the
                    // path selects the user's hive. The empty value name selects the key's default
                    // value.
                    if (RegGetValue(baseKey.Handle, subKey, String.Empty, 65535, out type, buffer, out bufferSize) == 0)
                    {
                        uibcValue = Marshal.ReadByte(buffer);
                    }
                    Log.Write("uibcValue = " + uibcValue);
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }

            return uibcValue;
        }

        /// <summary>
        /// Mirrors GetUibcRegistryValue: the byte is copied into a one-byte unmanaged buffer and
        /// written as the key's default value under HKEY_USERS. A non-zero result is logged and
        /// nothing else is done about it.
        /// </summary>
        private void SetUibcRegistryValue(string subKey, byte uibcValue)
        {
            try
            {
                using (RegistryKey baseKey = OpenView(RegistryHive.Users))
                {
                    IntPtr buffer = Marshal.AllocHGlobal(1);
                    Int32 bufferSize = 1;
                    Marshal.WriteByte(buffer, uibcValue);

                    // Writes one byte with type 0xFFFF0011; a failed write is logged with its code.
                    Int32 result = RegSetKeyValue(baseKey.Handle, subKey, String.Empty, 0xFFFF0011, buffer, bufferSize);
                    if (result != 0)
                    {
                        Log.Write("RegSetKeyValue = " + result);
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Picks the 64-bit view when the OS is 64-bit or the process runs under WOW64, where
        /// PROCESSOR_ARCHITEW6432 is set. A 32-bit process on 64-bit Windows then reads the same
        /// keys as a 64-bit one instead of the redirected 32-bit copies.
        /// </summary>
        private RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey view;
            bool isWow64 = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            if (Environment.Is64BitOperatingSystem == true || isWow64 == true)
            {
                view = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            }
            else
            {
                view = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
            }

            return view;
        }
    }
}
