using Cyvotro.Common.Services;
using System;

namespace Cyvotro.Common.Devices.Services
{
    public interface ITvaDeviceService : IPhxDeviceService, IAnalyzerDeviceService
    {
        void PressSelectButton();

        void PressNextButton();

        void Ignite();

        /// <summary>
        /// Executes the specified device command.
        /// </summary>
        /// <param name="cmd">The cmd.</param>
        void Command(string cmd);

        event EventHandler<TvaErrorEventArgs> TvaError;
    }
}
