/*
 * Wraps a LocationInfo as event data, assigned by the constructor and settable afterwards only
 * from this class or subclasses.
 */
namespace Phx42.Services
{
    using System;

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationInfo LocationInfo { get; protected set; }

        public LocationChangedEventArgs(LocationInfo locationInfo)
        {
            this.LocationInfo = locationInfo;
        }
    }
}
