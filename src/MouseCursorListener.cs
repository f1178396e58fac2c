/*
 * Watches the on-screen mouse pointer and reports its shape as a MouseCursorType. Start fills a
 * table from the handles of the shared system cursors, then installs a WinEvent hook for object
 * events. The hook calls Proc for every such event, and Proc acts only on cursor objects. On a
 * name change it reads the current cursor handle, maps it through the table, and raises
 * MouseCursorChanged. Stop removes the hook. The table must be loaded before the hook fires, which
 * is why Start runs LoadCursors before HookCursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Input
{
    public enum MouseCursorType
    {
        Arrow = 0,
        IBeam,
        Wait,
        Cross,
        SizeNWSE,
        SizeNESW,
        SizeWE,
        SizeNS,
        SizeAll,
        No,
        Hand,
        Help,
    }

    /// <summary>
    /// Receives notification when the screen mouse pointer shape is changed.
    /// </summary>
    /// <remarks>
    /// https://stackoverflow.com/questions/67668796/c-sharp-got-cursor-name-writes-to-clipboard
    /// </remarks>
    public sealed class MouseCursorListener
    {
        /// <summary>
        /// Raised from Proc, on the thread that installed the hook, with the mapped shape. Any
        /// pointer not in the table arrives as Arrow.
        /// </summary>
        public event EventHandler<MouseCursorType> MouseCursorChanged;

        public void Start()
        {
            Log.Write("(+)");

            LoadCursors();
            HookCursor();
        }

        public void Stop()
        {
            Log.Write("(+)");
            UnhookCursor();
        }

        private void LoadCursors()
        {
            Log.Write("(+)");

            // Handles of the shared system cursors, used as keys to name the handle reported by
            // GetCursorInfo; cleared first, so that Start can run again after Stop.
            cursors.Clear();
            cursors.Add(LoadCursor(IntPtr.Zero, 32512), MouseCursorType.Arrow);
            cursors.Add(LoadCursor(IntPtr.Zero, 32513), MouseCursorType.IBeam);
            cursors.Add(LoadCursor(IntPtr.Zero, 32514), MouseCursorType.Wait);
            cursors.Add(LoadCursor(IntPtr.Zero, 32515), MouseCursorType.Cross);
            cursors.Add(LoadCursor(IntPtr.Zero, 32642), MouseCursorType.SizeNWSE);
            cursors.Add(LoadCursor(IntPtr.Zero, 32643), MouseCursorType.SizeNESW);
            cursors.Add(LoadCursor(IntPtr.Zero, 32644), MouseCursorType.SizeWE);
            cursors.Add(LoadCursor(IntPtr.Zero, 32645), MouseCursorType.SizeNS);
            cursors.Add(LoadCursor(IntPtr.Zero, 32646), MouseCursorType.SizeAll);
            cursors.Add(LoadCursor(IntPtr.Zero, 32648), MouseCursorType.No);
            cursors.Add(LoadCursor(IntPtr.Zero, 32649), MouseCursorType.Hand);
            cursors.Add(LoadCursor(IntPtr.Zero, 32651), MouseCursorType.Help);
        }

        private void HookCursor()
        {
            Log.Write("(+)");

            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code still holds the callback pointer.
            winProc = new WinEventProc(Proc);

            // The event range runs from EVENT_OBJECT_SHOW up to EVENT_OBJECT_NAMECHANGE, so it
            // also covers EVENT_OBJECT_HIDE and the events in between. Process and thread 0 mean
            // events from all processes. Out-of-context callbacks are delivered to this thread, so
            // it needs a message loop.
            hookHandle = SetWinEventHook(
                         EVENT_OBJECT_SHOW, EVENT_OBJECT_NAMECHANGE,
                         IntPtr.Zero, winProc, 0, 0, WINEVENT_OUTOFCONTEXT);

            Log.Write("hookHandle = " + hookHandle);
        }

        private void UnhookCursor()
        {
            Log.Write("(+)");
            UnhookWinEvent(hookHandle);
        }

        /// <summary>
        /// Every event in the hooked range arrives here. Only events whose object is the cursor are
        /// handled. Show and hide are just logged, events not listed in the switch are ignored, and
        /// only a name change raises MouseCursorChanged.
        /// </summary>
        private void Proc(IntPtr hWinEventHook, int iEvent, IntPtr hWnd, int idObject,
                          int idChild, int dwEventThread, int dwmsEventTime)
        {
            var ci = new CURSORINFO();

            if (idObject == OBJID_CURSOR)
            {
                switch (iEvent)
                {
                    case EVENT_OBJECT_HIDE:
                        Log.Write("cursor hidden");
                        break;

                    case EVENT_OBJECT_SHOW:
                        Log.Write("cursor shown");
                        break;

                    case EVENT_OBJECT_NAMECHANGE:
                        // cbSize must be set to the struct size before GetCursorInfo is called.
                        ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                        // A failure is only logged. The lookup and the event still go ahead with
                        // whatever handle ci holds.
                        if (!GetCursorInfo(out ci))
                        {
                            Log.Write("GetLastWin32Error = " + Marshal.GetLastWin32Error());
                        }

                        MouseCursorType cursorType = GetMouseCursorType(ci.hCursor);
                        Log.Write("cursorType = " + cursorType);

                        MouseCursorChanged?.Invoke(this, cursorType);
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the table entry whose key is the handle. If none matches, FirstOrDefault returns a
        /// default pair whose key is IntPtr.Zero, and that maps to Arrow. A custom cursor drawn by
        /// an application therefore reports Arrow.
        /// </summary>
        private MouseCursorType GetMouseCursorType(IntPtr handle)
        {
            var cursorType = cursors.FirstOrDefault(x => x.Key == handle);
            if (cursorType.Key == IntPtr.Zero)
            {
                return MouseCursorType.Arrow;
            }

            return cursorType.Value;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetCursorInfo(out CURSORINFO pci);

        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
                                      WinEventProc lpfnWinEventProc, int idProcess, int idThread, uint dwFlags);

        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        [DllImport("user32.dll")]
        static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        /// <summary>
        /// Field order and sequential layout must match the native structure, because GetCursorInfo
        /// writes into it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            public Int32 cbSize;
            public int flags;
            public IntPtr hCursor;
            private POINT point;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// EVENT_OBJECT_HIDE lies between the two bounds passed to SetWinEventHook, so hide events
        /// reach Proc without being a bound.
        /// </summary>
        const int OBJID_CURSOR = -9; // cursor 
        const int EVENT_OBJECT_HIDE = 0x8003;
        const int EVENT_OBJECT_SHOW = 0x8002; // created/shown
        const int EVENT_OBJECT_NAMECHANGE = 0x800C;
        const int WINEVENT_OUTOFCONTEXT = 0;

        delegate void WinEventProc(IntPtr hWinEventHook, int iEvent, IntPtr hWnd, int idObject,
                                   int idChild, int dwEventThread, int dwmsEventTime);

        /// <summary>
        /// Zero until HookCursor runs. UnhookCursor passes whatever value it holds.
        /// </summary>
        private IntPtr hookHandle = IntPtr.Zero;
        /// <summary>
        /// Keyed by cursor handle. Each system cursor has its own handle, so each key is distinct
        /// and the Add calls do not collide.
        /// </summary>
        private Dictionary<IntPtr, MouseCursorType> cursors = new Dictionary<IntPtr, MouseCursorType>();
        private WinEventProc winProc;
    }
}
