using priveRia.HardwareDriver;

namespace priveRia.Production
{
    public static class UdsResponseMatcher
    {
        /// <summary>
        /// Success on an exact match. A 03 7F frame gives a negative response, except NRC 0x78.
        /// Anything else, including a null input or another id, is unexpected.
        /// </summary>
        public static UdsStepResult MatchSingleFrame(TALRETORMessage received, TALRETORMessage expectedResponse)
        {
            if (received == null || expectedResponse == null)
            {
                return UdsStepResult.UnexpectedResponse(received);
            }

            if (received.id != expectedResponse.id)
            {
                return UdsStepResult.UnexpectedResponse(received);
            }

            // The negative reply layout is length 3, then 0x7F, then the service id, then the
            // code.
            if (received.data != null &&
                received.data.Length >= 4 &&
                received.data[0] == 0x03 &&
                received.data[1] == 0x7F)
            {
                byte serviceId = received.data[2];
                byte negativeResponseCode = received.data[3];

                // NRC 0x78 counts as unexpected so the caller keeps waiting instead of failing.
                return negativeResponseCode == 0x78
                    ? UdsStepResult.UnexpectedResponse(received)
                    : UdsStepResult.NegativeResponse(serviceId, negativeResponseCode, received);
            }

            return received.EqualsFlash(expectedResponse)
                ? UdsStepResult.Success(received)
                : UdsStepResult.UnexpectedResponse(received);
        }
    }
}
