/*
 * Keeps process-wide state in static properties that any code can read or replace without locking,
 * and derives a four-character code from the local date.
 */
using DryIoc;
using Cyvotro.Common.Devices.Services;
using Phx42.Models;
using System;
using System.Linq;

namespace Phx42
{
    public static class StaticData
    {
        public static IContainer Container { get; set; }
        public static SurveyCompType SurveyCompType { get; set; }
        public static bool IsPhx42 { get; set; }
        public static bool InternetConnection { get; set; }
        public static  IPhxDeviceService CurrentDevice { get; set; }
        public static FirmwareVersion[] FirmwareVersions { get; set; }


        /// <summary>
        /// Formats the date as ddMMyyyy, parses it as an int, multiplies by 0.042 and truncates.
        /// The hex digits are then reversed and the first four kept, which gives the lowest four
        /// hex digits in backwards order. DateTime.Now makes the code change at local midnight.
        /// </summary>
        public static string GetCodeOfTheDay() {
            var now = DateTime.Now;
            var day = now.Day;
            var month = now.Month;
            var year = now.Year;
            var dayString = day.ToString("D2");
            var monthString = month.ToString("D2");
            var phrase = $"{dayString}{monthString}{year}";
            int value = (int)(int.Parse(phrase) * 0.042);
            var last4 = value.ToString("X").ToCharArray().Reverse().Take(4).ToArray();
            return new string(last4);
        }
    }
}
