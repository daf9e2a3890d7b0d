// Stand-in for Microsoft.Tools.ServiceModel.CFClientBase<TChannel>, the base class of
// NetCFSvcUtil-generated clients (.NET Compact Framework). Invoke sends one request message over
// the binding's request channel and reads the reply, both bodies through XmlSerializer.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;

namespace Microsoft.Tools.ServiceModel
{
    public class CFClientBase<TChannel> where TChannel : class
    {
        private readonly Binding _binding;
        private readonly EndpointAddress _remoteAddress;
        private readonly BindingParameterCollection _parameters = new BindingParameterCollection();

        protected CFClientBase(Binding binding, EndpointAddress remoteAddress)
        {
            _binding = binding;
            _remoteAddress = remoteAddress;
        }

        protected EndpointAddress RemoteAddress { get { return _remoteAddress; } }

        protected BindingParameterCollection Parameters { get { return _parameters; } }

        protected static bool IsSecureMessageBinding(Binding binding)
        {
            return binding.CreateBindingElements().Find<SecurityBindingElement>() != null;
        }

        protected static void ApplyProtection(string action, ScopedMessagePartSpecification parts, bool protection)
        {
            parts.AddParts(new MessagePartSpecification(protection), action);
        }

        /// <summary>
        /// Of info, only Action and Headers are read; RequestIsWrapped, ResponseIsWrapped and
        /// ReplyAction are ignored here. Every call builds, opens and then aborts its own channel
        /// factory and channel, so nothing is kept between calls.
        /// </summary>
        protected TResp Invoke<TReq, TResp>(CFInvokeInfo info, TReq request)
        {
            Message message = Message.CreateMessage(_binding.MessageVersion, info.Action, request, new XmlSerializerObjectSerializer(typeof(TReq)));
            if (info.Headers != null)
            {
                foreach (MessageHeader header in info.Headers) message.Headers.Add(header);
            }

            IChannelFactory<IRequestChannel> factory = _binding.BuildChannelFactory<IRequestChannel>(_parameters);
            factory.Open();
            try
            {
                IRequestChannel channel = factory.CreateChannel(_remoteAddress);
                channel.Open();
                try
                {
                    using (Message reply = channel.Request(message))
                    {
                        if (reply.IsFault)
                        {
                            throw new FaultException(MessageFault.CreateFault(reply, int.MaxValue), reply.Headers.Action);
                        }
                        return reply.GetBody<TResp>(new XmlSerializerObjectSerializer(typeof(TResp)));
                    }
                }
                finally
                {
                    channel.Abort();
                }
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
