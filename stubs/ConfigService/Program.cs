// Stand-in for the configuration web service that the Worker asks at APIBaseUrl for its XMPP
// server. The real service is outside this program and can't be had here.
// Usage: ConfigService.exe APIBaseUrl [XMPPHost] [XMPPPort] [Note]
// XMPPHost defaults to localhost and XMPPPort to 5222; an empty XMPPHost makes every answer an error.
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

internal static class Program
{
    static void Main(string[] args)
    {
        var url = new Uri(args[0]);
        string host = args.Length > 1 ? args[1] : "localhost";
        int port = args.Length > 2 ? int.Parse(args[2]) : 5222;
        string note = args.Length > 3 ? args[3] : null;

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + url.Port + "/");
        listener.Start();
        Console.WriteLine("Listening on " + url);

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            object reply;
            if (string.IsNullOrWhiteSpace(host))
            {
                reply = new { Status = "Error", Message = "No XMPP host is configured." };
            }
            else
            {
                reply = new { Status = "Success", XMPPHost = host, XMPPPort = port, Note = note };
            }

            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
