using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views.Extensions
{
    /// <summary>
    /// Markup extension giving the text of a key of the application resources; it reads nothing
    /// from the service provider, so code may call it with none.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class Localization : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return Properties.Resources.ResourceManager.GetString(Text, Properties.Resources.Culture);
        }
    }
}
