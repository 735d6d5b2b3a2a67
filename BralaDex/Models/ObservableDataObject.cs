/*
 * Base class for stored models, giving each an auto-increment ID and automatic saving of property
 * changes. Once IsLoaded is set, each change to a property without SQLite's Ignore attribute marks
 * the object unsaved and starts SaveAsync. BeginUpdate defers those saves until EndUpdateAsync,
 * which performs one save if any was requested. Subclasses override DoSaveActionAsync, DeleteAsync
 * and IsLoadedChanged.
 */
namespace BralaDex.Models
{
    using BralaDex;
    using System;
    using System.Reflection;
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight;
    using BralaDex.Services;
    using SQLite;

    public class ObservableDataObject : ObservableObject
    {
        private int m_nID = 0;
        [PrimaryKey, AutoIncrement, Unique]
        public int ID
        {
            get => m_nID;
            set => Set( ref m_nID, value, nameof( ID ) );
        }

        /// <summary>
        /// Starts true, so a fresh object skips saving until a tracked property change clears it.
        /// </summary>
        private bool m_bIsSaved = true;
        [Ignore]
        public bool IsSaved
        {
            get { return m_bIsSaved; }
            set { Set( ref m_bIsSaved, value, nameof( IsSaved ) ); }
        }

        private bool m_bIsLoaded = false;
        [Ignore]
        public bool IsLoaded
        {
            get => m_bIsLoaded;
            set
            {
                // Set returns true only when the value differs, so the hook runs on real changes
                // alone.
                if( Set( ref m_bIsLoaded, value, nameof( IsLoaded ) ) )
                {
                    IsLoadedChanged();
                }
            }
        }

        private bool m_bSuspendSave = false;
        private bool m_bSaveRequired = false;

        public void BeginUpdate()
        {
            m_bSuspendSave = true;
        }

        public async Task EndUpdateAsync( bool p_bDoNotSave = false )
        {
            m_bSuspendSave = false;

            // Passing true drops a pending save; the pending flag is reset either way.
            if( m_bSaveRequired && !p_bDoNotSave )
            {
                await SaveAsync();
            }

            m_bSaveRequired = false;
        }

        public async Task SaveAsync()
        {
            if( m_bSuspendSave )
            {
                m_bSaveRequired = true;
                return;
            }

            if( IsSaved )
                return;

            await DoSaveActionAsync();
        }


        public virtual async Task DeleteAsync()
        {
            await App.Locator.DataProvider.DeleteAsync( this );
        }

        public override void RaisePropertyChanged( string p_strPropertyName = null )
        {
            base.RaisePropertyChanged( p_strPropertyName );

            // Until IsLoaded is true, changes still notify bindings but never start a save.
            if( !m_bIsLoaded ) return;

            var l_piProperty = GetType().GetRuntimeProperty( p_strPropertyName );

            // IsSaved and IsLoaded carry Ignore, so setting them through this override does not
            // start another save.
            if( l_piProperty.GetCustomAttribute( typeof( IgnoreAttribute ), true ) == null )
            {
                IsSaved = false;
                // The save is started without waiting, so its exceptions are not seen by whoever
                // set the property. It is started here, so the suspend flags are read at once.
                SaveAsync();
            }
        }

        private bool HasIgnoreAttribute(PropertyInfo p_piProperty )
        {
            return p_piProperty.GetCustomAttribute( typeof( IgnoreAttribute ), true ) != null;
        }

        protected virtual async Task DoSaveActionAsync()
        {
            await App.Locator.DataProvider.SaveAsync( this );
        }

        protected virtual void IsLoadedChanged()
        {
        }
    }
}
