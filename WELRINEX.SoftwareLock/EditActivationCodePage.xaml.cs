/*
 * Modal page for typing an activation code, bound to the shared CopyProtection instance. Each edit
 * is uppercased and submitted for checking. Both buttons close the page and raise OnClosed, and
 * the back button is blocked, so the buttons are the only way out.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WELRINEX.SoftwareLock
{
	public partial class EditActivationCodePage : ContentPage
	{
		public EditActivationCodePage()
		{
			InitializeComponent ();

			BindingContext = CopyProtection.Current;
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
		}

		#region Events

		private async void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
			((Entry)sender).Text = e.NewTextValue.ToUpper();

			await UpdateActivationCode(sender);
		}
		private async void ButtonOK_Clicked(object sender, EventArgs e)
		{
			await Navigation.PopModalAsync();
			OnClosed?.Invoke(this, EventArgs.Empty);
		}
		private async void ButtonCancel_Clicked(object sender, EventArgs e)
		{
			await Navigation.PopModalAsync();
			OnClosed?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region Private methods

		private async Task UpdateActivationCode(object p_objSender)
		{
			var l_cptCopyProtection = BindingContext as CopyProtection;
			var l_focEntry = p_objSender as Entry;
			// The 2000 ms wait marks the status Pending, and any newer keystroke during it makes
			// this call return without applying its code.
			await l_cptCopyProtection.TrySetActivationCodeAsync(l_focEntry.Text, 2000);
		}

		#endregion
		
		#region Overriden

		protected override bool OnBackButtonPressed()
		{
			// Returning true cancels back navigation.
			return true;
		}

		#endregion

		#region Events

		internal event EventHandler OnClosed;
		
		#endregion
	}
}
