/*
 * Declares the calls a charging workflow answers: preparing, emergency abort, starting or
 * resuming, and spot reset.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Operations.ChargingWorkflows
{
    interface IChargingWorkflow {
        bool PrepareForCharging(string reason);
        void SetEmergencyAbort();
        void StartCharging(string caller, bool resumeCharging);
        void ChargeSpotIsBeingReset();
    }
}
