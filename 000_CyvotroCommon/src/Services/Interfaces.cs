/*
 * Contracts that link shared code to devices. IDevice is a bare handle, and IBluetoothService
 * opens one into a pair of streams. IDeviceService builds on INotifyPropertyChanged, so bound
 * views can follow its properties, and adds connect and disconnect with their events.
 * IAnalyzerDeviceService adds run state, and IDeviceManagerService searches for units.
 */
using System;
using System.ComponentModel;

namespace Cyvotro.Common.Services
{
    public interface IDevice
    {
    }

    public interface IBluetoothService
    {
        StreamContainer Connect(IDevice device);
    }

    public interface IAppInfoService
    {
        string AppVersionName { get; }
    }

    public interface ILoggingService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// A connection to one unit.
    /// </summary>
    public interface IDeviceService : INotifyPropertyChanged
    {
        string SerialNumber { get; }

        string Application { get; set; }

        event ConnectedHandler Connected;

        event DisconnectedHandler Disconnected;

        event EventHandler<CommandErrorEventArgs> CommandError;

        /// <summary>
        /// Opens the connection; the arguments name who is using the unit.
        /// </summary>
        void Connect(string application = "", string user = "", string site = "");

        void Disconnect();
    }

    public interface IAnalyzerDeviceService : IDeviceService
    {
        bool IsRunning { get; }

        /// <summary>
        /// Nullable, so having no background reading stays distinct from a reading of zero.
        /// </summary>
        double? LastBackgroundReading { get; set; }

        /// <summary>
        /// Ignites the unit.
        /// </summary>
        void Start();
    }

    public interface IDeviceManagerService
    {
        event DevicesFoundHandler DevicesFound;

        /// <summary>
        /// A plain EventHandler, unlike DevicesFound, so it carries no device list.
        /// </summary>
        event EventHandler DevicesFoundComplete;

        bool IsSearching { get; }

        void Enable();

        void FindDevices();

        void StopFindingDevices();
    }
}
