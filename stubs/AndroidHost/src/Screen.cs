// Stand-in for the Android device's screen and touch: starts the app's MainLauncher activity, shows the page on top as text
// and does on the main thread what a user's typed command does.
using System;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public sealed class Screen : IDisposable
    {
        public const string Help = "commands: tap N, type N text, pick N index, tab N, back, quit";

        static readonly MethodInfo s_miGetContext = typeof(BindableObject).GetMethod("GetContext", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A dialog on show: the main thread waits until the next input line answers it.</summary>
        sealed class PendingDialog
        {
            public string Kind, Title, Message, Text, Answer;
            public string[] Buttons;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }

        /// <summary>A list row, made from the list's item template.</summary>
        sealed class Row
        {
            public ListView List;
            public int Index;
            public Cell Cell;
        }

        readonly List<object> m_lstTargets = new List<object>();
        readonly Func<DialogRequest, string> m_fnAlert;
        readonly Func<Acr.UserDialogs.DialogRequest, string> m_fnUserDialog;
        Android.App.Activity m_activity;
        TabbedPage m_tpTabs;
        volatile PendingDialog m_dlgPending;
        volatile bool m_bDisposed;
        string m_strMessage;

        Screen()
        {
            m_fnAlert = r => Ask(r.Kind, r.Title, r.Message, r.Buttons, null);
            m_fnUserDialog = r => Ask(r.Kind, r.Title, r.Message, r.Buttons, r.Text);
            Dialogs.Answer = m_fnAlert;
            Acr.UserDialogs.UserDialogs.Answer = m_fnUserDialog;
        }

        /// <summary>What Android does at launch: creates the MainLauncher activity and runs its OnCreate on the main thread.</summary>
        public static Screen Start()
        {
            Type l_tActivity = FindMainLauncher();
            var l_scrScreen = new Screen();
            long l_lTimers = Timer.ActiveCount;
            l_scrScreen.Run(() =>
            {
                l_scrScreen.m_activity = (Android.App.Activity)Activator.CreateInstance(l_tActivity);
                l_scrScreen.m_activity.PerformCreate(null);
            });
            l_scrScreen.Settle(l_lTimers);
            return l_scrScreen;
        }

        /// <summary>The activity marked MainLauncher in the app's assemblies (those built on Mono.Android) beside the host.</summary>
        static Type FindMainLauncher()
        {
            foreach (string l_strFile in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                using (var l_per = new PEReader(File.OpenRead(l_strFile)))
                {
                    if (!l_per.HasMetadata)
                    {
                        continue;
                    }
                    MetadataReader l_mr = l_per.GetMetadataReader();
                    if (!l_mr.AssemblyReferences.Any(h => l_mr.GetString(l_mr.GetAssemblyReference(h).Name) == "Mono.Android"))
                    {
                        continue;
                    }
                }
                Type l_tActivity = Assembly.Load(AssemblyName.GetAssemblyName(l_strFile)).GetTypes()
                    .FirstOrDefault(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
                if (l_tActivity != null)
                {
                    return l_tActivity;
                }
            }
            throw new InvalidOperationException("No activity with MainLauncher = true.");
        }

        /// <summary>Does what the line says: answers the dialog on show, or runs a command; false at quit.</summary>
        public bool Execute(string p_strLine)
        {
            m_strMessage = null;
            long l_lTimers = Timer.ActiveCount;
            PendingDialog l_dlg = m_dlgPending;
            if (l_dlg != null)
            {
                AnswerDialog(l_dlg, p_strLine);
                Settle(l_lTimers);
                return true;
            }
            string[] l_astrWords = p_strLine.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string l_strCommand = l_astrWords.Length > 0 ? l_astrWords[0].ToLowerInvariant() : string.Empty;
            if (l_strCommand == "quit")
            {
                return false;
            }
            object l_objTarget = null;
            int l_iNumber = 0;
            if (l_astrWords.Length > 1 && int.TryParse(l_astrWords[1], out l_iNumber) && l_strCommand != "tab")
            {
                l_objTarget = l_iNumber >= 1 && l_iNumber <= m_lstTargets.Count ? m_lstTargets[l_iNumber - 1] : null;
            }
            try
            {
                if (l_strCommand == "back")
                {
                    Run(() => m_activity.OnBackPressed());
                }
                else if (l_strCommand == "tab" && m_tpTabs != null && l_iNumber >= 1 && l_iNumber <= m_tpTabs.Children.Count)
                {
                    TabbedPage l_tpTabs = m_tpTabs;
                    Run(() => l_tpTabs.CurrentPage = l_tpTabs.Children[l_iNumber - 1]);
                }
                else if (l_strCommand == "tap" && l_objTarget != null)
                {
                    Run(() => Tap(l_objTarget));
                }
                else if (l_strCommand == "type" && l_objTarget is InputView l_ivInput)
                {
                    Run(() => Type(l_ivInput, l_astrWords.Length > 2 ? l_astrWords[2] : string.Empty));
                }
                else if (l_strCommand == "pick" && l_objTarget is Picker l_pkrPicker && l_astrWords.Length > 2 && int.TryParse(l_astrWords[2], out int l_iIndex))
                {
                    Run(() => Pick(l_pkrPicker, l_iIndex));
                }
                else if (l_strCommand.Length > 0)
                {
                    m_strMessage = $"! cannot do \"{p_strLine.Trim()}\"; {Help}";
                }
            }
            catch (Exception ex)
            {
                m_strMessage = $"! {ex.GetType().Name}: {ex.Message}";
            }
            Settle(l_lTimers);
            return true;
        }

        /// <summary>The screen as text: the dialog on show, else the page on top with its elements numbered.</summary>
        public string Render()
        {
            string l_strMessage = m_strMessage == null ? string.Empty : m_strMessage + Environment.NewLine;
            string l_strPage = null;
            PendingDialog l_dlg = m_dlgPending;
            if (l_dlg == null && Run(() => l_strPage = RenderPage()))
            {
                return l_strMessage + l_strPage;
            }
            return l_strMessage + RenderDialog(l_dlg ?? m_dlgPending);
        }

        /// <summary>Waits briefly until the app has settled: a dialog shows, or the page stays the same while the app is idle
        /// (little processor time used, no work waiting for a thread) and the timers (delays, animations) that the command started have run out.</summary>
        void Settle(long p_lTimers)
        {
            string l_strLast = null;
            int l_iSame = 0;
            for (int i = 0; i < 100 && (l_iSame < 2 || Timer.ActiveCount > p_lTimers) && m_dlgPending == null; i++)
            {
                TimeSpan l_tsProcessor = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(100);
                bool l_bIdle = Process.GetCurrentProcess().TotalProcessorTime - l_tsProcessor < TimeSpan.FromMilliseconds(20) && ThreadPool.PendingWorkItemCount == 0;
                string l_strNow = Render();
                l_iSame = l_bIdle && l_strNow == l_strLast ? l_iSame + 1 : 0;
                l_strLast = l_strNow;
            }
        }

        /// <summary>Runs the action on the main thread; false when a dialog stops it (it goes on once answered).</summary>
        bool Run(Action p_action)
        {
            Exception l_exError = null;
            var l_mreDone = new ManualResetEventSlim();
            Android.App.Application.SynchronizationContext.Post(_ =>
            {
                try { p_action(); }
                catch (Exception ex) { l_exError = ex; }
                finally { l_mreDone.Set(); }
            }, null);
            while (!l_mreDone.Wait(20))
            {
                if (m_dlgPending != null)
                {
                    return false;
                }
            }
            if (l_exError != null)
            {
                ExceptionDispatchInfo.Capture(l_exError).Throw();
            }
            return true;
        }

        string Ask(string p_strKind, string p_strTitle, string p_strMessage, string[] p_astrButtons, string p_strText)
        {
            if (m_bDisposed)
            {
                return null;
            }
            var l_dlg = new PendingDialog { Kind = p_strKind, Title = p_strTitle, Message = p_strMessage, Text = p_strText, Buttons = (p_astrButtons ?? new string[0]).Where(b => b != null).ToArray() };
            m_dlgPending = l_dlg;
            // The thread that raised the dialog blocks here until Execute or Dispose sets the
            // answer. On Android the main thread keeps running while a dialog is on show, and the
            // app gets the answer later.
            l_dlg.Done.Wait();
            return l_dlg.Answer;
        }

        /// <summary>A prompt takes the line as its text (an empty line cancels); other dialogs a button's number or text.</summary>
        void AnswerDialog(PendingDialog p_dlg, string p_strLine)
        {
            string l_strLine = p_strLine?.Trim() ?? string.Empty;
            if (p_dlg.Kind == "prompt")
            {
                p_dlg.Answer = l_strLine.Length > 0 ? l_strLine : null;
            }
            else if (int.TryParse(l_strLine, out int l_iButton) && l_iButton >= 1 && l_iButton <= p_dlg.Buttons.Length)
            {
                p_dlg.Answer = p_dlg.Buttons[l_iButton - 1];
            }
            else
            {
                // A line that matches neither a button's number nor its text still closes the
                // dialog, with a null answer. On Android a dialog stays on show until a button is
                // touched or the dialog is cancelled.
                p_dlg.Answer = p_dlg.Buttons.FirstOrDefault(b => string.Equals(b, l_strLine, StringComparison.OrdinalIgnoreCase));
            }
            m_dlgPending = null;
            p_dlg.Done.Set();
        }

        static string RenderDialog(PendingDialog p_dlg)
        {
            var l_sb = new StringBuilder();
            l_sb.AppendLine($"-- {p_dlg.Kind}: {p_dlg.Title} --");
            if (!string.IsNullOrEmpty(p_dlg.Message))
            {
                l_sb.AppendLine(p_dlg.Message);
            }
            if (!string.IsNullOrEmpty(p_dlg.Text))
            {
                l_sb.AppendLine($"text: \"{p_dlg.Text}\"");
            }
            l_sb.AppendLine(string.Join("  ", p_dlg.Buttons.Select((b, i) => $"[{i + 1}] {b}")));
            l_sb.Append(p_dlg.Kind == "prompt" ? "(type the text; an empty line cancels)" : "(answer with a button's number or text)");
            return l_sb.ToString();
        }

        /// <summary>The page on top (modal stack, navigation stack, current tab) with its visible elements; on the main thread.</summary>
        string RenderPage()
        {
            m_lstTargets.Clear();
            m_tpTabs = null;
            var l_sb = new StringBuilder();
            Page l_pgeMain = FormsAppCompatActivity.CurrentApplication?.MainPage;
            Page l_pgeTop = l_pgeMain?.Navigation.ModalStack.LastOrDefault() ?? l_pgeMain;
            var l_lstTitles = new List<string>();
            string l_strTabs = null;
            while (l_pgeTop is NavigationPage || l_pgeTop is TabbedPage)
            {
                l_lstTitles.Add(TitleOf(l_pgeTop));
                if (l_pgeTop is TabbedPage l_tpTabs)
                {
                    m_tpTabs = l_tpTabs;
                    l_strTabs = "tabs: " + string.Join("  ", l_tpTabs.Children.Select((p, i) => $"[{i + 1}{(p == l_tpTabs.CurrentPage ? "*" : string.Empty)}] {TitleOf(p)}"));
                    l_pgeTop = l_tpTabs.CurrentPage;
                }
                else
                {
                    l_pgeTop = ((NavigationPage)l_pgeTop).CurrentPage;
                }
            }
            if (l_pgeTop == null)
            {
                return "(no page)";
            }
            l_lstTitles.Add(TitleOf(l_pgeTop));
            l_sb.AppendLine($"== {string.Join(" / ", l_lstTitles)} ==");
            if (l_strTabs != null)
            {
                l_sb.AppendLine(l_strTabs);
            }
            Walk(l_pgeTop, l_sb, string.Empty);
            return l_sb.ToString().TrimEnd();
        }

        static string TitleOf(Page p_pge) => string.IsNullOrEmpty(p_pge.Title) ? p_pge.GetType().Name : p_pge.Title;

        void Add(StringBuilder p_sb, string p_strIndent, object p_objTarget, string p_strKind, string p_strText)
        {
            m_lstTargets.Add(p_objTarget);
            string l_strDisabled = p_objTarget is VisualElement l_ve && !l_ve.IsEnabled ? " (disabled)" : string.Empty;
            p_sb.AppendLine($"{m_lstTargets.Count,3} {p_strIndent}{p_strKind} {p_strText}{l_strDisabled}".TrimEnd());
        }

        void Walk(Element p_el, StringBuilder p_sb, string p_strIndent, bool p_bInRow = false)
        {
            if (p_el is VisualElement l_ve && !l_ve.IsVisible)
            {
                return;
            }
            switch (p_el)
            {
                case Label l_lbl:
                    string l_strText = l_lbl.Text ?? l_lbl.FormattedText?.ToString();
                    if (!string.IsNullOrWhiteSpace(l_strText) && !p_bInRow)
                    {
                        Add(p_sb, p_strIndent, l_lbl, "label", l_strText.Replace(Environment.NewLine, " ").Replace("\n", " "));
                    }
                    return;
                case Entry l_ent:
                    Add(p_sb, p_strIndent, l_ent, "entry", $"\"{l_ent.Text}\"{(string.IsNullOrEmpty(l_ent.Text) && !string.IsNullOrEmpty(l_ent.Placeholder) ? $" ({l_ent.Placeholder})" : string.Empty)}");
                    return;
                case Editor l_edt:
                    Add(p_sb, p_strIndent, l_edt, "editor", $"\"{l_edt.Text}\"");
                    return;
                case Picker l_pkr:
                    string l_strSelected = l_pkr.SelectedIndex >= 0 && l_pkr.SelectedIndex < l_pkr.Items.Count ? l_pkr.Items[l_pkr.SelectedIndex] : string.Empty;
                    string l_strItems = l_pkr.Items.Count > 0 ? " of " + string.Join(", ", l_pkr.Items.Select((s, i) => $"[{i}] {s}")) : string.Empty;
                    Add(p_sb, p_strIndent, l_pkr, "picker", $"{l_pkr.Title} \"{l_strSelected}\"{l_strItems}".TrimStart());
                    return;
                case Switch l_swt:
                    Add(p_sb, p_strIndent, l_swt, "switch", l_swt.IsToggled ? "on" : "off");
                    return;
                case Button l_btn:
                    Add(p_sb, p_strIndent, l_btn, "button", l_btn.Text);
                    return;
                case ImageButton l_ibt:
                    if (!p_bInRow || l_ibt.Command != null)
                    {
                        Add(p_sb, p_strIndent, l_ibt, "image button", ImageName(l_ibt, ImageButton.SourceProperty, ImageButton.CommandProperty));
                    }
                    return;
                case ListView l_lv:
                    var l_lstItems = l_lv.TemplatedItems;
                    // Every templated item is listed and numbered, so a row can be tapped without
                    // scrolling to it. Android makes views only for the rows that fit on the
                    // screen.
                    for (int i = 0; i < l_lstItems.Count; i++)
                    {
                        Cell l_cell = l_lstItems[i];
                        string l_strSelectedRow = l_lv.SelectedItem != null && l_lv.SelectedItem == l_cell.BindingContext ? " (selected)" : string.Empty;
                        Add(p_sb, p_strIndent, new Row { List = l_lv, Index = i, Cell = l_cell }, "row", RowText(l_cell) + l_strSelectedRow);
                        if (l_cell is ViewCell l_vc && l_vc.View != null)
                        {
                            Walk(l_vc.View, p_sb, p_strIndent + "  ", true);
                        }
                    }
                    return;
                case View l_vw when !p_bInRow && l_vw.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    Add(p_sb, p_strIndent, l_vw, "tappable", l_vw is Image l_img ? "image " + ImageName(l_img, Image.SourceProperty, null) : l_vw.GetType().Name);
                    break;
            }
            foreach (Element l_elChild in p_el.LogicalChildren)
            {
                Walk(l_elChild, p_sb, p_strIndent, p_bInRow);
            }
        }

        /// <summary>A row's text: its cell's texts, labels and images in order.</summary>
        static string RowText(Cell p_cell)
        {
            switch (p_cell)
            {
                case TextCell l_tc:
                    return string.Join(" | ", new[] { l_tc.Text, l_tc.Detail }.Where(s => !string.IsNullOrEmpty(s)));
                case ViewCell l_vc when l_vc.View != null:
                    var l_lstTexts = new List<string>();
                    foreach (Element l_el in new[] { l_vc.View }.Concat(l_vc.View.Descendants()))
                    {
                        if (!IsShown(l_el))
                        {
                            continue;
                        }
                        if (l_el is Label l_lbl && !string.IsNullOrWhiteSpace(l_lbl.Text ?? l_lbl.FormattedText?.ToString()))
                        {
                            l_lstTexts.Add(l_lbl.Text ?? l_lbl.FormattedText.ToString());
                        }
                        else if (l_el is ImageButton l_ibt)
                        {
                            l_lstTexts.Add(ImageName(l_ibt, ImageButton.SourceProperty, null));
                        }
                        else if (l_el is Image l_img)
                        {
                            l_lstTexts.Add(ImageName(l_img, Image.SourceProperty, null));
                        }
                    }
                    return string.Join(" | ", l_lstTexts);
                default:
                    return p_cell.BindingContext?.ToString();
            }
        }

        static bool IsShown(Element p_el)
        {
            for (Element l_el = p_el; l_el != null && !(l_el is Cell); l_el = l_el.Parent)
            {
                if (l_el is VisualElement l_ve && !l_ve.IsVisible)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The name of the image that the source is made from (its binding's source or bound value), else the bound command.</summary>
        static string ImageName(VisualElement p_ve, BindableProperty p_bpSource, BindableProperty p_bpCommand)
        {
            if (BindingOf(p_ve, p_bpSource) is Binding l_bndSource)
            {
                object l_objSource = l_bndSource.Source ?? p_ve.BindingContext;
                if (l_bndSource.Path != "." && l_objSource != null)
                {
                    l_objSource = l_objSource.GetType().GetProperty(l_bndSource.Path)?.GetValue(l_objSource);
                }
                if (l_objSource is string l_strName)
                {
                    return l_strName;
                }
            }
            if (p_ve.GetValue(p_bpSource) is FileImageSource l_fisSource)
            {
                return l_fisSource.File;
            }
            if (p_bpCommand != null && BindingOf(p_ve, p_bpCommand) is Binding l_bndCommand)
            {
                return l_bndCommand.Path;
            }
            return p_ve.GetType().Name;
        }

        static BindingBase BindingOf(BindableObject p_bo, BindableProperty p_bp)
        {
            object l_objContext = s_miGetContext.Invoke(p_bo, new object[] { p_bp });
            return (BindingBase)l_objContext?.GetType().GetField("Binding").GetValue(l_objContext);
        }

        /// <summary>A touch: buttons click, switches toggle, rows and tappable views get their tap.</summary>
        void Tap(object p_objTarget)
        {
            if (p_objTarget is VisualElement l_ve && !l_ve.IsEnabled)
            {
                // A touch on a disabled view only sets this message. On Android such a touch is
                // simply ignored and nothing is reported.
                m_strMessage = "! it is disabled";
                return;
            }
            switch (p_objTarget)
            {
                case Button l_btn:
                    // SendClicked raises Clicked and runs the button's command. A finger on
                    // Android also raises Pressed before it and Released after it, so handlers of
                    // those two events never run here.
                    l_btn.SendClicked();
                    break;
                case ImageButton l_ibt:
                    l_ibt.SendClicked();
                    break;
                case Switch l_swt:
                    l_swt.IsToggled = !l_swt.IsToggled;
                    break;
                case Row l_row:
                    // A tap on a row's view that has its own tap recognizer goes to it, as on Android; else the list has the tap.
                    View l_vwRow = (l_row.Cell as ViewCell)?.View;
                    View l_vwTapped = l_vwRow == null ? null : new Element[] { l_vwRow }.Concat(l_vwRow.Descendants()).OfType<View>()
                        .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                    if (l_vwTapped != null)
                    {
                        SendTapped(l_vwTapped);
                    }
                    else
                    {
                        l_row.List.NotifyRowTapped(l_row.Index, l_row.Cell);
                    }
                    break;
                case View l_vw:
                    SendTapped(l_vw);
                    break;
            }
        }

        static void SendTapped(View p_vw)
        {
            foreach (TapGestureRecognizer l_tgr in p_vw.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            {
                l_tgr.SendTapped(p_vw);
            }
        }

        /// <summary>Typing: the text replaces the field's text, then the keyboard's done key completes it.</summary>
        static void Type(InputView p_ivInput, string p_strText)
        {
            // The whole text is set in one step, so TextChanged fires once with the final text. On
            // Android typing changes the text one character at a time.
            p_ivInput.Text = p_strText;
            (p_ivInput as Entry)?.SendCompleted();
            (p_ivInput as Editor)?.SendCompleted();
        }

        void Pick(Picker p_pkrPicker, int p_iIndex)
        {
            if (p_iIndex < -1 || p_iIndex >= p_pkrPicker.Items.Count)
            {
                m_strMessage = "! no such item";
                return;
            }
            p_pkrPicker.SelectedIndex = p_iIndex;
        }

        /// <summary>Leaves the app: a dialog still on show is cancelled and the dialogs are no longer answered here.</summary>
        public void Dispose()
        {
            m_bDisposed = true;
            if (Dialogs.Answer == m_fnAlert)
            {
                Dialogs.Answer = null;
            }
            if (Acr.UserDialogs.UserDialogs.Answer == m_fnUserDialog)
            {
                Acr.UserDialogs.UserDialogs.Answer = null;
            }
            PendingDialog l_dlg = m_dlgPending;
            if (l_dlg != null)
            {
                AnswerDialog(l_dlg, string.Empty);
            }
        }
    }
}
