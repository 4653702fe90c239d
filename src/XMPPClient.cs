/*
 * A console program that reads credentials from the command line, stores them on a shared static
 * client, attaches three handlers that print the client's events, and then connects. Main checks
 * the argument count and fills in the client before calling Run, so Connect always runs with a
 * username and password already set. Messages, notes and errors then reach the console through the
 * event handlers.
 */
using System;
using PSClientLibrary;

namespace PubSubXMPP
{
    class XMPPClient
    {
        /// <summary>
        /// Static, so Main can set it up before the instance exists and the instance handlers can
        /// still use it.
        /// </summary>
        protected static PSClient m_client = new PSClient();

        [STAThread]
        static void Main(string[] args)
        {
            XMPPClient app = new XMPPClient();

            // With the arguments "alice secret", Username and Password are set. Adding a third
            // argument also overrides Hostname. No arguments, or more than three, print the usage
            // line and exit without connecting.
            switch (args.Length)
            {
                case 0:
                    Console.WriteLine("\r\nUsage: PubSubXMPP username password [hostname]");
                    return;

                case 1:
                    // One argument never leads to a connection. Only the help flags print the
                    // longer text, and any other single argument exits silently.
                    if (args[0] == "-?" || args[0] == "?")
                    {
                        Console.WriteLine("\r\n********************");
                        Console.WriteLine("\r\nThis application will display incoming messages from the PubSub.com XMPP server.");
                        Console.WriteLine("The default hostname is xmpp.pubsub.com.");
                        Console.WriteLine("\r\nUsage: PubSubXMPP username password [hostname]");
                        Console.WriteLine("\r\n********************");
                    }
                    return;

                case 2:
                    m_client.Username = args[0];
                    m_client.Password = args[1];
                    break;

                case 3:
                    m_client.Username = args[0];
                    m_client.Password = args[1];
                    m_client.Hostname = args[2];
                    break;

                default:
                    Console.WriteLine("\r\nUsage: PubSubXMPP username password [hostname]");
                    return;
            }

            app.Run();
        }

        protected void Run()
        {
            // The handlers are attached before Connect, so anything the client reports while
            // connecting reaches a handler.
            m_client.NewMessage += new PSClient.NewMessageHandler(m_client_NewMessage);
            m_client.NotificationMessage += new PSClient.NotificationMessageHandler(m_client_NotificationMessage);
            m_client.SystemError += new PSClient.SystemErrorHandler(m_client_SystemError);

            ConnectResult rc = m_client.Connect();

            // Any result not listed below prints nothing.
            switch (rc)
            {
                case ConnectResult.CR_SUCCESS:
                    Console.WriteLine("Connected.");
                    break;

                case ConnectResult.CR_AUTH_FAILED:
                    Console.WriteLine("\r\nUser authentication failed!");
                    Console.WriteLine("\r\nUsage: PubSubXMPP username password [hostname]");
                    break;

                case ConnectResult.CR_TIMEDOUT:
                    Console.WriteLine("connection timed out");
                    break;

                case ConnectResult.CR_FATAL:
                    Console.WriteLine("fatal error!");
                    break;
            }
        }

        void m_client_NewMessage(object source, NewMessageEventArgs e)
        {
            Console.WriteLine("Message for topic " + e.TopicID + ":");

            // Each item is printed on its own line under the topic header.
            foreach (string item in e.Items)
            {
                Console.WriteLine(item);
            }
        }

        void m_client_NotificationMessage(object source, NotificationMessageEventArgs e)
        {
            Console.WriteLine("\r\nNOTE:\r\n" + e.Message);
        }

        void m_client_SystemError(object source, SystemErrorEventArgs e)
        {
            // Only the exception's message is shown, not its type or stack trace.
            Console.WriteLine("\r\nERROR:\r\n" + e.ExceptionObject.Message);
        }
    }
}
