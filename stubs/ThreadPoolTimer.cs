// Stand-in for WinRT's Windows.System.Threading.ThreadPoolTimer, which Linux lacks: a periodic
// timer that hands its work on to System.Threading.Timer.
using System;
using System.Threading;

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        private readonly Timer timer;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            // The first call comes one period after creation, each on a thread-pool thread.
            timer = new Timer(state => handler(this), null, period, period);
        }

        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            return new ThreadPoolTimer(handler, period);
        }

        public void Cancel()
        {
            timer.Dispose();
        }
    }
}
