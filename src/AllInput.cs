using System;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Input
{
    public class AllInput
    {
        [DllImport("User32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        internal struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        public uint GetLastInputTickCount()
        {
            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            // cbSize must hold the struct size (8 bytes) before the call, or GetLastInputInfo
            // fails and dwTime stays 0.
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            GetLastInputInfo(ref lastInputInfo);

            return lastInputInfo.dwTime;
        }

        public DateTime GetLastInputTime()
        {
            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            GetLastInputInfo(ref lastInputInfo);

            // Both tick counts are milliseconds since boot, so their difference is the idle time;
            // e.g. TickCount 90000 and dwTime 85000 give a time 5 seconds before now. It is taken
            // unsigned, so it stays right once TickCount turns negative after about 24.9 days.
            return DateTime.Now.AddMilliseconds(-1 * ((uint)Environment.TickCount - lastInputInfo.dwTime));
        }
    }
}
