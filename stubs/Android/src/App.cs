// Stand-in for the Android host (Mono.Android): the activity, bundle, application context and main thread that the app's Android parts use.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        /// <summary>What Android does at launch: the activity's OnCreate runs on the main thread.</summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            // The app's files folder always exists on Android.
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Application.SynchronizationContext.Send(_ => OnCreate(savedInstanceState), null);
        }

        /// <summary>
        /// Empty in this stub, so going back does nothing, unlike Android, where the default closes
        /// the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
        }
    }

    public static class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();

        /// <summary>The app's main thread: work posted here runs in order on one thread.</summary>
        public static SynchronizationContext SynchronizationContext { get; } = new MainThreadContext();
    }

    sealed class MainThreadContext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> m_queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread m_thread;

        public MainThreadContext()
        {
            m_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            m_thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == m_thread;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (l_callback, l_state) in m_queue.GetConsumingEnumerable())
            {
                // An exception from queued work is only logged here and the loop goes on, unlike
                // Android, where an unhandled exception on the main thread ends the app.
                try
                {
                    l_callback(l_state);
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Warn("main", ex.ToString());
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => m_queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            Exception l_exError = null;
            using (var l_done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception ex) { l_exError = ex; }
                    finally { l_done.Set(); }
                }, null);
                l_done.Wait();
            }
            if (l_exError != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(l_exError).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

namespace Android.Content
{
    public class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        /// <summary>
        /// Read from an environment variable with a fixed fallback in this stub, where Android
        /// gives the package named in the manifest.
        /// </summary>
        public string PackageName => Environment.GetEnvironmentVariable("BRALADEX_PACKAGE_NAME") ?? "com.braladex.app";
        public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
    }

    public class ContentResolver
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        None = 0,
        Orientation = 128,
        ScreenSize = 1024,
        UiMode = 512,
        ScreenLayout = 256,
        SmallestScreenSize = 2048,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1,
    }

    public class PackageManager
    {
        /// <summary>
        /// Any package name gives an info here; Android throws for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return new PackageInfo { PackageName = packageName, VersionName = Environment.GetEnvironmentVariable("BRALADEX_PACKAGE_VERSION") ?? "1.0" };
        }
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        /// <summary>The device serial; "unknown" as on recent Android unless the setting gives one.</summary>
        public static string Serial => Environment.GetEnvironmentVariable("BRALADEX_DEVICE_SERIAL") ?? "unknown";
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                return name == AndroidId ? Environment.GetEnvironmentVariable("BRALADEX_ANDROID_ID") ?? "5b3c9e1f2a7d4c60" : null;
            }
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Warn(string tag, string msg)
        {
            // Writes to standard error instead of the Android log, and returns 0 rather than the
            // count of bytes written.
            Console.Error.WriteLine($"W/{tag}: {msg}");
            return 0;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
