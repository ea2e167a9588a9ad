/*
 * Carries the download service's output: one progress message (address, text, state) per event,
 * and the batch's running success and failure counts.
 */
namespace priveRia.Production
{
    using System;
    using priveRia.Flash;

    public class ProductionConfigProgressEventArgs : EventArgs
    {
        public int Address { get; }

        public string Message { get; }

        public DiagnosticMessageState State { get; }

        public ProductionConfigProgressEventArgs(int address, string message, DiagnosticMessageState state)
        {
            Address = address;
            Message = message;
            State = state;
        }
    }

    /// <summary>
    /// Each device that finishes without an exception adds one to exactly one counter.
    /// </summary>
    public class ProductionConfigBatchResult
    {
        public int SuccessCount { get; set; }

        public int FailedCount { get; set; }
    }
}
