/*
 * Start-charging request for one station socket: user, identification, supplier and contract ids,
 * the user's name and UI culture, and a timestamp held as a string.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class StartChargingRequest
    {
        public string ChStatCode { get; set; }
        public string ChSocCode { get; set; }
        public int UserId { get; set; }
        public int UserIdentificationId { get; set; }
        public int UserSupplierId { get; set; }
        public int UserSupplierContractId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string TStamp { get; set; }
        public string UiCulture { get; set; }
    }
}
