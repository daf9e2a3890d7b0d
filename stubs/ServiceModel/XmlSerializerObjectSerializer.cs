// Part of the Microsoft.Tools.ServiceModel stand-in (see CFClientBase.cs): carries message
// bodies through XmlSerializer, as the generated Compact Framework clients do.
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Microsoft.Tools.ServiceModel
{
    internal class XmlSerializerObjectSerializer : XmlObjectSerializer
    {
        private readonly XmlSerializer _serializer;

        public XmlSerializerObjectSerializer(Type type)
        {
            _serializer = new XmlSerializer(type);
        }

        // XmlSerializer writes the whole element, so the object is written in one go.
        public override void WriteObject(XmlDictionaryWriter writer, object graph)
        {
            _serializer.Serialize(writer, graph);
        }

        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            _serializer.Serialize(writer, graph);
        }

        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
        }

        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            return _serializer.CanDeserialize(reader);
        }

        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            return _serializer.Deserialize(reader);
        }
    }
}
