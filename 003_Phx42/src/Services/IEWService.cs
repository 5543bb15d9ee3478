/*
 * Contract for the remote service that the app signs into using the settable UserName and
 * Password. It covers site lookups, product settings and per-unit settings, firmware lists and
 * downloads, and issue creation with log file uploads. It also handles updates to unit records
 * keyed by phx42 serial. IsLoggedIn and UserInfo are read-only state held by the implementation.
 */
using Phx42.Models;
using System;

namespace Phx42.Services
{
    public interface IEWService
    {
        string[] GetSiteIDs();

        SiteInfo[] GetSiteInfos();

        bool CheckUserPass();

        void UpdateAddress(string id, SiteInfoAddress siteAddress);

        string UserName { get; set; }

        string Password { get; set; }

        bool IsLoggedIn { get; }

        UserInfo UserInfo { get; }

        ProductSettings GetProductSettings();

        string GetPhx42ID(string phx42Serial);

        int[] SendRecentPhx42Info(Phx42LastSeen[] phx42s);

        string CreateEWSoftwareIssue( string description, string siteId);

        string CreateNewEWIssue(string phx42SerialNumber, string siteId, string[] issues, bool isIssue = true);

        /// <summary>
        /// isSoftware and issueId have defaults, so callers can pass only the serial, log type and
        /// file path.
        /// </summary>
        void CreateLogFileEntryWithUpload(string phx42Serial, LogFileType logFileType, string filePath, bool isSoftware = false, string issueId = null);
        void UploadFileToIssue(string issueId, string filepath);

        FirmwareVersion[] GetFirmwareVersions();

        /// <summary>
        /// A firmware file is requested by its id together with a checksum and comes back as raw
        /// bytes.
        /// </summary>
        byte[] GetFirmwareFile(string id, string checksum);

        /// <summary>
        /// Returns the same UnitSettings model that IUnitSettingsRepository stores locally by
        /// serial.
        /// </summary>
        UnitSettings GetUnitSettings(string phx42SerialNumber);
        void DeleteBatteryParams(string phx42Serial);

        void UpdateFirmwareVersion(string phx42Serial, string versionNumber);

        UserInfo GetUserInfo();

        /// <summary>
        /// Maps a last4mac value to a phx42 serial; UpdateMacAddress writes that pairing for a
        /// serial.
        /// </summary>
        string GetSerialNumber(string last4mac);
        void UpdateMacAddress(string phx42Serial, string last4mac);

        void UpdateNoFilterInfo(string phx42Serial, decimal vacuum);
        void UpdateNoFilterInfoWithReset(string phx42Serial, decimal vacuum);
        void UpdateLastCalDate(string phx42Serial, DateTime calDate);
        void UpdateP2InH(string phx42Serial, decimal p2InH);
        void UpdateEwIssueWithProductIssues(string issueId, int?[] productIssueIds);
        SiteInfoAddress GetSiteInfoAddress(string id);
    }
}
