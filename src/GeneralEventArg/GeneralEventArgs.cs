using System;

namespace GeneralEventArg
{
    /// <summary>
    /// Carries a message and a code to event subscribers, such as the failed job's message in
    /// HardwareMessageHandler.FatalError.
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        public string Message { get; }
        public int Code { get; }

        public GeneralEventArgs(string message, int code)
        {
            Message = message;
            Code = code;
        }
    }
}
