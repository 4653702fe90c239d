// Stand-in for the real XMPP server: `dotnet run stubs/XMPPServer.cs -- USER PASSWORD` serves one client at a time on
// 127.0.0.1:5222 and logs in only USER with PASSWORD. Then it sends each line of its input: `topic|item|item` as a pubsub
// event, any other line as a notice (e.g. `news|first|second`, `hello`). When the input ends, it ends the stream and exits.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Xml;
using System.Xml.Linq;

var listener = new TcpListener(IPAddress.Loopback, 5222);
listener.Start();
while (true)
{
    using var client = listener.AcceptTcpClient();
    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
    var reader = XmlReader.Create(writer.BaseStream);
    reader.MoveToContent();
    writer.Write("<stream:stream from='localhost' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");
    reader.Read();
    reader.MoveToContent();
    var login = XElement.Load(reader.ReadSubtree()).Elements().First().Elements().Select(e => e.Value).ToArray();
    if (login[0] != args[0] || login[1] != args[1])
    {
        writer.Write("<iq type='error' id='auth'><error code='401'/></iq></stream:stream>");
        continue;
    }
    writer.Write("<iq type='result' id='auth'/>");
    for (string? line; (line = Console.ReadLine()) != null; )
    {
        var parts = line.Split('|').Select(SecurityElement.Escape).ToArray();
        writer.Write(parts.Length > 1
            ? $"<message><event xmlns='http://jabber.org/protocol/pubsub#event'><items node='{parts[0]}'>{string.Concat(parts.Skip(1).Select(i => $"<item>{i}</item>"))}</items></event></message>"
            : $"<message><body>{parts[0]}</body></message>");
    }
    writer.Write("</stream:stream>");
    return;
}
