/*
 * Exercises the input library once by hand: it prints the last input time, starts an input
 * listener and a cursor listener that print each event, then sends a key press and two cursor
 * changes before stopping both. It then writes the selected user SID and prints whether UIBC is
 * enabled for the Miracast device id given as the single argument, before and after enabling it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Quavilor.SecondScreen.Input;

namespace Quavilor.SecondScreen.Input.Example
{
    public static class Program
    {
        [DllImport("User32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll")]
        static extern IntPtr SetCursor(IntPtr hCursor);

        [DllImport("Advapi32.dll")]
        static extern int RegSetKeyValue(IntPtr hKey, string lpSubKey, string lpValueName, uint dwType, byte[] lpData, int cbData);

        public static int Main(string[] args)
        {
            // Exactly one argument, the device id, is required; any other count prints the usage
            // line and exits with 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <Miracast device id>");
                return 2;
            }

            // Sends Trace output, and with it every Log.Write line of the library, to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            Console.WriteLine("Last input: " + new AllInput().GetLastInputTime());

            var inputListener = new InputListener();
            inputListener.Detected += (sender, e) => Console.WriteLine("Detected " + e.Type + " at tick " + e.TickCount);
            var cursorListener = new MouseCursorListener();
            cursorListener.MouseCursorChanged += (sender, type) => Console.WriteLine("Cursor " + type);
            inputListener.Start();
            cursorListener.Start();

            Thread.Sleep(1500);
            Console.WriteLine("Pressing a key");
            keybd_event(0x41, 0, 0, UIntPtr.Zero);
            // These are the cursor ids the cursor tests name IDC_HAND and IDC_IBEAM, set in that
            // order.
            SetCursor(LoadCursor(IntPtr.Zero, 32649));
            SetCursor(LoadCursor(IntPtr.Zero, 32513));
            Thread.Sleep(1500);

            cursorListener.Stop();
            inputListener.Stop();

            // On Windows, logon writes the selected user's SID; here a made-up one stands in for it.
            byte[] sid = Encoding.UTF8.GetBytes("S-1-5-21-1111111111-2222222222-3333333333-1001\0");
            // 0x80000002 is the value of RegistryHive.LocalMachine, and type 1 is REG_SZ. The
            // bytes keep the terminating zero at which RegistryKey.GetValue cuts the string.
            RegSetKeyValue(new IntPtr(unchecked((int)0x80000002)), @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI",
                           "SelectedUserSID", 1, sid, sid.Length);

            var uibcSettings = UibcSettings.Create(args[0]);
            Console.WriteLine("UIBC enabled: " + uibcSettings.IsUibcEnabled());
            uibcSettings.EnableUibc();
            Console.WriteLine("UIBC enabled: " + uibcSettings.IsUibcEnabled());
            return 0;
        }
    }
}
