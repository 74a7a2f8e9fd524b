// Stand-in for the university's WsSession sign-in service.
// WsSession.exe PREFIX NETID:PASSWORD... gives a known pair a fresh token as JSON and prints
// "NETID APIKEY SHAREDSECRET"; a known netId with a wrong password gets 401, anything else an empty body.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace WsSession
{
    class Program
    {
        static void Main(string[] args)
        {
            var users = args.Skip(1).Select(pair => pair.Split(new[] { ':' }, 2)).ToList();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                int person = users.FindIndex(user => user[0] == form["netId"] && user[1] == form["password"]);
                string body = "";
                if (person >= 0)
                {
                    string apiKey = RandomHex(16), sharedSecret = RandomHex(32);
                    body = new JavaScriptSerializer().Serialize(new
                    {
                        personId = (person + 1).ToString(),
                        expireDate = DateTime.Now.AddMinutes(double.Parse(form["timeout"])),
                        apiKey,
                        sharedSecret
                    });
                    Console.WriteLine(form["netId"] + " " + apiKey + " " + sharedSecret);
                }
                else if (users.Any(user => user[0] == form["netId"])) context.Response.StatusCode = 401;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string RandomHex(int length)
        {
            byte[] bytes = new byte[length];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
