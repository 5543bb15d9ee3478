using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Phx42.Exceptions;
using Phx42.Services;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// The app's portal client against the portal stand-in on 127.0.0.1.
    /// </summary>
    public class PortalTests : IAsyncLifetime
    {
        public const string User = "tech@example.com";
        public const string Password = "Phx42&Field!";

        private Microsoft.AspNetCore.Builder.WebApplication portal;
        private string url;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            var port = FreePort();
            url = $"http://127.0.0.1:{port}";
            portal = SupportPortal.Build(port);
            await portal.StartAsync();
            Environment.SetEnvironmentVariable("PHX42_PORTAL_URL", url);
        }

        public async Task DisposeAsync() => await portal.DisposeAsync();

        private static EWService LoggedIn(string password = Password)
        {
            return new EWService { UserName = User, Password = WebUtility.UrlEncode(password) };
        }

        [Fact]
        public async Task LoginAcceptsGoodCredentialsOnlyAndSaysWhenThePortalIsDown()
        {
            var good = LoggedIn();
            Assert.True(good.CheckUserPass());
            Assert.True(good.IsLoggedIn);
            good.GetUserInfo();
            Assert.True(good.UserInfo.Phx42DiagCert);

            var wrong = LoggedIn("guess");
            Assert.False(wrong.CheckUserPass());
            Assert.False(wrong.IsLoggedIn);

            await portal.StopAsync();
            Assert.Throws<NoInternetConnectionException>(() => LoggedIn().CheckUserPass());
        }

        [Fact]
        public void UnitSettingsComeForAKnownSerialOnly()
        {
            var client = new EWService();
            var settings = client.GetUnitSettings("phx42-0002");
            Assert.Equal("phx42-0002", settings.Phx42SerialNumber);
            Assert.NotNull(settings.BatteryFuelSettingsStr);
            Assert.Throws<Exception>(() => client.GetUnitSettings("phx42-9999"));
        }

        [Fact]
        public async Task AnIssueWithUploadsShowsInALaterRead()
        {
            var client = LoggedIn();
            Assert.True(client.CheckUserPass());
            var site = client.GetSiteIDs().First();
            var log = Path.GetTempFileName();
            File.WriteAllText(log, "readings log");

            var issueId = client.CreateEWSoftwareIssue("display freezes", site);
            client.CreateLogFileEntryWithUpload("phx42-0001", LogFileType.Readings, log, true, issueId);
            client.UploadFileToIssue(issueId, log);

            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/api/issues/{issueId}");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(User + ":" + WebUtility.UrlEncode(Password))));
            var issue = JObject.Parse(await (await http.SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal("display freezes", (string)issue["Description"]);
            Assert.Equal(2, ((JArray)issue["Uploads"]).Count);
        }
    }
}
