// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: the SOAP
// envelope and its context, written from what this project's code calls.
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3
{
    /// <summary>
    /// A SOAP 1.1 envelope (Envelope, Header, Body) with the context of the message it carries.
    /// Loading another XML text into it keeps its context, as a reply does for its request.
    /// </summary>
    public class SoapEnvelope : XmlDocument
    {
        public const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly SoapContext _context;

        public SoapEnvelope()
        {
            LoadXml("<soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Header /><soap:Body /></soap:Envelope>");
            _context = new SoapContext(this);
        }

        public SoapContext Context
        {
            get { return _context; }
        }

        /// <summary>
        /// The SOAP namespace of this envelope.
        /// </summary>
        public string CurrentSoap
        {
            get { return SoapNamespace; }
        }

        public XmlElement Header
        {
            get { return Child("Header", true); }
        }

        public XmlElement Body
        {
            get { return Child("Body", false); }
        }

        private XmlElement Child(string name, bool first)
        {
            XmlElement element = (XmlElement)DocumentElement.SelectSingleNode("*[local-name()='" + name + "' and namespace-uri()='" + SoapNamespace + "']");
            if (element == null)
            {
                element = CreateElement("soap", name, SoapNamespace);
                if (first)
                {
                    DocumentElement.PrependChild(element);
                }
                else
                {
                    DocumentElement.AppendChild(element);
                }
            }
            return element;
        }

        /// <summary>
        /// The header element with the given name and namespace, created when create is true.
        /// </summary>
        internal XmlElement HeaderElement(string prefix, string localName, string ns, bool create)
        {
            XmlElement element = (XmlElement)Header.SelectSingleNode("*[local-name()='" + localName + "' and namespace-uri()='" + ns + "']");
            if (element == null && create)
            {
                element = (XmlElement)Header.AppendChild(CreateElement(prefix, localName, ns));
            }
            return element;
        }
    }

    /// <summary>
    /// The context of one message: its addressing headers, the state shared by a request and its
    /// reply, and the credentials that filters may take tokens from.
    /// </summary>
    public class SoapContext
    {
        [ThreadStatic]
        private static SoapContext current;

        private readonly SoapEnvelope _envelope;
        private readonly AddressingHeaders _addressing;

        internal SoapContext(SoapEnvelope envelope)
        {
            _envelope = envelope;
            _addressing = new AddressingHeaders(envelope);
            OperationState = new OperationState();
            Credentials = new SoapCredentialsCollection();
        }

        /// <summary>
        /// The context of the message that this thread is processing, if any.
        /// </summary>
        public static SoapContext Current
        {
            get { return current; }
            internal set { current = value; }
        }

        public SoapEnvelope Envelope
        {
            get { return _envelope; }
        }

        public AddressingHeaders Addressing
        {
            get { return _addressing; }
        }

        public OperationState OperationState { get; internal set; }

        public SoapCredentialsCollection Credentials { get; private set; }
    }

    /// <summary>
    /// State that the filters keep from a request to its reply, by key.
    /// </summary>
    public class OperationState
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public T Get<T>(string key) where T : class
        {
            object value;
            return _items.TryGetValue(key ?? string.Empty, out value) ? value as T : null;
        }

        public void Set<T>(T value, string key) where T : class
        {
            _items[key ?? string.Empty] = value;
        }
    }

    /// <summary>
    /// Tokens given in code for one actor.
    /// </summary>
    public class SoapCredentials
    {
        private readonly SecurityTokenCollection _clientTokens = new SecurityTokenCollection();
        private readonly SecurityTokenCollection _serviceTokens = new SecurityTokenCollection();

        public SecurityTokenCollection ClientTokens
        {
            get { return _clientTokens; }
        }

        public SecurityTokenCollection ServiceTokens
        {
            get { return _serviceTokens; }
        }

        public T GetClientToken<T>() where T : SecurityToken
        {
            return First<T>(_clientTokens);
        }

        public T GetServiceToken<T>() where T : SecurityToken
        {
            return First<T>(_serviceTokens);
        }

        private static T First<T>(SecurityTokenCollection tokens) where T : SecurityToken
        {
            foreach (SecurityToken token in tokens)
            {
                if (token is T)
                {
                    return (T)token;
                }
            }
            return null;
        }
    }

    public class SoapCredentialsCollection
    {
        private readonly Dictionary<string, SoapCredentials> _byActor = new Dictionary<string, SoapCredentials>();

        public SoapCredentials this[string actor]
        {
            get
            {
                SoapCredentials credentials;
                if (!_byActor.TryGetValue(actor, out credentials))
                {
                    credentials = _byActor[actor] = new SoapCredentials();
                }
                return credentials;
            }
        }
    }

    /// <summary>
    /// A step of the message pipeline; policy assertions create one per direction and side.
    /// </summary>
    public abstract class SoapFilter
    {
        public abstract SoapFilterResult ProcessMessage(SoapEnvelope envelope);
    }

    public enum SoapFilterResult
    {
        Continue,
        Terminate
    }
}
