/*
 * Starts the stub sign-in service under mono on a free loopback port with the single account
 * alice:pw1, and points the code under test at it through the WSSESSION_URL environment variable.
 * The valid-password test reads the key and secret the stub prints for each sign-in, recomputes
 * the HMAC-SHA512 signature over the URL plus the header's timestamp, and compares the whole
 * header. xUnit builds a new instance for each test, so each test gets its own service process,
 * which Dispose kills.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ExcelWsSession.Tests
{
    public class AuthenticatorTests : IDisposable
    {
        const string Url = "https://ws.university.example/some/api";
        readonly Process service;

        public AuthenticatorTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            service = Process.Start(new ProcessStartInfo("mono", "WsSession.exe " + prefix + " alice:pw1")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Blocks until the service reports it is listening, so no request is sent before it is
            // ready.
            Assert.Equal("listening on " + prefix, service.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("WSSESSION_URL", prefix + "authentication/services/rest/v1/ws/session");
        }

        public void Dispose()
        {
            service.Kill();
        }

        [Fact]
        public void AuthHeaderSignsUrlWithIssuedKeyAndAppendsActor()
        {
            foreach (string url in new[] { Url, "GET " + Url })
            foreach (string actor in new[] { null, "bob" })
            {
                string header = new Authenticator().AuthHeader("alice", "pw1", url, actor);
                // The stub prints "NETID APIKEY SHAREDSECRET" once per successful sign-in, so each
                // of the four calls must trigger exactly one sign-in.
                string[] issued = service.StandardOutput.ReadLine().Split(' ');
                // For "URL-Encoded-WsSession-Key K,S,T,bob", index 2 gives T.
                string timestamp = header.Split(',')[2];
                byte[] hash = new HMACSHA512(Encoding.UTF8.GetBytes(issued[2])).ComputeHash(Encoding.UTF8.GetBytes(url + timestamp));
                Assert.Equal("URL-Encoded-WsSession-Key " + issued[1] + "," + Convert.ToBase64String(hash) + "," + timestamp + (actor == null ? "" : "," + actor), header);
            }
        }

        [Fact]
        public void AuthHeaderRefusesWrongPassword()
        {
            Assert.Equal("Invalid Username or Password", new Authenticator().AuthHeader("alice", "wrong", Url));
            // An unknown netId gets an empty body with status 200 rather than 401, yet must give
            // the same message.
            Assert.Equal("Invalid Username or Password", new Authenticator().AuthHeader("", "", Url));
        }
    }
}
