using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BralaDex.Tests
{
    /// <summary>Runs test code on the app's main thread of the Android stand-in, as a user's touch would.</summary>
    public static class Ui
    {
        /// <summary>The app's data folder (LocalApplicationData) is a fresh folder for each test run.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseFreshDataFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "braladex-tests-" + Guid.NewGuid().ToString("N")));
        }

        public static void Init()
        {
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
        }

        public static void Run(Action action) => Run(() => { action(); return Task.CompletedTask; });

        public static void Run(Func<Task> action, int timeoutSeconds = 60) => Run<object>(async () => { await action(); return null; }, timeoutSeconds);

        public static T Run<T>(Func<Task<T>> action, int timeoutSeconds = 60)
        {
            Init();
            var l_tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Android.App.Application.SynchronizationContext.Post(async _ =>
            {
                try { l_tcs.SetResult(await action()); }
                catch (Exception ex) { l_tcs.SetException(ex); }
            }, null);
            if (!l_tcs.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException("The main thread did not finish in time.");
            }
            return l_tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>Waits on the main thread until the condition holds (pages update after their awaits).</summary>
        public static async Task Until(Func<bool> condition, int timeoutSeconds = 20)
        {
            DateTime l_dtEnd = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.Now > l_dtEnd)
                {
                    throw new TimeoutException("The condition was not met in time.");
                }
                await Task.Delay(20);
            }
        }
    }
}
