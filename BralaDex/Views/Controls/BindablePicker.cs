/*
 * Keeps the base Picker's list of texts in step with a list of objects, so bindings work with the
 * objects and the picker only ever holds strings. A change of the list, of its contents, of
 * DisplayProperty or of the shown property on an item rebuilds the texts through UpdateItems,
 * which then sets the index again. A change of SelectedItem becomes an index through GetIndex, and
 * a user's pick becomes an item again through GetItem. m_bIsUpdating stops index changes made
 * while rebuilding or re-indexing from being written back into SelectedItem.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using Xamarin.Forms;

namespace BralaDex.Views.Controls
{
    /// <summary>
    /// Picker filled from any list of objects: each item is shown by its DisplayProperty (or its
    /// text when none is given), and SelectedItem is the object itself. The shown texts follow
    /// the list's changes and the items' DisplayProperty changes (e.g. a renamed zone).
    /// </summary>
    public class BindablePicker : Picker
    {
        /// <summary>
        /// Hides the base Picker's ItemsSource, so the base never gets the objects, only the texts
        /// that UpdateItems puts in Items.
        /// </summary>
        public static new readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BindablePicker), null, propertyChanged: OnItemsSourceChanged);

        /// <summary>
        /// Two-way by default, so a pick made on screen reaches the bound source without the
        /// binding asking for it.
        /// </summary>
        public static new readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(BindablePicker), null, BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

        public static readonly BindableProperty DisplayPropertyProperty = BindableProperty.Create(nameof(DisplayProperty), typeof(string), typeof(BindablePicker), null, propertyChanged: OnDisplayPropertyChanged);

        /// <summary>
        /// Set while the shown texts or the index are updated from the bound values, so the
        /// index changes made then are not written back to SelectedItem.
        /// </summary>
        private bool m_bIsUpdating = false;
        /// <summary>
        /// Items this picker has subscribed to, kept so the next rebuild can unsubscribe each one;
        /// without it, items taken out of the list would go on rebuilding the picker.
        /// </summary>
        private readonly List<INotifyPropertyChanged> m_arnpcFollowedItems = new List<INotifyPropertyChanged>();

        public new IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public new object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string DisplayProperty
        {
            get { return (string)GetValue(DisplayPropertyProperty); }
            set { SetValue(DisplayPropertyProperty, value); }
        }

        public BindablePicker()
        {
            SelectedIndexChanged += BindablePicker_SelectedIndexChanged;
        }

        private static void OnItemsSourceChanged(BindableObject p_boBindable, object p_objOldValue, object p_objNewValue)
        {
            BindablePicker l_bpPicker = (BindablePicker)p_boBindable;
            // A replaced collection is unsubscribed, so its later changes no longer rebuild this
            // picker.
            if (p_objOldValue is INotifyCollectionChanged l_inccOld)
            {
                l_inccOld.CollectionChanged -= l_bpPicker.ItemsSource_CollectionChanged;
            }
            if (p_objNewValue is INotifyCollectionChanged l_inccNew)
            {
                l_inccNew.CollectionChanged += l_bpPicker.ItemsSource_CollectionChanged;
            }
            l_bpPicker.UpdateItems();
        }

        private static void OnSelectedItemChanged(BindableObject p_boBindable, object p_objOldValue, object p_objNewValue)
        {
            ((BindablePicker)p_boBindable).UpdateSelectedIndex();
        }

        private static void OnDisplayPropertyChanged(BindableObject p_boBindable, object p_objOldValue, object p_objNewValue)
        {
            ((BindablePicker)p_boBindable).UpdateItems();
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // With no DisplayProperty the texts come from ToString, and no property change is
            // followed.
            if (DisplayProperty != null && e.PropertyName == DisplayProperty)
            {
                UpdateItems();
            }
        }

        private void BindablePicker_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Items.Clear in UpdateItems drops the index to -1 and raises this event; without the
            // guard that would write null into SelectedItem and lose the selection before
            // UpdateSelectedIndex could show it again.
            if (m_bIsUpdating)
            {
                return;
            }

            // GetItem(-1) is null, so clearing the pick also clears SelectedItem.
            SelectedItem = GetItem(SelectedIndex);
        }

        /// <summary>
        /// Rebuilds the shown texts from ItemsSource and shows the selected item again.
        /// </summary>
        private void UpdateItems()
        {
            m_bIsUpdating = true;

            foreach (INotifyPropertyChanged l_npcItem in m_arnpcFollowedItems)
            {
                l_npcItem.PropertyChanged -= Item_PropertyChanged;
            }
            m_arnpcFollowedItems.Clear();

            Items.Clear();
            if (ItemsSource != null)
            {
                foreach (object l_objItem in ItemsSource)
                {
                    // The text at position n in Items is the item at position n in ItemsSource;
                    // GetIndex and GetItem rely on this by walking the list in the same order.
                    Items.Add(GetDisplayText(l_objItem));
                    if (l_objItem is INotifyPropertyChanged l_npcItem)
                    {
                        l_npcItem.PropertyChanged += Item_PropertyChanged;
                        m_arnpcFollowedItems.Add(l_npcItem);
                    }
                }
            }

            m_bIsUpdating = false;
            // The flag is reset first because UpdateSelectedIndex sets and clears it itself.
            UpdateSelectedIndex();
        }

        private void UpdateSelectedIndex()
        {
            m_bIsUpdating = true;
            // An item not in the list gives -1, so nothing is shown, while SelectedItem keeps its
            // value because the guard blocks the write-back. For example, with three zones and the
            // second one selected, the index is 1.
            SelectedIndex = GetIndex(SelectedItem);
            m_bIsUpdating = false;
        }

        private string GetDisplayText(object p_objItem)
        {
            if (p_objItem == null)
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(DisplayProperty))
            {
                return p_objItem.ToString();
            }

            // An unknown property name gives null here, and a null value gives an empty text.
            PropertyInfo l_piDisplay = p_objItem.GetType().GetRuntimeProperty(DisplayProperty);
            return l_piDisplay?.GetValue(p_objItem)?.ToString() ?? string.Empty;
        }

        private int GetIndex(object p_objItem)
        {
            if (ItemsSource == null || p_objItem == null)
            {
                return -1;
            }

            int l_nIndex = 0;
            foreach (object l_objItem in ItemsSource)
            {
                // The static Equals uses the item's own Equals, so an equal but different object
                // also matches; among duplicates the first one wins.
                if (Equals(l_objItem, p_objItem))
                {
                    return l_nIndex;
                }
                l_nIndex++;
            }
            return -1;
        }

        private object GetItem(int p_nIndex)
        {
            if (ItemsSource == null || p_nIndex < 0)
            {
                return null;
            }

            int l_nIndex = 0;
            // The list is walked instead of indexed, so any IEnumerable works; an index past its
            // end gives null.
            foreach (object l_objItem in ItemsSource)
            {
                if (l_nIndex == p_nIndex)
                {
                    return l_objItem;
                }
                l_nIndex++;
            }
            return null;
        }
    }
}
