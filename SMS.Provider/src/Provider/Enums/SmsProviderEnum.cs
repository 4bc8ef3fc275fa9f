namespace SMS.Provider.Enums
{
    /// <summary>
    /// SMS provider kinds. The numbers follow SessionLimit's SLSmsProviderEnum (None = 0, GenericProvider = 1),
    /// since the stored settings are read as either enum.
    /// </summary>
    public enum SmsProviderEnum
    {
        None = 0,
        GenericProvider = 1,
        ILETIYONETIMI = 2,
        NetGSM = 3,
        TTMesajOTP = 4,
        __Smspanel = 5,
        __Turkcell = 6,
    }
}
