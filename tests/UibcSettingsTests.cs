/*
 * Checks UibcSettings against the registry. Before each test, the constructor records a selected
 * user SID under HKEY_LOCAL_MACHINE, and the tests expect a device's UIBC property under
 * HKEY_USERS below that SID. Enabling must store the single byte 0xff with the device property
 * byte type, and only that exact value reads as enabled. A null device id reads as disabled, and
 * the trace output must name the method without containing the device id or the SID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Quavilor.SecondScreen.Input;
using Xunit;

namespace Quavilor.SecondScreen.Input.Tests
{
    public class UibcSettingsTests
    {
        [DllImport("Advapi32.dll")]
        static extern int RegSetKeyValue(IntPtr hKey, string lpSubKey, string lpValueName, uint dwType, byte[] lpData, int cbData);

        [DllImport("Advapi32.dll")]
        static extern int RegGetValue(IntPtr hKey, string lpSubKey, string lpValue, int dwFlags, out uint pdwType, byte[] pvData, ref int pcbData);

        static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
        const uint DevicePropertyByteType = 0xFFFF0011;

        static string UibcKey(string deviceIdPath)
        {
            // Callers pass the device id with its '#' separators already turned into backslashes.
            // For example, DISPLAY#Other#1 arrives as DISPLAY\Other\1 and is followed by
            // #Miracast.
            return Sid + @"\System\CurrentControlSet\Enum\SWD\" + deviceIdPath + @"#Miracast\Properties\{9906dc3f-964a-42f0-be3b-3b7f00b846ad}\0002";
        }

        public UibcSettingsTests()
        {
            // Logon writes the selected user's SID on Windows.
            byte[] sid = Encoding.UTF8.GetBytes(Sid + "\0");
            RegSetKeyValue(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "SelectedUserSID", 1, sid, sid.Length);
        }

        [Fact]
        public void EnableUibcWritesTheDeviceKeyAndReadsBackEnabledWithoutLoggingIds()
        {
            const string deviceId = "DISPLAY#MiracastSink#{e3b0c442-98fc-1c14-9afb-f4c8996fb924}";
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            var settings = UibcSettings.Create(deviceId);

            // No value has been stored for this device yet, so it must first read as disabled.
            Assert.False(settings.IsUibcEnabled());
            settings.EnableUibc();
            // The listener is removed before the asserts, so only the output of Create,
            // IsUibcEnabled and EnableUibc is checked for ids.
            Trace.Listeners.Remove(listener);

            byte[] data = new byte[1];
            int size = data.Length;
            // The buffer holds one byte, and 0xFFFF is RRF_RT_ANY as in the RegistryKey class, so
            // a value of any type is accepted.
            Assert.Equal(0, RegGetValue(HKEY_USERS, UibcKey(@"DISPLAY\MiracastSink\{e3b0c442-98fc-1c14-9afb-f4c8996fb924}"), "", 0xFFFF, out uint type, data, ref size));
            Assert.Equal(0xff, data[0]);
            Assert.Equal(DevicePropertyByteType, type);
            Assert.True(settings.IsUibcEnabled());

            Assert.Contains("UibcSettings.IsUibcEnabled", log.ToString());
            Assert.DoesNotContain(deviceId, log.ToString());
            Assert.DoesNotContain(Sid, log.ToString());
        }

        [Fact]
        public void StoredValuesOtherThanOneByteFfReadAsDisabled()
        {
            RegSetKeyValue(HKEY_USERS, UibcKey(@"DISPLAY\Other\1"), "", DevicePropertyByteType, new byte[] { 0x01 }, 1);
            Assert.False(UibcSettings.Create("DISPLAY#Other#1").IsUibcEnabled());

            RegSetKeyValue(HKEY_USERS, UibcKey(@"DISPLAY\Other\2"), "", DevicePropertyByteType, new byte[] { 0xff, 0xff }, 2);
            Assert.False(UibcSettings.Create("DISPLAY#Other#2").IsUibcEnabled());
        }

        [Fact]
        public void NullDeviceIdReadsAsDisabled()
        {
            Assert.False(UibcSettings.Create(null).IsUibcEnabled());
        }
    }
}
