/*
 * Connects to an XMPP server over one TCP stream, logs in with the jabber:iq:auth exchange, then
 * hands the socket to a background thread that reads stanzas one at a time. Connect and Listen
 * share the socket, writer and reader fields, and Listen is started only after authentication
 * succeeds. Pubsub event items become NewMessage events, message bodies become NotificationMessage
 * events, and exceptions become SystemError. Events raised after login fire on the listener
 * thread.
 */
using System.Net.Sockets;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace PSClientLibrary
{
    public enum ConnectResult { CR_SUCCESS, CR_AUTH_FAILED, CR_TIMEDOUT, CR_FATAL }

    public class NewMessageEventArgs : EventArgs
    {
        public string TopicID { get; set; }
        public List<string> Items { get; set; }
    }

    public class NotificationMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class SystemErrorEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; set; }
    }

    /// <summary>
    /// Logs in to an XMPP server and raises events for the topic messages, notices and errors that follow.
    /// </summary>
    public class PSClient
    {
        public delegate void NewMessageHandler(object source, NewMessageEventArgs e);
        public delegate void NotificationMessageHandler(object source, NotificationMessageEventArgs e);
        public delegate void SystemErrorHandler(object source, SystemErrorEventArgs e);

        public event NewMessageHandler NewMessage;
        public event NotificationMessageHandler NotificationMessage;
        public event SystemErrorHandler SystemError;

        public string Username { get; set; }
        public string Password { get; set; }
        public string Hostname { get; set; } = "xmpp.pubsub.com";

        TcpClient m_tcp;
        StreamWriter m_writer;
        XmlReader m_reader;

        public ConnectResult Connect()
        {
            try
            {
                m_tcp = new TcpClient(Hostname, 5222) { ReceiveTimeout = 10000 };
                m_writer = new StreamWriter(m_tcp.GetStream()) { AutoFlush = true };
                // The server answers with its own open stream element. MoveToContent only
                // positions the reader on that start tag, so the Read in NextStanza steps into its
                // children.
                m_writer.Write("<stream:stream to='" + Hostname + "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");
                m_reader = XmlReader.Create(m_writer.BaseStream);
                m_reader.MoveToContent();
                m_writer.Write("<iq type='set' id='auth'><query xmlns='jabber:iq:auth'><username>" + SecurityElement.Escape(Username)
                    + "</username><password>" + SecurityElement.Escape(Password) + "</password><resource>PSClient</resource></query></iq>");
                // If the stream ends instead of replying, NextStanza returns null, and the
                // resulting exception falls to the general catch as CR_FATAL.
                if ((string)NextStanza().Attribute("type") != "result")
                {
                    m_tcp.Close();
                    return ConnectResult.CR_AUTH_FAILED;
                }
                m_writer.Write("<presence/>");
                // Zero removes the 10-second handshake limit, so the listener can wait
                // indefinitely between messages.
                m_tcp.ReceiveTimeout = 0;
                new Thread(Listen).Start();
                return ConnectResult.CR_SUCCESS;
            }
            catch (IOException ex) when ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut)
            {
                return ConnectResult.CR_TIMEDOUT;
            }
            catch (Exception ex)
            {
                SystemError?.Invoke(this, new SystemErrorEventArgs { ExceptionObject = ex });
                return ConnectResult.CR_FATAL;
            }
        }

        XElement NextStanza()
        {
            m_reader.Read();
            // ReadSubtree loads just one stanza, because the enclosing stream element stays open
            // for the whole session. The stream's end tag or the end of input yields null, which
            // stops Listen.
            return m_reader.MoveToContent() == XmlNodeType.Element ? XElement.Load(m_reader.ReadSubtree()) : null;
        }

        void Listen()
        {
            XNamespace ev = "http://jabber.org/protocol/pubsub#event";
            try
            {
                for (XElement msg; (msg = NextStanza()) != null; )
                {
                    XElement items = msg.Element(ev + "event")?.Element(ev + "items");
                    // The body element is unprefixed and inherits the stream's jabber:client
                    // default namespace, so it is looked up in the message's own namespace.
                    XElement body = msg.Element(msg.Name.Namespace + "body");
                    if (items != null)
                    {
                        NewMessage?.Invoke(this, new NewMessageEventArgs { TopicID = (string)items.Attribute("node"), Items = items.Elements(ev + "item").Select(i => i.Value).ToList() });
                    }
                    else if (body != null)
                    {
                        NotificationMessage?.Invoke(this, new NotificationMessageEventArgs { Message = body.Value });
                    }
                }
            }
            catch (Exception ex)
            {
                SystemError?.Invoke(this, new SystemErrorEventArgs { ExceptionObject = ex });
            }
            // Reached both when the stream ends and after an error, so the socket is closed either
            // way.
            m_tcp.Close();
        }
    }
}
