using System.Threading.Tasks;

using BralaDex.Properties;

namespace BralaDex.Services
{
    /// <summary>
    /// Sevice for prompt dialogs.
    /// </summary>
    public class PromptDialogService : IPromptDialogService
    {
        /// <summary>
        /// Displays a prompt in order to let the user enter a name.
        /// </summary>
        /// <param name="p_strTitle">The title of the name prompt.</param>
        /// <param name="p_strName">The default name.</param>
        /// <returns>
        /// The task which contains the <see cref="PromptResult"/>
        /// for the name prompt as result.
        /// </returns>
        public async Task<Acr.UserDialogs.PromptResult> PromptNameAsync(string p_strTitle, string p_strName = null)
        {
            // The entered name is limited to 50 characters; the cancel and OK labels come from the
            // app resources.
            Acr.UserDialogs.PromptConfig l_pcPromptName = new Acr.UserDialogs.PromptConfig
            {
                Title = p_strTitle,
                Text = p_strName,
                MaxLength = 50,
                CancelText = Resources.Cancel,
                OkText = Resources.OK,
                Placeholder = "",
            };
               
            // The result also tells whether the user confirmed or cancelled the prompt.
            return await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(l_pcPromptName);
        }
    }
}
