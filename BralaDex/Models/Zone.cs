/*
 * Keeps the app-wide list of zones in memory, each with its lines, in step with the database
 * through the data provider. LoadZonesAsync adds the stored zones and then queries each zone's
 * lines; Line.GetItem and Line.OwnerZone search this list. Adding and deleting zones and lines
 * write to the database first and then update the in-memory collections. ClearItems empties the
 * inspection lists of every line before it drops the zones.
 */
using BralaDex;
using BralaDex.Services;
using SQLite;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BralaDex.Models
{
    [Table( "Zones" )]
    public class Zone : ObservableDataObject
    {
        static private ObservableCollection<Zone> m_arzItems = new ObservableCollection<Zone>();

        /// <summary>
        /// Fill zone collection from database.
        /// </summary>
        static public async Task LoadZonesAsync()
        {
            //fill zones
            var l_arzZonesList = await App.Locator.DataProvider.GetZonesAsync();
            // Appends to Items without clearing it first.
            foreach( var l_zZone in l_arzZonesList )
            {
                m_arzItems.Add( l_zZone );
            }

            //fill lines
            foreach( var l_zCurrent in m_arzItems )
            {
                var l_arlLinesList = await App.Locator.DataProvider.GetLinesAsync( l_zCurrent.ID );
                // Written to the field directly, since Lines has no setter.
                l_zCurrent.m_arlLines = new ObservableCollection<Line>( l_arlLinesList );
            }
        }

        static public ObservableCollection<Zone> Items
        {
            get { return m_arzItems; }
        }

        private string m_strName = null;
        [MaxLength( 50 )]
        public string Name
        {
            get { return m_strName; }
            set { Set( ref m_strName, value, nameof( Name ) ); }
        }

        private ObservableCollection<Line> m_arlLines = null;
        [Ignore]
        public ObservableCollection<Line> Lines
        {
            get => m_arlLines;
        }

        /// <summary>
        /// clear lines from database objects.
        /// </summary>
        static public void ClearItems()
        {
            // Empties each line's inspections first; the line lists stay with the zone objects,
            // which are then dropped from Items.
            foreach( var l_zCurrent in Items )
            {
                l_zCurrent.ClearLines();
            }
            Items.Clear();
        }

        static public async Task<Zone> AddItemAsync( string p_strName )
        {
            var l_zNew = new Zone();
            l_zNew.m_strName = p_strName;

            await App.Locator.DataProvider.AddAsync( l_zNew );
            // Gets an empty lines list at once, so AddNewLineAsync and GetLine work without a
            // load.
            l_zNew.m_arlLines = new ObservableCollection<Line>();

            /*zone is fully loaded when created, we dont need to reload lines, so this must be set to true*/
            l_zNew.IsLoaded = true;

            m_arzItems.Add( l_zNew );

            return l_zNew;
        }

        static public Zone GetItem( int? p_nZoneID )
        {
            if( !p_nZoneID.HasValue ) return null;

            foreach( var l_zZone in Items )
            {
                if( l_zZone.ID == p_nZoneID ) return l_zZone;
            }
            return null;
        }

        public override string ToString()
        {
            return Name;
        }

        public override async Task DeleteAsync()
        {
            // Deletes by ID through DeleteZoneAsync rather than the base DeleteAsync; the list
            // entry is removed only after that completes.
            await App.Locator.DataProvider.DeleteZoneAsync( ID );
            Items.Remove( this );
        }

        public async Task<int> GetInspectionsCountAsync()
        {
            return await App.Locator.DataProvider.GetZoneInspectionsCountAsync( ID );
        }

        /// <summary>
        /// Searches only this zone's lines; a null ID, or one not found here, gives null.
        /// </summary>
        public Line GetLine( int? p_nLineID )
        {
            if( !p_nLineID.HasValue ) return null;

            foreach( var l_lLine in Lines )
            {
                if( l_lLine.ID == p_nLineID ) return l_lLine;
            }
            return null;
        }

        public async Task<Line> AddNewLineAsync( string p_strName )
        {
            // Line.AddItemAsync only stores the row, so the line is added to this zone's list
            // here.
            var l_lNew = await Line.AddItemAsync( ID, p_strName );
            Lines.Add(l_lNew);
            return l_lNew;
        }

        /// <summary>
        /// clear lines from the object.  
        /// </summary>
        private void ClearLines()
        {
            // The line objects remain; only their inspection collections are emptied.
            foreach( var l_lCurrent in m_arlLines )
            {
                l_lCurrent.ClearInspections();
            }
        }

        /// <summary>
        /// Delete a specific line from database and from object
        /// </summary>
        public async Task DeleteLineAsync(Line p_lToRemove)
        {
            await App.Locator.DataProvider.DeleteLineAsync(p_lToRemove.ID);
            // Removed from the database by ID first; the null-conditional skips the list when no
            // lines collection exists.
            m_arlLines?.Remove(p_lToRemove);
        }
    }
}
