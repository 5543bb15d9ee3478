/*
 * Contract for a self-check run that gets every user interaction through delegate types declared
 * inside SelfCheckProcess. Progress is exposed through a step collection, and results through
 * read-only flags and the NewVacuum value. RunSelfCheck takes one callback per prompt plus a
 * dialog service and returns an array of SelfCheckError. CheckAndUpdateFirmware takes its own
 * reconnect callback, and Cancel and the settable IsPaused let callers control a run.
 */
using Phx42.Models;
using Phx42.PageDialogs;
using System.Threading.Tasks;
using static Phx42.Processes.SelfCheckProcess;

namespace Phx42.Processes
{
    public interface ISelfCheckProcess
    {
        ProcessStepCollection Steps { get; set; }
        bool IsCanceled { get; }
        bool DidNoFilterCheck { get; }
        decimal NewVacuum { get; }
        bool PassedNoFilterCheck { get; }
        bool IsPaused { get; set; }

        Task CheckAndUpdateFirmware(ReadyForReconnectDelegate del);

        Task<SelfCheckError[]> RunSelfCheck(ReadyForProbeCheckDelegate probeCheckDel,
            GasCheckDelegate gasCheckDel,
            GetCalibrationGasDelegate getCalGasDel,
            UserReadyForGasDelegate userReadyForGasDelegateDel,
            RemoveGasDelegate removeGasDel,
            ReplaceFilterDelegate replaceFilterDel,
            NoFilterDelegate noFilterDel,
            IExtendedPageDialogService extendedPageDialogService);

        Task Cancel();
    }
}
