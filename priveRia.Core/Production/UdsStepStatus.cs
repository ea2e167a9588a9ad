/*
 * Result of one UDS request step: success, timeout, negative or unexpected response.
 */
namespace priveRia.Production
{
    public enum UdsStepStatus
    {
        Success,
        Timeout,
        NegativeResponse,
        UnexpectedResponse
    }
}
