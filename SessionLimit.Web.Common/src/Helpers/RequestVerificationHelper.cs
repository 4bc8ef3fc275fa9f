namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Provides a generic mechanism to verify incoming REST API requests.
    /// This helper ensures the authenticity and integrity of API requests using secure tokens,
    /// configuration IDs, and expiration settings.
    /// </summary>
    /// <typeparam name="T">The type of data associated with the verified REST API request.</typeparam>
    public class RequestVerificationHelper<T> : Generic.Singleton<RequestVerificationHelper<T>>
    {
        /// <summary>
        /// Verifies the authenticity of a REST API request using the provided security token and configuration ID.
        /// </summary>
        /// <param name="incomingRequest">
        /// Incoming REST API request that contains the data and the signature.
        /// </param>
        ///
        /// <returns>
        /// A tuple containing:
        /// 1. The verified and deserialized data of type <typeparamref name="T"/> if the verification succeeds.
        /// 2. A boolean value indicating whether the request is valid (true) or invalid (false).
        /// </returns>
        public (T Data, bool IsValid) VerifyRequest(ShellRequestDto incomingRequest)
        {
            try
            {
                // The signature is compared against the still-encrypted payload, so tampering is
                // rejected before anything is decrypted.
                if (incomingRequest.RequestData.ToSignature(ApplicationStatics.ProcudctGUIDStr) != incomingRequest.Signature)
                    return (default, false);

                string ecDataStr = incomingRequest.RequestData.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);

                if (ecDataStr.IsNullOrEmpty())
                    return (default, false);

                var pParamObject = ecDataStr.Deserialize<RequestDto>();

                if (pParamObject == null)
                    return (default, false);

                // Expiry is checked against UTC, so ValidUntil must be written in UTC or the
                // window moves by the sender's offset.
                if (pParamObject.ValidUntil < DateTime.UtcNow)
                    return (default, false);

                // The outer RequestDto wraps the expiry; the inner Data string carries the actual
                // payload of type T.
                return (pParamObject.Data.Deserialize<T>(), true);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 7064, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }

            return (default, false);
        }
    }
}
