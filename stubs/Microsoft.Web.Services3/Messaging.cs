// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: SOAP
// messaging over configured transports, written from what this project's code calls. A
// transport is chosen by the via's URI scheme from microsoft.web.services3/messaging/transports;
// receivers and clients run the filters of their policy on each message.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Configuration;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Xml;

namespace Microsoft.Web.Services3.Messaging
{
    public enum SoapChannelCapabilities
    {
        None,
        ActivelyListening
    }

    public interface ISoapTransport
    {
        SoapInputChannel GetInputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities);

        SoapOutputChannel GetOutputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities);
    }

    /// <summary>
    /// A transport; one instance per configured scheme, made with the child nodes of its
    /// configuration element.
    /// </summary>
    public abstract class SoapTransport : ISoapTransport
    {
        private static readonly Dictionary<string, ISoapTransport> transports = new Dictionary<string, ISoapTransport>();

        public abstract SoapInputChannel GetInputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities);

        public abstract SoapOutputChannel GetOutputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities);

        /// <summary>
        /// The transport that configuration names for the scheme.
        /// </summary>
        internal static ISoapTransport ForScheme(string scheme)
        {
            lock (transports)
            {
                ISoapTransport transport;
                if (!transports.TryGetValue(scheme, out transport))
                {
                    XmlElement add = WebServicesConfiguration.Section == null ? null
                        : WebServicesConfiguration.Section.SelectSingleNode("messaging/transports/add[@scheme='" + scheme + "']") as XmlElement;
                    if (add == null)
                    {
                        throw new ArgumentException(string.Format("No transport is configured for the scheme \"{0}\".", scheme));
                    }
                    transport = transports[scheme] = (ISoapTransport)Activator.CreateInstance(
                        Type.GetType(add.GetAttribute("type"), true), add.ChildNodes);
                }
                return transport;
            }
        }
    }

    public abstract class SoapInputChannel
    {
        protected SoapInputChannel(EndpointReference endpoint)
        {
            LocalEndpoint = endpoint;
        }

        public EndpointReference LocalEndpoint { get; private set; }

        public bool IsClosed { get; private set; }

        public virtual void Close()
        {
            IsClosed = true;
        }

        public abstract IAsyncResult BeginReceive(AsyncCallback callback, object state);

        public abstract SoapEnvelope EndReceive(IAsyncResult result);

        public abstract void Enqueue(SoapEnvelope message);
    }

    public abstract class SoapOutputChannel
    {
        protected SoapOutputChannel(EndpointReference endpoint)
        {
            RemoteEndpoint = endpoint;
        }

        public EndpointReference RemoteEndpoint { get; private set; }

        public abstract void Send(SoapEnvelope message);
    }

    /// <summary>
    /// The receivers of this process by endpoint address; adding one opens the listening input
    /// channel of its transport.
    /// </summary>
    public static class SoapReceivers
    {
        private static readonly Dictionary<Uri, object> receivers = new Dictionary<Uri, object>();
        private static readonly List<SoapInputChannel> channels = new List<SoapInputChannel>();

        public static int Count
        {
            get { lock (receivers) { return receivers.Count; } }
        }

        public static void Add(EndpointReference endpoint, SoapReceiver receiver)
        {
            lock (receivers)
            {
                receivers[endpoint.Address.Value] = receiver;
                receiver.Endpoint = endpoint;
            }
            SoapInputChannel channel = SoapTransport.ForScheme(endpoint.Via.Scheme).GetInputChannel(endpoint, SoapChannelCapabilities.ActivelyListening);
            lock (receivers)
            {
                channels.Add(channel);
            }
        }

        public static object Receiver(EndpointReference endpoint)
        {
            lock (receivers)
            {
                object receiver;
                return receivers.TryGetValue(endpoint.Address.Value, out receiver) ? receiver : null;
            }
        }

        /// <summary>
        /// Removes every receiver and closes its channel.
        /// </summary>
        public static void Clear()
        {
            SoapInputChannel[] open;
            lock (receivers)
            {
                receivers.Clear();
                open = channels.ToArray();
                channels.Clear();
            }
            foreach (SoapInputChannel channel in open)
            {
                channel.Close();
            }
        }
    }

    /// <summary>
    /// Receives messages for an endpoint: runs the service input filters of its policy, then
    /// Receive; replies go out secured by the service output filters.
    /// </summary>
    public abstract class SoapReceiver
    {
        private Policy _policy;

        internal EndpointReference Endpoint { get; set; }

        public void SetPolicy(string policyName)
        {
            _policy = new Policy(policyName);
        }

        public void ProcessMessage(SoapEnvelope message)
        {
            try
            {
                if (_policy != null)
                {
                    foreach (PolicyAssertion assertion in _policy.Assertions)
                    {
                        assertion.CreateServiceInputFilter(new FilterCreationContext()).ProcessMessage(message);
                    }
                }
            }
            catch (Exception ex)
            {
                Reply(message, SoapBodySerializer.Fault(ex.Message), false);
                return;
            }
            Receive(message);
        }

        protected abstract void Receive(SoapEnvelope message);

        /// <summary>
        /// Sends the reply to a request back through the transport it came by.
        /// </summary>
        internal void Reply(SoapEnvelope request, SoapEnvelope reply, bool secure)
        {
            reply.Context.OperationState = request.Context.OperationState;
            reply.Context.Addressing.Action = request.Context.Addressing.Action + "Response";
            reply.Context.Addressing.MessageID = new MessageID(new Uri("uuid:" + Guid.NewGuid()));
            reply.Context.Addressing.RelatesTo = new RelatesTo(request.Context.Addressing.MessageID.Value);
            EndpointReference replyTo = request.Context.Addressing.ReplyTo ?? request.Context.Addressing.From;
            if (replyTo != null)
            {
                reply.Context.Addressing.To = new To(replyTo.Address.Value);
            }
            if (secure && _policy != null)
            {
                foreach (PolicyAssertion assertion in _policy.Assertions)
                {
                    assertion.CreateServiceOutputFilter(new FilterCreationContext()).ProcessMessage(reply);
                }
            }
            SoapTransport.ForScheme(Endpoint.Via.Scheme)
                .GetOutputChannel(replyTo ?? Endpoint, SoapChannelCapabilities.None).Send(reply);
        }
    }

    /// <summary>
    /// Marks a method of a SoapService as the one that the action names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SoapMethodAttribute : Attribute
    {
        public SoapMethodAttribute(string action)
        {
            Action = action;
        }

        public string Action { get; private set; }
    }

    /// <summary>
    /// Dispatches each request by its action to the method marked with it: the arguments are the
    /// XML-serialized children of the body's first element, the result is the reply; an
    /// exception becomes a fault.
    /// </summary>
    public abstract class SoapService : SoapReceiver
    {
        protected override void Receive(SoapEnvelope message)
        {
            string action = message.Context.Addressing.Action;
            MethodInfo method = null;
            foreach (MethodInfo candidate in GetType().GetMethods())
            {
                SoapMethodAttribute attribute = (SoapMethodAttribute)Attribute.GetCustomAttribute(candidate, typeof(SoapMethodAttribute));
                if (attribute != null && attribute.Action == action)
                {
                    method = candidate;
                }
            }
            SoapEnvelope reply;
            if (method == null)
            {
                reply = SoapBodySerializer.Fault(string.Format("No operation has the action \"{0}\".", action));
            }
            else
            {
                try
                {
                    object result = method.Invoke(this, SoapBodySerializer.ReadArguments(message, method.GetParameters()));
                    reply = SoapBodySerializer.Result(method.Name, method.ReturnType, result);
                }
                catch (TargetInvocationException ex)
                {
                    reply = SoapBodySerializer.Fault(ex.InnerException.Message);
                }
                catch (Exception ex)
                {
                    reply = SoapBodySerializer.Fault(ex.Message);
                }
            }
            Reply(message, reply, true);
        }
    }

    /// <summary>
    /// Sends requests to a destination and waits for their replies, through the transport that
    /// the destination's via names, under the filters of its policy.
    /// </summary>
    public class SoapClient
    {
        private Policy _policy;

        public SoapClient(EndpointReference destination)
        {
            Destination = destination;
            Timeout = 100000;
        }

        public EndpointReference Destination { get; set; }

        /// <summary>
        /// How long a reply is waited for, in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        public void SetPolicy(string policyName)
        {
            _policy = new Policy(policyName);
        }

        /// <summary>
        /// Sends the envelope with the action and returns the reply; a fault is thrown as a
        /// SoapException.
        /// </summary>
        public SoapEnvelope SendRequestResponse(string action, SoapEnvelope envelope)
        {
            envelope.Context.Addressing.Action = action;
            envelope.Context.Addressing.MessageID = new MessageID(new Uri("uuid:" + Guid.NewGuid()));
            envelope.Context.Addressing.To = new To(Destination.Address.Value);
            envelope.Context.Addressing.ReplyTo = new EndpointReference(new Uri(AddressingHeaders.Namespace + "/role/anonymous"));
            if (_policy != null)
            {
                foreach (PolicyAssertion assertion in _policy.Assertions)
                {
                    assertion.CreateClientOutputFilter(new FilterCreationContext()).ProcessMessage(envelope);
                }
            }
            ISoapTransport transport = SoapTransport.ForScheme(Destination.Via.Scheme);
            transport.GetOutputChannel(Destination, SoapChannelCapabilities.None).Send(envelope);
            SoapInputChannel input = transport.GetInputChannel(Destination, SoapChannelCapabilities.None);
            PendingRequest pending = new PendingRequest(envelope);
            IAsyncResult result = input.BeginReceive(pending.Completed, this);
            if (!result.AsyncWaitHandle.WaitOne(Timeout))
            {
                throw new TimeoutException(string.Format("No reply to \"{0}\" came within {1} ms.", action, Timeout));
            }
            SoapEnvelope reply = new SoapEnvelope();
            reply.LoadXml(input.EndReceive(result).OuterXml);
            reply.Context.OperationState = envelope.Context.OperationState;
            XmlElement fault = SoapBodySerializer.FaultOf(reply);
            if (fault != null)
            {
                throw new SoapException(fault.SelectSingleNode("faultstring").InnerText, SoapException.ServerFaultCode);
            }
            if (_policy != null)
            {
                foreach (PolicyAssertion assertion in _policy.Assertions)
                {
                    assertion.CreateClientInputFilter(new FilterCreationContext()).ProcessMessage(reply);
                }
            }
            return reply;
        }

        /// <summary>
        /// The request that a reply is waited for; transports read it from the callback's target.
        /// </summary>
        private class PendingRequest
        {
            public PendingRequest(SoapEnvelope request)
            {
                Request = request;
            }

            public SoapEnvelope Request { get; private set; }

            public void Completed(IAsyncResult result)
            {
            }
        }
    }
}

namespace Microsoft.Web.Services3.Xml
{
    /// <summary>
    /// The XML form of operation arguments, results and faults in a SOAP body.
    /// </summary>
    public static class SoapBodySerializer
    {
        public const string Namespace = "http://tempuri.org/";
        private static readonly Dictionary<string, System.Xml.Serialization.XmlSerializer> serializers =
            new Dictionary<string, System.Xml.Serialization.XmlSerializer>();

        private static System.Xml.Serialization.XmlSerializer Serializer(Type type, string name, string ns)
        {
            string key = type.AssemblyQualifiedName + "|" + name + "|" + ns;
            lock (serializers)
            {
                System.Xml.Serialization.XmlSerializer serializer;
                if (!serializers.TryGetValue(key, out serializer))
                {
                    serializer = serializers[key] = new System.Xml.Serialization.XmlSerializer(type, null, new Type[0],
                        new System.Xml.Serialization.XmlRootAttribute(name) { Namespace = ns }, ns);
                }
                return serializer;
            }
        }

        /// <summary>
        /// Writes value as an element called name into parent.
        /// </summary>
        public static void Write(XmlElement parent, string name, Type type, object value)
        {
            XmlDocument fragment = new XmlDocument();
            using (XmlWriter writer = fragment.CreateNavigator().AppendChild())
            {
                Serializer(type, name, Namespace).Serialize(writer, value);
            }
            parent.AppendChild(parent.OwnerDocument.ImportNode(fragment.DocumentElement, true));
        }

        public static object Read(XmlElement element, Type type)
        {
            return Serializer(type, element.LocalName, element.NamespaceURI).Deserialize(new XmlNodeReader(element));
        }

        internal static object[] ReadArguments(SoapEnvelope message, ParameterInfo[] parameters)
        {
            XmlElement operation = message.Body.FirstChild as XmlElement;
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                XmlElement argument = operation == null ? null
                    : operation.SelectSingleNode("*[local-name()='" + parameters[i].Name + "']") as XmlElement;
                arguments[i] = argument == null
                    ? (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null)
                    : Read(argument, parameters[i].ParameterType);
            }
            return arguments;
        }

        internal static SoapEnvelope Result(string operation, Type type, object result)
        {
            SoapEnvelope reply = new SoapEnvelope();
            XmlElement response = (XmlElement)reply.Body.AppendChild(reply.CreateElement(operation + "Response", Namespace));
            if (type != typeof(void))
            {
                Write(response, operation + "Result", type, result);
            }
            return reply;
        }

        internal static SoapEnvelope Fault(string message)
        {
            SoapEnvelope reply = new SoapEnvelope();
            XmlElement fault = (XmlElement)reply.Body.AppendChild(reply.CreateElement("soap", "Fault", SoapEnvelope.SoapNamespace));
            fault.AppendChild(reply.CreateElement("faultcode")).InnerText = "soap:Server";
            fault.AppendChild(reply.CreateElement("faultstring")).InnerText = message;
            return reply;
        }

        internal static XmlElement FaultOf(SoapEnvelope envelope)
        {
            return envelope.Body.SelectSingleNode("*[local-name()='Fault' and namespace-uri()='" + SoapEnvelope.SoapNamespace + "']") as XmlElement;
        }
    }
}
