/*
 * Models a line stored under a zone through ZoneID, with its inspections loaded lazily from the
 * data provider. OwnerZone and GetItem resolve IDs against the zones already held in Zone.Items,
 * so zones and their lines must be loaded first. LoadInspectionsAsync fills the Inspections
 * collection once. Adding and deleting then write to the database before they change the
 * collection.
 */
using BralaDex;
using BralaDex.Services;
using SQLite;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BralaDex.Models
{
    [Table( "Lines" )]
    public class Line : ObservableDataObject
    {
        private string m_strName = null;
        [MaxLength( 50 )]
        public string Name
        {
            get => m_strName;
            set => Set( ref m_strName, value, nameof( Name ) );
        }

        private int? m_nZoneID = null;
        public int? ZoneID
        {
            get => m_nZoneID;
            set => Set( ref m_nZoneID, value, nameof( ZoneID ) );
        }

        private Zone m_zZone = null;
        public Zone OwnerZone
        {
            get
            {
                // Caches only a zone that was found; while the lookup gives null, it is retried on
                // each read.
                if( m_zZone != null ) return m_zZone;
                m_zZone = Zone.GetItem( ZoneID );
                return m_zZone;
            }
        }

        private ObservableCollection<Inspection> m_ariInspections = null;
        [Ignore]
        public ObservableCollection<Inspection> Inspections
        {
            get => m_ariInspections;
        }

        /// <summary>
        /// Searches the lines of every zone in Zone.Items; a null ID or an unknown one gives null.
        /// </summary>
        static public Line GetItem(int? p_nLineID )
        {
            if( !p_nLineID.HasValue ) return null;

            foreach( var l_zZone in Zone.Items )
            {
                foreach( var l_lLine in l_zZone.Lines )
                {
                    if( l_lLine.ID == p_nLineID.Value ) return l_lLine;
                }
            }

            return null;
        }

        /// <summary>
        /// Only inserts the row; Zone.AddNewLineAsync is what adds the result to the zone's Lines.
        /// </summary>
        static public async Task<Line> AddItemAsync( int p_nZoneID, string p_strName )
        {
            var l_lNew = new Line();
            l_lNew.m_nZoneID = p_nZoneID;
            l_lNew.m_strName = p_strName;

            await App.Locator.DataProvider.AddAsync( l_lNew );
            l_lNew.IsLoaded = true;
            return l_lNew;
        }

        public override string ToString()
        {
            return Name;
        }

        public async Task LoadInspectionsAsync()
        {
            // Queries only while the collection is null, so repeated calls do not reload.
            if( m_ariInspections == null )
            {
                var l_ariInspectionsList = await App.Locator.DataProvider.GetInspectionsAsync( ID );
                m_ariInspections = new ObservableCollection<Inspection>( l_ariInspectionsList );

                // Flagged after the collection is built, so later edits save automatically.
                foreach( var l_iInspection in m_ariInspections )
                    l_iInspection.IsLoaded = true;
            }
        }

        public async Task<Inspection> AddNewInspectionAsync()
        {
            // Needs LoadInspectionsAsync to have created the collection first, or the Add below
            // throws.
            var l_iResult = new Inspection( this );
            await App.Locator.DataProvider.AddAsync( l_iResult );
            m_ariInspections.Add( l_iResult );
            l_iResult.IsLoaded = true;
            return l_iResult;
        }

        /// <summary>
        /// Delete a specific inspection from database and from object
        /// </summary>
        /// <param name="p_iToRemove">Inspection to be deleted</param>
        public async Task DeleteInspectionAsync(Inspection p_iToRemove)
        {
            // The database delete comes first; if it throws, the collection keeps the item.
            await p_iToRemove.DeleteAsync();
            m_ariInspections.Remove( p_iToRemove );
        }

        /// <summary>
        /// clear inspections from the object.
        /// </summary>
        public void ClearInspections()
        {
            m_ariInspections?.Clear();
        }
    }
}
