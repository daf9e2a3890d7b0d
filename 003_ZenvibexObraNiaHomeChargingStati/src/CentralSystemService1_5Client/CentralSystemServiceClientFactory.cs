/*
 * Builds a CentralSystemService1_5Client for a given central system URL, using SOAP 1.2 with
 * WS-Addressing 1.0 text encoding over HTTP in place of the client's own SOAP 1.1 default binding.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using ChargingStation.Common.Dal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text;

    public static class CentralSystemServiceClientFactory
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public static CentralSystemService1_5Client Create(string centralSystemServiceAddress, string publicChargerIP, int publicChargerPort)
        {
            var address = new EndpointAddress(centralSystemServiceAddress);

            CustomBinding binding = new CustomBinding();
            binding.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement(System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10, Encoding.UTF8));

            // The transport element has to be the last element of a CustomBinding, so it is added
            // after the encoder.
            binding.Elements.Add(new System.ServiceModel.Channels.HttpTransportBindingElement());

            _log.Debug("Creating CentralSystemService1_5Client with endpoint: {0} and public charger address {1}:{2}", address.ToString(), publicChargerIP, publicChargerPort);
            CentralSystemService1_5Client client = new CentralSystemService1_5Client(binding, address, publicChargerIP, publicChargerPort);
           
            return client;
        }
    }
}
