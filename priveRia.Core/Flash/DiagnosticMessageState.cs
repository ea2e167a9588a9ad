/*
 * Outcome tag for a diagnostic log entry: neutral, positive, negative.
 */
namespace priveRia.Flash
{
    public enum DiagnosticMessageState : byte
    {
        Neutral,
        Positive,
        Negative
    }
}
