/*
 * Carries a bearing value as event data, set once through the constructor.
 */
namespace Phx42.Services
{
    using System;

    public class BearingChangedEventArgs : EventArgs
    {
        public double Bearing { get; protected set; }

        public BearingChangedEventArgs(double bearing)
        {
            this.Bearing = bearing;
        }
    }
}
