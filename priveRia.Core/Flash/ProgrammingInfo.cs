/*
 * One log entry of a programming run: elapsed timestamp, text and outcome state. The parameterless
 * constructor gives zero time, empty text and Neutral; GetStringArray returns the timestamp and
 * message as two display strings and leaves out the state.
 */
using System;

namespace priveRia.Flash
{
    public class ProgrammingInfo
    {
        public TimeSpan Timestamp { get; set; }
        public string Message { get; set; }
        public DiagnosticMessageState MessageState { get; set; }
        public ProgrammingInfo()
        {
            Timestamp = new TimeSpan();
            Message = "";
            MessageState = DiagnosticMessageState.Neutral;
        }
        public ProgrammingInfo(TimeSpan timestamp, string message, DiagnosticMessageState messageState = DiagnosticMessageState.Neutral)
        {
            Timestamp = timestamp;
            Message = message;
            MessageState = messageState;
        }
        public string[] GetStringArray()
        {
            return new string[] { Timestamp.ToString(), Message };
        }
    }
}
