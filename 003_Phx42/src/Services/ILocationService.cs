/*
 * Raises events when the location or bearing changes, and exposes the last known location and
 * whether GPS is enabled.
 */
using System;

namespace Phx42.Services
{
    public interface ILocationService
    {
        event EventHandler<LocationChangedEventArgs> LocationChanged;

        event EventHandler<BearingChangedEventArgs> BearingChanged;

        LocationInfo LastLocation { get; }

        bool IsGpsEnabled { get; }
    }
}
