// Replaces the Sharp.Xmpp package, which is not served here, with the members that the Worker
// calls. It speaks XMPP over TCP: opens the stream, with tls turns it into TLS through STARTTLS
// (the server's certificate is checked as the system does), logs in with SASL PLAIN, binds a
// resource, sends initial presence, then reads incoming stanzas on a thread of its own.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Sharp.Xmpp.Core;

namespace Sharp.Xmpp
{
    /// <summary>
    /// An XMPP address, node@domain/resource.
    /// </summary>
    public class Jid
    {
        private readonly string value;

        public Jid(string value)
        {
            this.value = value;
        }

        public static implicit operator Jid(string value) => new Jid(value);

        public override string ToString() => value;
    }
}

namespace Sharp.Xmpp.Core
{
    /// <summary>
    /// A received chat message.
    /// </summary>
    public class Message
    {
        public string Body { get; }

        public Message(string body)
        {
            Body = body;
        }
    }
}

namespace Sharp.Xmpp.Client
{
    public class MessageEventArgs : EventArgs
    {
        public Jid Jid { get; }
        public Message Message { get; }

        public MessageEventArgs(Jid jid, Message message)
        {
            Jid = jid;
            Message = message;
        }
    }

    public class XmppClient : IDisposable
    {
        private readonly string hostname;
        private readonly string username;
        private readonly int port;
        private readonly bool tls;
        private readonly object writeLock = new object();
        private TcpClient tcp;
        private Stream stream;
        private XmlReader reader;
        private volatile bool connected;

        public string Password { get; }
        public Jid Jid { get; private set; }
        public bool Connected => connected;

        public event EventHandler<MessageEventArgs> Message;

        public XmppClient(string hostname, string username, string password, int port = 5222, bool tls = true)
        {
            this.hostname = hostname;
            this.username = username;
            Password = password;
            this.port = port;
            this.tls = tls;
        }

        /// <summary>
        /// Logs in and binds a resource; throws when the server can't be reached, offers no TLS while
        /// tls is set, or refuses the login.
        /// </summary>
        public void Connect()
        {
            tcp = new TcpClient();
            tcp.Connect(hostname, port);
            tcp.ReceiveTimeout = 30000;
            stream = tcp.GetStream();

            XElement features = OpenStream();
            if (tls)
            {
                if (!features.Elements().Any(e => e.Name.LocalName == "starttls"))
                {
                    Close();
                    throw new AuthenticationException("XMPP server " + hostname + " offers no TLS.");
                }
                Write("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
                if (ReadElement()?.Name.LocalName != "proceed")
                {
                    Close();
                    throw new AuthenticationException("XMPP server " + hostname + " refused TLS.");
                }
                var ssl = new SslStream(stream);
                stream = ssl;
                ssl.AuthenticateAsClient(hostname);
                OpenStream();
            }

            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + username + "\0" + Password));
            Write("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + credentials + "</auth>");
            XElement answer = ReadElement();
            if (answer?.Name.LocalName != "success")
            {
                Close();
                throw new AuthenticationException("XMPP login failed for " + username + "@" + hostname);
            }

            OpenStream();
            Write("<iq type='set' id='bind_1'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/></iq>");
            XElement bound;
            while ((bound = ReadElement()) != null && bound.Attribute("id")?.Value != "bind_1")
            {
            }
            XElement jid = bound?.Descendants().FirstOrDefault(e => e.Name.LocalName == "jid");
            if (jid == null)
            {
                Close();
                throw new IOException("XMPP resource binding failed for " + username + "@" + hostname);
            }
            Jid = jid.Value;

            Write("<presence/>");
            tcp.ReceiveTimeout = 0;
            connected = true;
            new Thread(ReadLoop) { IsBackground = true, Name = "XMPP " + Jid }.Start();
        }

        public void SendMessage(Jid to, string body)
        {
            var message = new XElement("message",
                new XAttribute("type", "chat"),
                new XAttribute("to", to.ToString()),
                new XElement("body", body));
            Write(message.ToString(SaveOptions.DisableFormatting));
        }

        public void Close()
        {
            if (tcp == null)
                return;
            try
            {
                if (connected)
                    Write("</stream:stream>");
            }
            catch (IOException)
            {
            }
            connected = false;
            tcp.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private void ReadLoop()
        {
            try
            {
                XElement stanza;
                while ((stanza = ReadElement()) != null)
                {
                    XElement body = stanza.Elements().FirstOrDefault(e => e.Name.LocalName == "body");
                    if (stanza.Name.LocalName == "message" && body != null)
                        Message?.Invoke(this, new MessageEventArgs((string)stanza.Attribute("from"), new Core.Message(body.Value)));
                }
            }
            catch (Exception)
            {
                // The socket was closed or the stream broke off.
            }
            connected = false;
        }

        /// <summary>
        /// Starts a new stream, as at the beginning and after STARTTLS or a SASL login, and returns its features.
        /// </summary>
        private XElement OpenStream()
        {
            Write("<?xml version='1.0'?><stream:stream to='" + hostname +
                  "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false });
            reader.MoveToContent();
            XElement features = ReadElement();
            if (features?.Name.LocalName != "features")
                throw new IOException("XMPP server sent no stream features.");
            return features;
        }

        /// <summary>
        /// Reads the next top-level element of the stream, or null when the stream ends. It leaves the
        /// reader on that element's end, so it never waits for more than the element itself.
        /// </summary>
        private XElement ReadElement()
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == 0)
                    return null;
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
                {
                    using (XmlReader element = reader.ReadSubtree())
                        return XElement.Load(element);
                }
            }
            return null;
        }

        private void Write(string xml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            lock (writeLock)
                stream.Write(bytes, 0, bytes.Length);
        }
    }
}
