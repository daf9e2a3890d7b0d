/*
 * Builds a SOAP header whose outer element takes the given name and namespace and whose only
 * child, Address, holds the endpoint text written through the supplied serializer.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemServiceClient
{
    using System.ServiceModel.Channels;
    using System.Xml;
    using Microsoft.Tools.ServiceModel;

    /// <summary>
    /// A WS-Addressing endpoint header such as From or ReplyTo: &lt;ns:name&gt;&lt;ns:Address&gt;address&lt;/ns:Address&gt;&lt;/ns:name&gt;.
    /// </summary>
    public class AddressMessageHeader : MessageHeader
    {
        private readonly string _name;
        private readonly string _ns;
        private readonly string _address;
        private readonly MessageHeaderSerializer _serializer;

        public AddressMessageHeader(string name, string ns, string address, MessageHeaderSerializer serializer)
        {
            _name = name;
            _ns = ns;
            _address = address;
            _serializer = serializer;
        }

        public override string Name { get { return _name; } }

        public override string Namespace { get { return _ns; } }

        /// <summary>
        /// The base class writes the outer element from Name and Namespace, so this writes only the
        /// child. The child uses the header's own namespace, so a From header in the addressing
        /// namespace gets its Address there too.
        /// </summary>
        protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            writer.WriteStartElement("Address", _ns);
            _serializer.WriteObjectContent(writer, _address);
            writer.WriteEndElement();
        }
    }
}
