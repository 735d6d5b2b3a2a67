/*
 * Keeps the app-wide list of inspectors in memory, in step with the database through the data
 * provider. LoadInspectorsAsync replaces the list with stored rows, AddItemAsync inserts a row
 * before adding it to the list, and DeleteAsync removes the row before the list entry. GetItem and
 * ToString let other models and the UI find inspectors by ID and show them by name.
 */
namespace BralaDex.Models
{
    using BralaDex;
    using System;
    using System.Collections.Generic;
    using SQLite;
    using System.Threading.Tasks;
    using System.Collections.ObjectModel;

    [Table( "Inspectors" )]
    public class Inspector : ObservableDataObject
    {
        /// <summary>
        /// One shared collection; because it is observable, bound views see each add, remove and
        /// clear.
        /// </summary>
        private static ObservableCollection<Inspector> m_ariItems = new ObservableCollection<Inspector>();

        private string m_strName = null;
        [MaxLength( 50 )]
        public string Name
        {
            get { return m_strName; }
            set { Set( ref m_strName, value, nameof( Name ) ); }
        }

        /// <summary>
        /// Fill inspector collection from database.
        /// </summary>
        static public async Task LoadInspectorsAsync()
        {
            m_ariItems.Clear();

            var l_ariInspectorsList = await App.Locator.DataProvider.GetInspectorsAsync();
            foreach( var l_iInspector in l_ariInspectorsList )
            {
                // Items loaded from the database are flagged as loaded, like added ones, so edits
                // to them trigger the automatic save.
                l_iInspector.IsLoaded = true;
                m_ariItems.Add( l_iInspector );
            }
        }

        static public ObservableCollection<Inspector> Items
        {
            get { return m_ariItems; }
        }

        /// <summary>
        /// Linear search of the loaded list; a null ID, or an ID not in the list, gives null.
        /// </summary>
        static public Inspector GetItem( int? p_nInspectorID )
        {
            if( !p_nInspectorID.HasValue ) return null;

            foreach( var l_iInspector in Items )
            {
                if( l_iInspector.ID == p_nInspectorID )
                    return l_iInspector;
            }
            return null;
        }

        static public async Task<Inspector> AddItemAsync( string p_strName )
        {
            var l_iNew = new Inspector();
            // Writing the field skips Set, so no change notification fires before the row exists.
            l_iNew.m_strName = p_strName;

            await App.Locator.DataProvider.AddAsync( l_iNew );
            // Flagged only after the insert, so only later edits go through the base class's
            // automatic save.
            l_iNew.IsLoaded = true;

            m_ariItems.Add( l_iNew );

            return l_iNew;
        }

        public override string ToString()
        {
            return Name;
        }

        public override async Task DeleteAsync()
        {
            await base.DeleteAsync();
            Items.Remove( this );
        }


        public async Task<int> GetInspectionsCountAsync()
        {
            return await App.Locator.DataProvider.GetInspectorInspectionsCountAsync( ID );
        }

    }
}
