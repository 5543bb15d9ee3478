/*
 * Contract for a multi-step process that reports battery and H2 progress as doubles and a status
 * string. Each has its own change event on top of INotifyPropertyChanged. Start has three
 * overloads that add optional flags, and each step is also a public method, so callers can run the
 * steps one at a time or call Cancel.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Phx42.Processes
{
    public interface IShipProcess : INotifyPropertyChanged
    {
        event EventHandler StatusChanged;
        event EventHandler BatteryProgressChanged;
        event EventHandler H2ProgressChanged;
        double BatteryProgress { get; }
        double H2Progress { get; }
        bool IsStartReady { get; }
        string Status { get; }
        Task Start();
        Task Start(bool storeToggle);
        Task Start(bool storeToggle, bool isInternationalShipping);
        void TurnHeaterTo70();
        void WaitForBatteryToBe30OrLess();
        void TurnOffHeater();
        void TurnOnSolenoid();
        void TurnOnH2Clc();
        void WaitForH2ToBeLessThan100();
        void Wait10Minutes();
        void TurnOffSolenoid();
        void Cancel();
    }
}
