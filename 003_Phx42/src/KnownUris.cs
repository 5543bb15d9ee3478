/*
 * Holds navigation targets as shared string values, so callers use one spelling of each page name
 * instead of repeating literals. Most entries are a single name ending in Page.
 */
namespace Phx42
{
    public static class KnownUris
    {
        /// <summary>
        /// Unlike every other entry, this begins with a slash and chains three segments, so it is a
        /// path rather than one page name.
        /// </summary>
        public static readonly string MasterDeviceDetails = "/DeviceMasterDetailPage/NavigationPage/LimitedReadingsPage";
      
        /// <summary>
        /// The fields are static readonly rather than const, so callers read the value at run time
        /// instead of having it copied into their own compiled code.
        /// </summary>
        public static readonly string Calibrate = "CalibrationPage";
        public static readonly string SelfCheck = "SelfCheckPage";
        /// <summary>
        /// The 21 entries pair with same-named entries without the suffix (SelfCheck,
        /// DeviceDetails, Ship), giving each of those pages two distinct targets.
        /// </summary>
        public static readonly string SelfCheck21 = "SelfCheck21Page";
        public static readonly string DeviceDetails = "DeviceDetailsPage";
        public static readonly string DeviceDetails21 = "DeviceDetails21Page";
        public static readonly string AccessDetails = "AccessDetailsPage";
        public static readonly string EWLogin = "EWLoginPage";
        public static readonly string UpdateFirmware = "UpdateFirmwarePage";
        public static readonly string DeviceDiscovery = "DeviceDiscoveryPage";
        public static readonly string Ship = "ShipPage";
        public static readonly string Ship21 = "Ship21Page";
        public static readonly string Settings = "SettingsPage";
        public static readonly string SurveyComponents = "SurveyComponentsPage";
        public static readonly string NewSurvey = "NewSurveyPage";
        public static readonly string EditComponent = "EditComponentPage";
        public static readonly string LogReading = "LogReadingPage";
        public static readonly string LogReading2 = "LogReading2Page";
        public static readonly string About = "AboutPage";
        public static readonly string ImportSurvey = "ImportSurveyPage";
        public static readonly string SecretPage = "SecretPage";
        public static readonly string ReportIssue = "ReportIssuePage";
    }
}
