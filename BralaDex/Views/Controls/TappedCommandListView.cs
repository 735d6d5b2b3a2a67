/*
 * Turns each tap on a list item into a call of a command that XAML can bind, passing the tapped
 * item as the command parameter. The constructor hooks the ItemTapped event, and the handler runs
 * the command only when an item is present and the command accepts it.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace BralaDex.Views.Controls
{
    public class TappedCommandListView : ListView
    {
        // *********************************************************************
        // PROPERTIES

        // Bindable Property ItemTappedCommand
        public static BindableProperty ItemTappedCommandProperty = BindableProperty.Create("ItemTappedCommand", typeof(ICommand), typeof(TappedCommandListView), default(ICommand));

        // ItemTapped command
        public ICommand ItemTappedCommand
        {
            get => (ICommand)GetValue(TappedCommandListView.ItemTappedCommandProperty);
            set => SetValue(TappedCommandListView.ItemTappedCommandProperty, value);
        }

        // *********************************************************************
        // CONSTRUCTORS

        public TappedCommandListView() : base()
        {
            // Wired once per instance, so every tap goes through OnItemTapped for the life of the
            // list.
            ItemTapped += OnItemTapped;
        }

        // *********************************************************************
        // PRIVATE METHODES

        private void OnItemTapped(object p_objSender, ItemTappedEventArgs p_iteaArgs)
        {
            if (p_iteaArgs.Item != null)
            {
                // A tap is silently ignored when no command is bound or CanExecute rejects the
                // item.
                if ((ItemTappedCommand != null) && ItemTappedCommand.CanExecute(p_iteaArgs.Item))
                {
                    this.ItemTappedCommand.Execute(p_iteaArgs.Item);
                }
            }
        }
    }
}
