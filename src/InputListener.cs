/*
 * Polls the time of the last user input about once a second and raises Detected whenever that time
 * changes. Start creates an AllInput and a periodic thread-pool timer, so Detected is raised on a
 * thread-pool thread rather than the caller's. Stop cancels the timer. Each event reports
 * InputType.All with the system's last-input tick.
 */
using System;
using Windows.System.Threading;

namespace Quavilor.SecondScreen.Input
{
    public class InputListener
    {
        ThreadPoolTimer allInputTimer = null;
        /// <summary>
        /// Starts at 0, so the first poll raises Detected unless the last-input tick is itself 0.
        /// </summary>
        ulong previousInputTickCount = 0;

        public event EventHandler<DetectedEventArgs> Detected;

        AllInput allInput;

        public void Start()
        {
            allInput = new AllInput();

            allInputTimer = ThreadPoolTimer.CreatePeriodicTimer(
                (timer) =>
                {
                    uint newInputTickCount = allInput.GetLastInputTickCount();
                    // A new tick means input happened since the previous poll. Several inputs
                    // within one second give one event.
                    if (previousInputTickCount != newInputTickCount)
                    {
                        Detected?.Invoke(this, new DetectedEventArgs(InputType.All, newInputTickCount));
                        previousInputTickCount = newInputTickCount;
                    }
                },
                TimeSpan.FromSeconds(1));
        }

        public void Stop()
        {
            allInputTimer?.Cancel();
        }

        void KeyboardInput_Pressed(object sender, EventArgs e)
        {
            Detected?.Invoke(this, new DetectedEventArgs(InputType.Keyboard, (uint)Environment.TickCount));
        }

        void MouseInput_Moved(object sender, EventArgs e)
        {
            Detected?.Invoke(this, new DetectedEventArgs(InputType.Mouse, (uint)Environment.TickCount));
        }
    }
}
