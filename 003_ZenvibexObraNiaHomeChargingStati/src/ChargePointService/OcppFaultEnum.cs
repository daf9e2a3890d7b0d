namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService
{
    /// <summary>
    /// OCPP 1.5 fault subtypes a charge point reports in its SOAP faults.
    /// </summary>
    public enum OcppFaultEnum
    {
        Sender_SecurityError,
        Sender_IdentityMismatch,
        Sender_ProtocolError,
        Receiver_InternalError,
        Receiver_NotSupported,
        PropertyConstraintViolation
    }
}
