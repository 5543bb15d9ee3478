using System;

namespace Cyvotro.Common.Services
{
    public enum CommandErrorType
    {
        Info,
        Timeout,
        UsbLockError
    }

    /// <summary>
    /// A command the unit refused or did not answer.
    /// </summary>
    public class CommandErrorEventArgs : EventArgs
    {
        public CommandErrorType ErrorType { get; set; }

        public string Error { get; set; }
    }
}
