/*
 * Wraps the portal's JSON API in blocking methods that all go through Call. Call builds the
 * request, adds Basic credentials when asked or once logged in, sends on one shared HttpClient and
 * maps failures to exceptions. CheckUserPass sets IsLoggedIn, so it must succeed before other
 * calls carry credentials. Get<T> turns answers into models. Unit updates go as PATCH bodies
 * naming only the changed fields, and uploads and firmware downloads carry their bytes inside the
 * JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Phx42.Exceptions;
using Phx42.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Phx42.Services
{
    /// <summary>
    /// Client for the Customer Support Portal: each member is one HTTP call carrying JSON under
    /// {base}/api/. The base address is the PHX42_PORTAL_URL environment variable, else the
    /// portal host. Credentials go as Basic authorization (Password is already URL-encoded by the
    /// caller) on CheckUserPass and, once it succeeded, on every call.
    /// </summary>
    public class EWService : IEWService
    {
        /// <summary>
        /// Battery fuel gauge parameters of a unit: register (hex) to value (hex) dictionaries.
        /// </summary>
        public class BattFuelType
        {
            /// <summary>
            /// Filled from the same unit JSON as UnitSettings, only to pick out battParams.
            /// </summary>
            public List<Dictionary<string, string>> battParams { get; set; }
        }

        /// <summary>
        /// Static, so one client and its 30-second timeout serve every instance. A timeout surfaces
        /// as TaskCanceledException, which Call reports as no connection.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The trailing slash is trimmed so joining with "/api/" never gives a double slash.
        /// </summary>
        private readonly string baseUrl = (Environment.GetEnvironmentVariable("PHX42_PORTAL_URL") ?? "https://support.example").TrimEnd('/');

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool IsLoggedIn { get; private set; }

        public UserInfo UserInfo { get; private set; }

        /// <summary>
        /// Sends one request. An unreachable portal raises NoInternetConnectionException, refused
        /// credentials InvalidEWLoginException, any other failure an Exception with the portal's
        /// answer. Returns the parsed JSON answer, or null when there is none.
        /// </summary>
        private JToken Call(HttpMethod method, string path, object body = null, bool sendCredentials = false)
        {
            var request = new HttpRequestMessage(method, baseUrl + "/api/" + path);
            // Before a successful CheckUserPass, only the login call sends credentials.
            if (sendCredentials || IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            try
            {
                // Blocks the calling thread until the answer arrives, so a caller on the UI thread
                // waits up to the timeout.
                response = http.SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is WebException)
            {
                throw new NoInternetConnectionException();
            }

            using (response)
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Checked before the success test so that a 401 becomes a login error rather than
                // the generic exception.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new InvalidEWLoginException();
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Customer Support Portal answered {(int)response.StatusCode}: {text}");
                }
                // An empty body gives null instead of a parse error.
                return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
            }
        }

        private T Get<T>(string path) => Call(HttpMethod.Get, path).ToObject<T>();

        /// <summary>
        /// Null becomes empty. For example, "A/B 1" is sent as "A%2FB%201", which keeps an id with
        /// a slash inside one path segment.
        /// </summary>
        private static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>
        /// Only the anonymous object's properties are serialized, so each update sends just the
        /// fields it names.
        /// </summary>
        private void UpdateUnit(string phx42Serial, object values) => Call(new HttpMethod("PATCH"), "units/" + Escape(phx42Serial), values);

        public bool CheckUserPass()
        {
            // Cleared first so that a refused login also stops later calls from sending the old
            // credentials. A connection failure propagates with IsLoggedIn still false.
            IsLoggedIn = false;
            try
            {
                Call(HttpMethod.Post, "login", null, true);
            }
            catch (InvalidEWLoginException)
            {
                return false;
            }
            return IsLoggedIn = true;
        }

        /// <summary>
        /// Also keeps the answer in UserInfo.
        /// </summary>
        public UserInfo GetUserInfo() => UserInfo = Get<UserInfo>("user");

        /// <summary>
        /// Makes one sites request and keeps only the ids.
        /// </summary>
        public string[] GetSiteIDs() => GetSiteInfos().Select(s => s.SiteId).ToArray();

        public SiteInfo[] GetSiteInfos() => Get<SiteInfo[]>("sites");

        public SiteInfoAddress GetSiteInfoAddress(string id) => Get<SiteInfoAddress>($"sites/{Escape(id)}/address");

        public void UpdateAddress(string id, SiteInfoAddress siteAddress) => Call(HttpMethod.Put, $"sites/{Escape(id)}/address", siteAddress);

        public ProductSettings GetProductSettings() => Get<ProductSettings>("productsettings");

        /// <summary>
        /// The unit's battParams, when the portal has any, are kept as BatteryFuelSettingsStr.
        /// </summary>
        public UnitSettings GetUnitSettings(string phx42SerialNumber)
        {
            var unit = Call(HttpMethod.Get, "units/" + Escape(phx42SerialNumber));
            var settings = unit.ToObject<UnitSettings>();
            // The same JSON is read a second time, into BattFuelType. Serializing that again gives
            // a string of the form {"battParams":[...]}. An empty or absent list leaves
            // BatteryFuelSettingsStr as UnitSettings read it.
            var battFuel = unit.ToObject<BattFuelType>();
            if (battFuel.battParams != null && battFuel.battParams.Count > 0)
            {
                settings.BatteryFuelSettingsStr = JsonConvert.SerializeObject(battFuel);
            }
            return settings;
        }

        /// <summary>
        /// Reads the EwId field of the unit's JSON; GetSerialNumber below looks the unit up by the
        /// last4mac value instead.
        /// </summary>
        public string GetPhx42ID(string phx42Serial) => (string)Call(HttpMethod.Get, "units/" + Escape(phx42Serial))["EwId"];

        public string GetSerialNumber(string last4mac) => (string)Call(HttpMethod.Get, "units/bymac/" + Escape(last4mac))["Phx42SerialNumber"];

        public int[] SendRecentPhx42Info(Phx42LastSeen[] phx42s) => Call(HttpMethod.Post, "recentunits", phx42s).ToObject<int[]>();

        public void DeleteBatteryParams(string phx42Serial) => Call(HttpMethod.Delete, $"units/{Escape(phx42Serial)}/battparams");

        public void UpdateFirmwareVersion(string phx42Serial, string versionNumber) => UpdateUnit(phx42Serial, new { Firmware = versionNumber });

        public void UpdateMacAddress(string phx42Serial, string last4mac) => UpdateUnit(phx42Serial, new { Mac = last4mac });

        public void UpdateNoFilterInfo(string phx42Serial, decimal vacuum) => UpdateUnit(phx42Serial, new { P2InHigh = vacuum });

        public void UpdateNoFilterInfoWithReset(string phx42Serial, decimal vacuum) => UpdateUnit(phx42Serial, new { P2InHigh = vacuum, ResetP2InH = true });

        public void UpdateLastCalDate(string phx42Serial, DateTime calDate) => UpdateUnit(phx42Serial, new { DateLastCal = calDate });

        public void UpdateP2InH(string phx42Serial, decimal p2InH) => UpdateUnit(phx42Serial, new { P2InH = p2InH });

        /// <summary>
        /// Both issue creators post to the same path and return the new issue's Id field; they
        /// differ only in the fields they send.
        /// </summary>
        public string CreateEWSoftwareIssue(string description, string siteId) =>
            (string)Call(HttpMethod.Post, "issues", new { SiteId = siteId, Description = description, IsSoftware = true, IsIssue = true })["Id"];

        public string CreateNewEWIssue(string phx42SerialNumber, string siteId, string[] issues, bool isIssue = true) =>
            (string)Call(HttpMethod.Post, "issues", new { Phx42Serial = phx42SerialNumber, SiteId = siteId, Issues = issues, IsIssue = isIssue })["Id"];

        public void UpdateEwIssueWithProductIssues(string issueId, int?[] productIssueIds) => Call(HttpMethod.Put, $"issues/{Escape(issueId)}/productissues", productIssueIds);

        /// <summary>
        /// The fallback name for text is the file type plus ".log".
        /// </summary>
        public void CreateLogFileEntryWithUpload(string phx42Serial, LogFileType logFileType, string filePath, bool isSoftware = false, string issueId = null) =>
            Upload(filePath, new { Phx42Serial = phx42Serial, LogFileType = logFileType, IsSoftware = isSoftware, IssueId = issueId }, logFileType + ".log");

        public void UploadFileToIssue(string issueId, string filepath) => Upload(filepath, new { IssueId = issueId }, "upload.log");

        /// <summary>
        /// Sends the file's bytes with the entry. Callers also pass log text they hold in memory
        /// instead of a path; anything that is not an existing file goes up as that text.
        /// </summary>
        private void Upload(string filePath, object entry, string textName)
        {
            var isFile = File.Exists(filePath);
            // The entry's fields are copied into a JObject so FileName and Content can be added;
            // Json.NET writes the byte array as a base64 string.
            var upload = JObject.FromObject(entry);
            upload["FileName"] = isFile ? Path.GetFileName(filePath) : textName;
            // Text that is not a file is sent as its UTF-8 bytes, and null becomes an empty
            // upload.
            upload["Content"] = isFile ? File.ReadAllBytes(filePath) : Encoding.UTF8.GetBytes(filePath ?? "");
            Call(HttpMethod.Post, "uploads", upload);
        }

        public FirmwareVersion[] GetFirmwareVersions() => Get<FirmwareVersion[]>("firmware");

        /// <summary>
        /// The file is refused unless its SHA-256 (hex) equals the checksum.
        /// </summary>
        public byte[] GetFirmwareFile(string id, string checksum)
        {
            // The cast turns the base64 Content string back into bytes; the checksum also goes
            // along as a query value.
            var bytes = (byte[])Call(HttpMethod.Get, $"firmware/{Escape(id)}/file?checksum={Escape(checksum)}")["Content"];
            using (var sha = SHA256.Create())
            {
                // BitConverter gives hex pairs like "AB-CD", and removing the dashes gives "ABCD".
                // The compare ignores case, so a checksum in either case matches.
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Firmware {id} does not match its checksum.");
                }
            }
            return bytes;
        }
    }
}
