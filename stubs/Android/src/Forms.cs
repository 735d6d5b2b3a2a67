// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init gives Xamarin.Forms its platform services without a screen, and
// FormsAppCompatActivity.LoadApplication makes the app current, shows its main page and keeps the modal stack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            if (IsInitialized)
            {
                return;
            }
            // Android loads every assembly of the package; so does this, so that [assembly: Dependency] registrations are found.
            foreach (string l_strFile in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.LoadFrom(l_strFile);
                }
                catch (BadImageFormatException)
                {
                }
            }
            Device.PlatformServices = new Platform.Android.PlatformServices();
            // Fixed sizes in this stub: every page is laid out on a 360 by 640 screen at a scale
            // of 3, whatever the device.
            Device.Info = new Platform.Android.StandInDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            Platform.Android.Dialogs.Subscribe();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static Application CurrentApplication { get; private set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            CurrentApplication = application;
            application.NavigationProxy.Inner = new PlatformNavigation(application);
            PlatformNavigation.Show(application.MainPage);
            application.SendStart();
        }

        /// <summary>The back button: the page on top handles it, else the modal page closes.</summary>
        public override void OnBackPressed()
        {
            INavigation l_navigation = CurrentApplication.NavigationProxy;
            Page l_pgeTop = l_navigation.ModalStack.LastOrDefault() ?? CurrentApplication.MainPage;
            if (!l_pgeTop.SendBackButtonPressed() && l_navigation.ModalStack.Count > 0)
            {
                l_navigation.PopModalAsync();
            }
        }
    }

    /// <summary>The platform's navigation: keeps the modal stack and tells pages when they appear and disappear.</summary>
    sealed class PlatformNavigation : INavigation
    {
        readonly Application m_application;
        readonly List<Page> m_lstModal = new List<Page>();

        public PlatformNavigation(Application application) => m_application = application;

        Page Top => m_lstModal.LastOrDefault() ?? m_application.MainPage;

        static readonly PropertyInfo s_piPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>What a page renderer does when a page goes on screen: the page is live (its pending alerts run), laid
        /// out on the screen's size, and appears.</summary>
        internal static void Show(Page page)
        {
            if (page == null)
            {
                return;
            }
            Enable(page);
            page.DescendantAdded -= OnDescendantAdded;
            page.DescendantAdded += OnDescendantAdded;
            page.Layout(new Rectangle(0, 0, Device.Info.ScaledScreenSize.Width, Device.Info.ScaledScreenSize.Height));
            page.SendAppearing();
        }

        static void OnDescendantAdded(object sender, ElementEventArgs e) => Enable(e.Element);

        /// <summary>A view on screen has its renderer: it and the views in it are live, so they measure and lay out.</summary>
        static void Enable(Element element)
        {
            if (element is VisualElement l_veElement)
            {
                s_piPlatformEnabled.SetValue(l_veElement, true);
            }
            foreach (Element l_elChild in element.LogicalChildren)
            {
                Enable(l_elChild);
            }
        }

        public IReadOnlyList<Page> ModalStack => m_lstModal;
        public IReadOnlyList<Page> NavigationStack => Array.Empty<Page>();

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated)
        {
            Top?.SendDisappearing();
            m_lstModal.Add(page);
            Show(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            Page l_pgePopped = m_lstModal.LastOrDefault();
            if (l_pgePopped != null)
            {
                l_pgePopped.SendDisappearing();
                m_lstModal.RemoveAt(m_lstModal.Count - 1);
                Top?.SendAppearing();
            }
            return Task.FromResult(l_pgePopped);
        }

        /// <summary>
        /// A push goes onto the modal stack in this stub and NavigationStack stays empty, where
        /// Xamarin.Forms on Android throws an InvalidOperationException for a PushAsync outside a
        /// NavigationPage.
        /// </summary>
        public Task PushAsync(Page page) => PushModalAsync(page);
        public Task PushAsync(Page page, bool animated) => PushModalAsync(page, animated);
        public Task<Page> PopAsync() => PopModalAsync();
        public Task<Page> PopAsync(bool animated) => PopModalAsync(animated);
        public Task PopToRootAsync() => PopToRootAsync(true);

        public async Task PopToRootAsync(bool animated)
        {
            while (m_lstModal.Count > 0)
            {
                await PopModalAsync(animated);
            }
        }

        public void InsertPageBefore(Page page, Page before) => m_lstModal.Insert(m_lstModal.IndexOf(before), page);
        public void RemovePage(Page page) => m_lstModal.Remove(page);
    }

    /// <summary>What a dialog asks: an alert (Buttons: accept, cancel), an action sheet (its choices) or a prompt.</summary>
    public class DialogRequest
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Buttons { get; set; }
    }

    /// <summary>Shows the pages' alerts, action sheets and prompts: Answer gives the chosen button or the typed text
    /// (null cancels). The host answers from its screen, a test with its own answers.</summary>
    public static class Dialogs
    {
        public static Func<DialogRequest, string> Answer { get; set; }

        internal static void Subscribe()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Dialogs), "Xamarin.SendAlert", (page, args) =>
            {
                string l_strAnswer = Ask("alert", args.Title, args.Message, args.Accept, args.Cancel);
                args.SetResult(args.Accept != null && l_strAnswer == args.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Dialogs), "Xamarin.ShowActionSheet", (page, args) =>
            {
                var l_lstButtons = new List<string>();
                if (args.Destruction != null) l_lstButtons.Add(args.Destruction);
                l_lstButtons.AddRange(args.Buttons ?? Enumerable.Empty<string>());
                if (args.Cancel != null) l_lstButtons.Add(args.Cancel);
                args.SetResult(Ask("sheet", args.Title, null, l_lstButtons.ToArray()));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(typeof(Dialogs), "Xamarin.SendPrompt", (page, args) =>
            {
                args.SetResult(Ask("prompt", args.Title, args.Message, args.Accept, args.Cancel));
            });
        }

        static string Ask(string kind, string title, string message, params string[] buttons)
        {
            var l_request = new DialogRequest { Kind = kind, Title = title, Message = message, Buttons = buttons };
            return Answer?.Invoke(l_request);
        }
    }

    sealed class StandInDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    public sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// Always empty in this stub, so system styles such as the Android title and body text
        /// styles are not defined.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    sealed class StandInTicker : Ticker
    {
        Timer m_timer;

        protected override void EnableTimer()
        {
            m_timer = new Timer(_ => global::Android.App.Application.SynchronizationContext.Post(__ => SendSignals(), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            m_timer?.Dispose();
            m_timer = null;
        }
    }

    public sealed class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => SynchronizationContext.Current != global::Android.App.Application.SynchronizationContext;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub, where Android follows the system's dark or light setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => global::Android.App.Application.SynchronizationContext.Post(_ => action(), null);

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (MD5 l_md5 = MD5.Create())
            {
                return string.Concat(l_md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        /// <summary>
        /// Every named color is Color.Default in this stub, where Android looks the name up among
        /// its colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var l_client = new HttpClient())
            {
                return new MemoryStream(await l_client.GetByteArrayAsync(uri, cancellationToken));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the Android stand-in.");

        /// <summary>
        /// Only writes the address to the console in this stub, where Android opens it in another
        /// app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[open {uri}]");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer l_timer = null;
            l_timer = new Timer(_ => global::Android.App.Application.SynchronizationContext.Post(__ =>
            {
                if (!callback())
                {
                    l_timer.Dispose();
                }
            }, null), null, interval, interval);
        }

        /// <summary>
        /// Only writes to the console in this stub, where Android closes the activity.
        /// </summary>
        public void QuitApplication() => Console.WriteLine("[quit]");

        /// <summary>Without a screen a view measures as a line of text: 8 units a character, 20 high, within the constraints.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string l_strText = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? string.Empty;
            double l_dWidth = Math.Min(widthConstraint, Math.Max(40, 8 * l_strText.Length));
            double l_dHeight = Math.Min(heightConstraint, 20);
            return new SizeRequest(new Size(l_dWidth, l_dHeight));
        }
    }
}
