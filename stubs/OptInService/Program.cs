// Stand-in for the opt-in contact service: a loopback HTTP listener that prints what it receives.
// Usage: OptInService [prefix]   (default prefix http://127.0.0.1:8765/optin/)
// Each POST has its SecurityToken header and body printed to stdout and is answered 200 with an
// empty body; any other method gets 405. It serves until the process is stopped (Ctrl+C or a kill).
using System;
using System.IO;
using System.Net;

namespace OptInService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/optin/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + " (Ctrl+C to stop)");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                if (request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        body = reader.ReadToEnd();
                    Console.WriteLine("POST " + request.Url);
                    Console.WriteLine("SecurityToken: " + request.Headers["SecurityToken"]);
                    Console.WriteLine("Body: " + body);
                    response.StatusCode = 200;
                }
                else
                {
                    Console.WriteLine(request.HttpMethod + " " + request.Url + " -> 405");
                    response.StatusCode = 405;
                }
                response.ContentLength64 = 0;
                response.Close();
            }
        }
    }
}
