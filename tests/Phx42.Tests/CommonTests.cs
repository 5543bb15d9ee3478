/*
 * Tests the shared helpers without a running app: retries, the mapping from reading names to
 * property keys for each unit family, zipping one file, reading and writing properties by name
 * through reflection, and collection and dictionary extensions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Reflection;
using Cyvotro.Common.Util;
using Xunit;

namespace Phx42.Tests
{
    public class CommonTests
    {
        [Fact]
        public void RetryStopsAtFirstSuccessAndRethrowsTheLastFailure()
        {
            var calls = 0;
            // The first call throws and the second succeeds, so calls ends at 2 and the third
            // attempt is never made.
            TryUtils.Retry(() => { if (++calls < 2) throw new IOException("first"); }, 3);
            Assert.Equal(2, calls);

            calls = 0;
            // All three attempts throw, and the message "try 3" shows that the last failure is
            // rethrown, not the first.
            var error = Assert.Throws<IOException>(() => Try.Retry(() => throw new IOException("try " + ++calls), 3, TimeSpan.FromMilliseconds(1)));
            Assert.Equal("try 3", error.Message);
        }

        /// <summary>
        /// "phx42" names keep the given key. Names starting with "phx21" in any case map PPM to
        /// Ppm, HPH2 to TankPressure and BatteryCharge to BatteryVoltage, and a name without a
        /// mapping passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData("phx42-0001", PropertySelector.PPM, "PPM")]
        [InlineData("phx21-1000", PropertySelector.PPM, "Ppm")]
        [InlineData("phx21", PropertySelector.HPH2, "TankPressure")]
        [InlineData("PHX21-1000", PropertySelector.BatteryCharge, "BatteryVoltage")]
        [InlineData("phx21-1000", "SamplePressure", "SamplePressure")]
        public void ReadingKeysFollowTheUnitFamily(string unit, string name, string key)
        {
            Assert.Equal(key, PropertySelector.GetPropertyName(unit, name));
        }

        [Fact]
        public void CompressFileZipsUnderTheSourceNameAndHonoursOverwrite()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var source = Path.Combine(dir, "app.log");
            File.WriteAllText(source, "log line");
            var destination = Path.Combine(dir, "backup.zip");

            // The zip entry takes the source's file name, not the archive's name.
            ZipHelper.CompressFile(source, destination, false);
            using (var archive = ZipFile.OpenRead(destination))
            using (var reader = new StreamReader(archive.GetEntry("app.log").Open()))
            {
                Assert.Equal("log line", reader.ReadToEnd());
            }

            // With overwrite false an existing destination throws IOException; with true it is
            // replaced.
            Assert.Throws<IOException>(() => ZipHelper.CompressFile(source, destination, false));
            ZipHelper.CompressFile(source, destination, true);
        }

        private class Reading
        {
            public string Area { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void ReflectionExtensionsReadAndWriteByName()
        {
            var reading = new Reading { Area = "North" };
            Assert.Equal("North", reading.GetProperty("Area"));
            // A property that does not exist gives null rather than an exception.
            Assert.Null(reading.GetProperty("Missing"));

            reading.SetProperty("Area", "South");
            Assert.Equal("South", reading.Area);
            Assert.Equal(new[] { "Area", "Count" }, Array.ConvertAll(reading.GetProperties(), p => p.Name));
        }

        [Fact]
        public void EnumerableExtensionsChangeCollectionsInPlace()
        {
            var choices = new ObservableCollection<string> { "a", "b" };
            choices.AddRange(new[] { "c" });
            // Items that are absent, like "x", are skipped by RemoveRange.
            choices.RemoveRange(new[] { "a", "x" });
            Assert.Equal(new[] { "b", "c" }, choices);

            var seen = new List<string>();
            choices.ForEach(seen.Add);
            Assert.Equal(choices, seen);

            IDictionary<string, string> sites = new Dictionary<string, string> { ["ann"] = "S1" };
            Assert.Equal("S1", sites.GetValueOrDefault("ann"));
            // A missing key gives null.
            Assert.Null(EnumerableExtensions.GetValueOrDefault(sites, "bob"));
        }
    }
}
