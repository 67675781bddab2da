/*
 * Runs an async action on the Xamarin.Forms main thread each time a timeout elapses, using
 * Device.StartTimer for periodic ticks and a Stopwatch to measure elapsed time. OnStart begins
 * ticking, and each tick checks the stopwatch. OnSleep and OnResume pause and restart the
 * countdown, and SetStopTimer makes the next tick end the timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvleVia.Services
{
    public class TimerTaskService
    {
        /// <summary>
        /// Static, so every instance shares one stopwatch: stopping, resetting or restarting it
        /// from one instance affects all of them.
        /// </summary>
        private static readonly Stopwatch Stopwatch = new Stopwatch();

        public bool IsStarted => Stopwatch.IsRunning;
        private Func<Task> TimerActionAsync;
        // Execute action each DefaultTimespanSeconds (default 1 second)
        private int DefaultTimespanSeconds = 1;
        // Execute action after a Timespan to fit DefaultTimeoutSeconds (default 5 seconds)
        private int DefaultTimeoutSeconds = 5;
        private bool TimerContinueFiring = true;

        public TimerTaskService(Func<Task> actionAsync, int timeoutSeconds = -1, int timerTimespan = -1)
        {
            TimerActionAsync = actionAsync;
            if (timeoutSeconds > 0)
                DefaultTimeoutSeconds = timeoutSeconds;
            // The interval is only replaced when it exceeds the timeout: timeout 5 with
            // timerTimespan 3 keeps the one second tick, while timerTimespan 8 sets it to 8.
            if (timerTimespan > 0 && timerTimespan > DefaultTimeoutSeconds)
                DefaultTimespanSeconds = timerTimespan;
        }

        public void SetStopTimer()
        {
            TimerContinueFiring = false;
            Stopwatch.Stop();
        }

        public void OnStart()
        {
            if (!Stopwatch.IsRunning) Stopwatch.Start();
            TimerContinueFiring = true;

            Device.StartTimer(new TimeSpan(0, 0, DefaultTimespanSeconds), () =>
            {
                if (Stopwatch.IsRunning)
                {
                    // With the defaults, ticks come every second and the action is posted on the
                    // first tick at or past 5 seconds; the stopwatch restarts right after posting,
                    // not when the action finishes.
                    if (Stopwatch.Elapsed.TotalSeconds >= DefaultTimeoutSeconds)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Execute method as Void (Fire & Forget), on the main thread, which
                            // owns what the action binds
                            if (TimerActionAsync != null)
                                await TimerActionAsync();
                        });
                        // Restart timer
                        Stopwatch.Restart();
                    }
                }
                // Returning false makes Device.StartTimer stop calling back.
                return TimerContinueFiring;
            });
        }

        public void OnSleep()
        {
            // Reset stops and zeroes the stopwatch, so ticks skip the action until OnResume starts
            // it again, counting from zero.
            Stopwatch.Reset();
        }
        public void OnResume()
        {
            Stopwatch.Start();
        }
    }
}
