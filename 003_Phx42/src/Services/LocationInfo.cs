/*
 * Plain mutable record of one location reading: position, altitude, accuracy, bearing and the time
 * it was retrieved.
 */
namespace Phx42.Services
{
    using System;

    public class LocationInfo
    {
        public DateTime LocationRetrievedDateTime { get; set; }

        public float Bearing { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Accuracy { get; set; }

        public double Altitude { get; set; }
    }
}
