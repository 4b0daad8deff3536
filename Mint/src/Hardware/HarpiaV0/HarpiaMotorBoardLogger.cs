/*
 * Sends board log messages to two callbacks given by the caller: text containing "exception" goes
 * to the error callback, and other text goes to the info callback.
 */
using EvmeVia.Abstractions;
using System;

namespace Mint.Hardware.HarpiaV0
{
    class HarpiaMotorBoardLogger : ILogger
    {
        Action<string> Error { get; }
        Action<string> Info { get; }

        public HarpiaMotorBoardLogger(Action<string> error, Action<string> info)
        {
            Error = error;
            Info = info;
        }

        public HarpiaMotorBoardLogger()
        {
        }

        /// <summary>
        /// Matching is case-sensitive, and the "exception" test runs first; only messages
        /// containing both "WARNING" and "NotPerformedCommand" are dropped.
        /// </summary>
        public void LogEvent(string message)
        {
            if (message.Contains("exception"))
            {
                Error(message);
            }
            else if (message.Contains("WARNING") && message.Contains("NotPerformedCommand"))
            {
            }
            else
            {
                Info(message);
            }
        }
    }
}
