// Stand-in for the vendor's web server, which can't be had here. It serves update files from a folder under
// /public/products/ and answers the licence service at /api/CheckActivation.asmx, refusing every order.
// The library keeps its host names: point an application at this server as its HTTP proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace VendorServer
{
    /// <summary>
    /// Serves the vendor's update files and licence service on an HttpListener.
    /// </summary>
    public class Server : IDisposable
    {
        private const string ServiceNamespace = "http://vendor.example/public/";

        private readonly HttpListener listener = new HttpListener();

        private readonly string folder;

        /// <summary>
        /// Gets the requests answered so far: "GET path" for files, "IsOrderValid n" for the licence service.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>
        /// Starts serving on the prefix (such as http://*:8080/) the update files in the folder.
        /// </summary>
        public Server(string prefix, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: VendorServer.exe PREFIX FOLDER   (e.g. 'http://*:8080/' updates)");
                Environment.Exit(2);
            }
            new Server(args[0], args[1]);
            Console.WriteLine("Vendor server stand-in on {0}, serving {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception x)
                {
                    Console.Error.WriteLine(x.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string name = Path.GetFileName(path);
            if (request.HttpMethod == "GET" && path == "/public/products/" + name && name.Length > 0)
            {
                Log("GET " + path);
                string file = Path.Combine(folder, name);
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = "text/xml";
                Send(response, File.ReadAllBytes(file));
            }
            else if (request.HttpMethod == "POST" && path == "/api/CheckActivation.asmx")
            {
                XNamespace ns = ServiceNamespace;
                long order = (long)XDocument.Load(request.InputStream).Descendants(ns + "IsOrderValid").Single().Element(ns + "oid");
                Log("IsOrderValid " + order);
                response.ContentType = "text/xml; charset=utf-8";
                Send(response, Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<IsOrderValidResponse xmlns=\"" + ServiceNamespace + "\"><IsOrderValidResult>false</IsOrderValidResult></IsOrderValidResponse>" +
                    "</soap:Body></soap:Envelope>"));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private void Log(string request)
        {
            lock (Requests)
            {
                Requests.Add(request);
            }
            Console.WriteLine(request);
        }

        private static void Send(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
