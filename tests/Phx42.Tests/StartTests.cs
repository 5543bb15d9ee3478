/*
 * Checks that the app, started through RunningApp, opens on the device discovery page and lists
 * each of the six simulated analyzers by serial.
 */
using Xunit;

namespace Phx42.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheLauncherStartsTheAppOnTheDiscoveryPageListingTheSimulatedAnalyzers()
        {
            var screen = RunningApp.Home();
            Assert.Contains("=== DeviceDiscoveryPage ===", screen);
            foreach (var unit in new[] { "phx42-0001", "phx42-0004", "phx42-6050", "phx42-NewSerial0001", "phx21-1000", "phx42-SIM10" })
            {
                Assert.Contains(unit, screen);
            }
        }
    }
}
