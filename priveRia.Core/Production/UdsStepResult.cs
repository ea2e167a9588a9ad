/*
 * Holds the outcome of one request step, built only through the four factory methods because the
 * constructor is private. ServiceId and NegativeResponseCode are set only by NegativeResponse.
 * Timeout never carries a Response, and the other factories may leave it null.
 */
using priveRia.HardwareDriver;

namespace priveRia.Production
{
    public class UdsStepResult
    {
        private UdsStepResult(UdsStepStatus status, TALRETORMessage response, byte? serviceId, byte? negativeResponseCode)
        {
            Status = status;
            Response = response;
            ServiceId = serviceId;
            NegativeResponseCode = negativeResponseCode;
        }

        public UdsStepStatus Status { get; private set; }

        public byte? ServiceId { get; private set; }

        public byte? NegativeResponseCode { get; private set; }

        public TALRETORMessage Response { get; private set; }

        /// <summary>
        /// True only for Success; UdsClient returns early on Timeout, NegativeResponse and
        /// UnexpectedResponse alike.
        /// </summary>
        public bool IsSuccess => Status == UdsStepStatus.Success;

        public static UdsStepResult Success(TALRETORMessage response = null)
        {
            return new UdsStepResult(UdsStepStatus.Success, response, null, null);
        }

        public static UdsStepResult Timeout()
        {
            return new UdsStepResult(UdsStepStatus.Timeout, null, null, null);
        }

        public static UdsStepResult NegativeResponse(byte serviceId, byte nrc, TALRETORMessage response = null)
        {
            return new UdsStepResult(UdsStepStatus.NegativeResponse, response, serviceId, nrc);
        }

        public static UdsStepResult UnexpectedResponse(TALRETORMessage response = null)
        {
            return new UdsStepResult(UdsStepStatus.UnexpectedResponse, response, null, null);
        }
    }
}
