/*
 * Checks the input library against keybd_event. AllInput must report the tick of a key press as
 * the last input and measure idle time from it. InputListener must raise Detected with type All
 * once when started, once for each later input, and not at all after Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Quavilor.SecondScreen.Input;
using Xunit;

// The user32 and advapi32 stand-ins hold process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavilor.SecondScreen.Input.Tests
{
    public class InputListenerTests
    {
        [DllImport("User32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        static void PressKey()
        {
            keybd_event(0x41, 0, 0, UIntPtr.Zero);
        }

        [Fact]
        public void LastInputIsTheKeyPressAndIdleTimeCountsFromIt()
        {
            var allInput = new AllInput();

            // Environment.TickCount is cast to uint so that it compares with the unsigned
            // last-input tick on the same 32-bit scale.
            uint before = (uint)Environment.TickCount;
            PressKey();
            uint pressed = allInput.GetLastInputTickCount();
            Assert.InRange(pressed, before, (uint)Environment.TickCount);

            Thread.Sleep(500);
            TimeSpan idle = DateTime.Now - allInput.GetLastInputTime();
            // After a 500 ms sleep, DateTime.Now minus the last input time must fall between 400
            // and 1000 ms.
            Assert.InRange(idle.TotalMilliseconds, 400, 1000);
        }

        [Fact]
        public void DetectedIsRaisedOnStartAndOncePerInputUntilStop()
        {
            var events = new BlockingCollection<DetectedEventArgs>();
            var listener = new InputListener();
            listener.Detected += (sender, e) => events.Add(e);

            listener.Start();
            Assert.True(events.TryTake(out DetectedEventArgs first, 3000));
            Assert.Equal(InputType.All, first.Type);
            Assert.Equal(new AllInput().GetLastInputTickCount(), first.TickCount);
            // With no new input, a second event within 1.5 s would mean the listener reports
            // without any change.
            Assert.False(events.TryTake(out _, 1500));

            PressKey();
            uint pressed = new AllInput().GetLastInputTickCount();
            Assert.True(events.TryTake(out DetectedEventArgs second, 3000));
            Assert.Equal(InputType.All, second.Type);
            Assert.Equal(pressed, second.TickCount);
            Assert.False(events.TryTake(out _, 1500));

            listener.Stop();
            PressKey();
            Assert.False(events.TryTake(out _, 1500));
        }
    }
}
