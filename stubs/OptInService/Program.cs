// Stand-in for the opt-in contact service: a loopback HTTP listener that checks and prints what it
// receives.
// Usage: OptInService [token] [prefix]   (defaults: local-test-token, the SalesForceOptInAuthToken of
// src/App.config, and http://127.0.0.1:8765/optin/)
// A POST whose SecurityToken header is not the token is answered 401; one whose body is not a
// submission (JSON with a Submission list) in which every entry has an e-mail address gets 400; any
// other POST has its addresses printed to stdout and is answered 200. Other methods get 405. A bad
// request does not end the service: it serves until the process is stopped (Ctrl+C or a kill).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Newtonsoft.Json.Linq;

namespace OptInService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string token = args.Length > 0 ? args[0] : "local-test-token";
            string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8765/optin/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + " (Ctrl+C to stop)");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    HttpListenerResponse response = context.Response;
                    response.StatusCode = Answer(context.Request, token);
                    response.ContentLength64 = 0;
                    response.Close();
                }
                catch (Exception ex)
                {
                    // The client went away or sent something the listener could not take.
                    Console.WriteLine("Request dropped: " + ex.Message);
                }
            }
        }

        private static int Answer(HttpListenerRequest request, string token)
        {
            if (request.HttpMethod != "POST")
            {
                Console.WriteLine(request.HttpMethod + " " + request.Url + " -> 405");
                return 405;
            }

            if (request.Headers["SecurityToken"] != token)
            {
                Console.WriteLine("POST " + request.Url + " with SecurityToken '" + request.Headers["SecurityToken"] + "' -> 401");
                return 401;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                body = reader.ReadToEnd();

            List<string> addresses = ReadAddresses(body, out JToken messageGuid);
            if (addresses == null)
            {
                Console.WriteLine("POST " + request.Url + " with body '" + body + "' -> 400");
                return 400;
            }

            Console.WriteLine("Accepted: " + string.Join(", ", addresses) + " (MessageGuid " + messageGuid + ")");
            return 200;
        }

        /// <summary>
        /// The e-mail addresses of the submission, or null when the body is not one.
        /// </summary>
        private static List<string> ReadAddresses(string body, out JToken messageGuid)
        {
            messageGuid = null;
            try
            {
                JObject submission = JObject.Parse(body);
                messageGuid = submission["MessageGuid"];
                List<string> addresses = ((JArray)submission["Submission"]).Select(entry => (string)entry["Email"]).ToList();
                // MailAddress throws on a missing or malformed address.
                addresses.ForEach(address => new MailAddress(address));
                return addresses.Count > 0 ? addresses : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
