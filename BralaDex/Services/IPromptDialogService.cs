/*
 * Prompts for a name under a title and returns the Acr.UserDialogs prompt result.
 */
namespace BralaDex.Services
{
    using System.Threading.Tasks;
    using Acr.UserDialogs;

    public interface IPromptDialogService
    {
        Task<PromptResult> PromptNameAsync( string p_strTitle, string p_strName = null );
    }
}
