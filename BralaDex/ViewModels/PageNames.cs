namespace BralaDex.ViewModels
{
    /// <summary>
    /// Pages names structure.
    /// 
    /// this allow for easy definition of a page used within the app.
    /// </summary>
    public struct PageNames
    {
        /// <summary>
        /// These keys must match the keys the pages were registered under in the navigation
        /// service.
        /// </summary>
        public const string Main = "Main";
        public const string SelectInspectionGroup = "SelectInspectionGroup";
        public const string CustomerSettingsDownload = "CustomerSettingsDownload";
        public const string EditInspection = "EditInspection";
        public const string Settings = "Settings";
        public const string SendData = "SendData";
        public const string BackupRestore = "BackupRestore";
        public const string SoftwareActivation = "SoftwareActivation";
        public const string ScanTag = "ScanTag";
        public const string PoluxSettings = "PoluxSettings";
    }
}
