// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: WS-Addressing
// headers and endpoint references, written from what this project's code calls. The headers
// live in the envelope's XML, so they travel with it.
using System;
using System.Xml;

namespace Microsoft.Web.Services3.Addressing
{
    /// <summary>
    /// An element whose value is a URI.
    /// </summary>
    public class OpenAttributeUriElement
    {
        public OpenAttributeUriElement(Uri value)
        {
            Value = value;
        }

        public Uri Value { get; set; }
    }

    public class Address : OpenAttributeUriElement
    {
        public Address(Uri value) : base(value)
        {
        }
    }

    public class MessageID : OpenAttributeUriElement
    {
        public MessageID(Uri value) : base(value)
        {
        }
    }

    public class RelatesTo : OpenAttributeUriElement
    {
        public RelatesTo(Uri value) : base(value)
        {
        }
    }

    public class To : OpenAttributeUriElement
    {
        public To(Uri value) : base(value)
        {
        }
    }

    /// <summary>
    /// Where a message goes: the logical address, and the transport address (via) it is
    /// delivered to.
    /// </summary>
    public class EndpointReference
    {
        public EndpointReference(Uri address) : this(address, address)
        {
        }

        public EndpointReference(Uri address, Uri via)
        {
            Address = new Address(address);
            Via = via;
        }

        public Address Address { get; private set; }

        public Uri Via { get; private set; }
    }

    /// <summary>
    /// The WS-Addressing headers of an envelope.
    /// </summary>
    public class AddressingHeaders
    {
        public const string Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private readonly SoapEnvelope _envelope;

        internal AddressingHeaders(SoapEnvelope envelope)
        {
            _envelope = envelope;
        }

        public string Action
        {
            get { return Text("Action"); }
            set { SetText("Action", value); }
        }

        public MessageID MessageID
        {
            get { return Text("MessageID") == null ? null : new MessageID(new Uri(Text("MessageID"))); }
            set { SetText("MessageID", value == null ? null : value.Value.ToString()); }
        }

        public RelatesTo RelatesTo
        {
            get { return Text("RelatesTo") == null ? null : new RelatesTo(new Uri(Text("RelatesTo"))); }
            set { SetText("RelatesTo", value == null ? null : value.Value.ToString()); }
        }

        public To To
        {
            get { return Text("To") == null ? null : new To(new Uri(Text("To"))); }
            set { SetText("To", value == null ? null : value.Value.ToString()); }
        }

        /// <summary>
        /// Where the reply goes; a reply is addressed To it.
        /// </summary>
        public EndpointReference ReplyTo
        {
            get { return Reference("ReplyTo"); }
            set { SetReference("ReplyTo", value); }
        }

        public EndpointReference From
        {
            get { return Reference("From"); }
            set { SetReference("From", value); }
        }

        private string Text(string name)
        {
            XmlElement element = _envelope.HeaderElement("wsa", name, Namespace, false);
            return element == null ? null : element.InnerText;
        }

        private void SetText(string name, string value)
        {
            if (value == null)
            {
                XmlElement element = _envelope.HeaderElement("wsa", name, Namespace, false);
                if (element != null)
                {
                    element.ParentNode.RemoveChild(element);
                }
                return;
            }
            _envelope.HeaderElement("wsa", name, Namespace, true).InnerText = value;
        }

        private EndpointReference Reference(string name)
        {
            XmlElement element = _envelope.HeaderElement("wsa", name, Namespace, false);
            return element == null ? null : new EndpointReference(new Uri(element.InnerText));
        }

        private void SetReference(string name, EndpointReference value)
        {
            SetText(name, null);
            if (value != null)
            {
                XmlElement element = _envelope.HeaderElement("wsa", name, Namespace, true);
                element.AppendChild(_envelope.CreateElement("wsa", "Address", Namespace)).InnerText = value.Address.Value.ToString();
            }
        }
    }
}
