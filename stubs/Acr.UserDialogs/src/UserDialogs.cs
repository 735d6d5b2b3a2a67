// Stand-in for Acr.UserDialogs: the prompt and confirm dialogs, answered through Answer by the host's screen or a test.
using System;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    /// <summary>What a dialog asks: a confirm (Buttons: OK, cancel) or a prompt (Text: its starting value).</summary>
    public class DialogRequest
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Buttons { get; set; }
        public string Text { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Placeholder { get; set; }
        public int? MaxLength { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
    }

    public class PromptResult
    {
        public PromptResult(bool p_bOk, string p_strText)
        {
            Ok = p_bOk;
            Text = p_strText;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        /// <summary>Shows a dialog: gives the chosen button or the typed text; null cancels, as does a dialog nobody answers.</summary>
        public static Func<DialogRequest, string> Answer { get; set; }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            string l_strText = Answer?.Invoke(new DialogRequest { Kind = "prompt", Title = config.Title, Text = config.Text, Buttons = new[] { config.OkText, config.CancelText } });
            if (l_strText != null && config.MaxLength.HasValue && l_strText.Length > config.MaxLength.Value)
            {
                l_strText = l_strText.Substring(0, config.MaxLength.Value);
            }
            return Task.FromResult(new PromptResult(l_strText != null, l_strText ?? string.Empty));
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            okText = okText ?? "OK";
            string l_strAnswer = Answer?.Invoke(new DialogRequest { Kind = "confirm", Title = title, Message = message, Buttons = new[] { okText, cancelText ?? "Cancel" } });
            return Task.FromResult(l_strAnswer == okText);
        }
    }
}
