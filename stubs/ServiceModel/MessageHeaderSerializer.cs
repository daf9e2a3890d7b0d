// Stand-in for Microsoft.Tools.ServiceModel.MessageHeaderSerializer (.NET Compact Framework
// client support): a serializer for MessageHeader.CreateHeader that writes a header value as text.
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace Microsoft.Tools.ServiceModel
{
    public class MessageHeaderSerializer : XmlObjectSerializer
    {
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            if (graph != null) writer.WriteString(Convert.ToString(graph, System.Globalization.CultureInfo.InvariantCulture));
        }

        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
        }

        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            return reader.IsStartElement();
        }

        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            return reader.ReadElementContentAsString();
        }
    }
}
