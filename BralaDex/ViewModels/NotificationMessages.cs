/*
 * String constants naming the messenger notifications, read through the type name. Every value
 * matches its constant's name except one, so the value is what senders and receivers must share.
 */
namespace BralaDex.ViewModels
{
    /// <summary>
    /// Messages structure. containing a list of const strings for each messages sent around by messenger.
    /// 
    /// This way, messages can be created easyly in a user friendly manner
    /// </summary>
    public struct NotificationMessages
    {
        public const string AppResumed = "AppResumed";
        /// <summary>
        /// Its value is "CustomerSelectionTerminated", not its name, so a receiver that compares
        /// text must use this constant rather than the name.
        /// </summary>
        public const string DownloadCustomerSettingsTerminated = "CustomerSelectionTerminated";
        public const string ActivationCodePageClosed = "ActivationCodePageClosed";
        public const string InspectionGroupSelectionCompleted = "InspectionGroupSelectionCompleted";
        public const string InspectionEditionTerminated = "InspectionEditionTerminated";
        public const string InspectionDeleted = "InspectionDeleted";
        public const string ResetSFTPPages = "ResetSFTPPages";
        public const string CleanDataTerminated = "CleanDataTerminated";
        public const string ReloadDataRequired = "ReloadDataRequired";
        /// <summary>
        /// Started and Terminated messages form pairs, here for getting a position, taking a
        /// picture and a Polux measurement.
        /// </summary>
        public const string GetPositionStarted = "GetPositionStarted";
        public const string GetPositionTerminated = "GetPositionTerminated";
        public const string TakePictureStarted = "TakePictureStarted";
        public const string TakePictureTerminated = "TakePictureTerminated";
        public const string PoluxMeasurementStarted = "PoluxMeasurementStarted";
        public const string PoluxMeasurementTerminated = "PoluxMeasurementTerminated";
        public const string SendDataPageClosed = "SendDataPageClosed";
        public const string SettingsPageClosed = "SettingsPageClosed";
        public const string SoftwareActivationPageClosed = "SoftwareActivationPageClosed";
        public const string PoluxCodeChanged = "PoluxCodeChanged";
        public const string TagTypeChanged = "TagTypeChanged";
    }
}
