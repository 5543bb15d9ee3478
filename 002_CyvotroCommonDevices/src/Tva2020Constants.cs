namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Constants related to TVA2020.
    /// </summary>
    public static class Tva2020Constants
    {
        /// <summary>
        /// Reply text the device sends back when it rejects a command string, so a response can be
        /// compared against it to detect refusal.
        /// </summary>
        public const string BadCommandResponse = "bad cmd";

        /// <summary>
        /// Milliseconds to wait between consecutive commands; shortening it can make the device
        /// drop or reject the following command.
        /// </summary>
        public const int CommandDelay = 250;

        public const string StartDigitalDataLogging = "log start";

        public const string StopDigitalDataLogging = "log stop";

        /// <summary>
        /// Selects which detector data the log reports; PID-only and FID-only leave the other
        /// detector's packet fields unused.
        /// </summary>
        public const string LogPidDataOnly = "detector pid";

        public const string LogFidDataOnly = "detector fid";

        public const string LogPidAndFidData = "detector pid_fid";

        public const string Ignite = "ignite";

        public const string PumpOn = "pump on";

        public const string PumpOff = "pump off";

        /// <summary>
        /// Screen mode must be entered before the push commands, and quit afterwards, for simulated
        /// key presses to take effect.
        /// </summary>
        public const string EnterScreenMode = "screen";

        public const string ExitScreenMode = "quit";

        /// <summary>
        /// Simulated keypad presses use a two-letter key abbreviation or a digit after "push".
        /// </summary>
        public const string PushControl = "push co";

        public const string PushDown = "push do";

        public const string PushEnter = "push en";

        public const string PushExit = "push ex";

        public const string PushLeft = "push le";

        public const string PushRight = "push ri";

        public const string PushUp = "push up";

        public const string Push1 = "push 1";

        public const string Push2 = "push 2";

        public const string Push3 = "push 3";

        public const string Push4 = "push 4";

        public const string Push5 = "push 5";

        public const string Push6 = "push 6";

        public const string Push7 = "push 7";

        public const string Push8 = "push 8";

        public const string Push9 = "push 9";

        public const string Push0 = "push 0";

        /// <summary>
        /// Position Start index and Digit count for PID concentration in packet field strings
        /// </summary>
        public static readonly (int StartIndex, int Count) PidConcentration = (0, 10);

        /// <summary>
        /// Position Start index and Digit count for PID Status in packet
        /// </summary>
        public static readonly (int StartIndex, int Count) PidStatus = (11, 9);

        /// <summary>
        /// Position Start index and Digit count for FID concentration in packet
        /// </summary>
        public static readonly (int StartIndex, int Count) FidConcentration = (21, 10);

        /// <summary>
        /// Position Start index and Digit count for FID status in packet
        /// </summary>
        public static readonly (int StartIndex, int Count) FidStatus = (32, 9);
    }
}
