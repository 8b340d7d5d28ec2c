using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace EPGFBA.Tests
{
    // Starts the host with the README's start script, and stops it after the tests
    public sealed class Host : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private readonly Process start = Process.Start(Path.Combine(Root, "start.sh"));

        public Host()
        {
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    Get(null).Close();
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(1000);
                }
            }
            throw new TimeoutException("the host did not start");
        }

        public HttpWebResponse Get(string cookies)
        {
            HttpWebRequest request = WebRequest.CreateHttp("http://127.0.0.1:8080/");
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Cookie] = cookies;
            return (HttpWebResponse)request.GetResponse();
        }

        public static string Body(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            Process.Start("kill", start.Id.ToString()).WaitForExit();
            start.WaitForExit();
        }
    }

    public class ModuleTests : IClassFixture<Host>
    {
        private const string Authorization = "Basic dXNlcjpwYXNzd29yZA==";
        private readonly Host host;

        public ModuleTests(Host host)
        {
            this.host = host;
        }

        // The five cookies as a client makes them for a certificate's public key
        private static string Cookies(string certificate, TimeSpan ttl, string missing = null, string cadata = null)
        {
            string certificates = Path.Combine(Host.Root, "stubs/certs");
            X509Certificate2 cert = new X509Certificate2(Path.Combine(certificates, certificate + ".pfx"), File.ReadAllText(Path.Combine(certificates, "password.txt")).Trim());
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
            using (Aes aes = Aes.Create())
            {
                Func<byte[], string> encrypt = data => Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
                Dictionary<string, string> cookies = new Dictionary<string, string>
                {
                    { "cadata", cadata ?? encrypt(Encoding.Unicode.GetBytes(Authorization)) },
                    { "cadataKey", Convert.ToBase64String(rsa.Encrypt(aes.Key, true)) },
                    { "cadataIV", Convert.ToBase64String(rsa.Encrypt(aes.IV, true)) },
                    { "cadataSig", "signature" },
                    { "cadataTTL", encrypt(BitConverter.GetBytes((DateTime.UtcNow + ttl).Ticks).Concat(new byte[] { 5 }).ToArray()) }
                };
                cookies.Remove(missing ?? "");
                return string.Join("; ", cookies.Select(cookie => cookie.Key + "=" + cookie.Value));
            }
        }

        private static string Log()
        {
            return File.ReadAllText(Path.Combine(Host.Root, "run/epgfba.log"));
        }

        [Theory]
        [InlineData("binding")]
        [InlineData("signing")]
        public void Restores_the_authorization_for_each_certificate(string certificate)
        {
            string page = Host.Body(host.Get(Cookies(certificate, TimeSpan.FromHours(1))));

            Assert.Contains("Authorization: " + Authorization, page);
            Assert.Contains("Flags: 5", page);
            Assert.DoesNotContain("logoff", page);
        }

        [Theory]
        [InlineData("cadataSig", 1, null, "cadataSig: not found or EMPTY", "not found or EMPTY] cadataSig")]
        [InlineData(null, -1, null, "Cookies timeout: reached", "LoginTimeout  440")]
        [InlineData(null, 1, "not*base64", "FormatException AES symetric Auth header: thrown", "FormatException AES symetric Auth header")]
        public void Refuses_with_event_222_naming_the_cause(string missing, int ttlHours, string cadata, string cause, string logLine)
        {
            using (HttpWebResponse response = host.Get(Cookies("binding", TimeSpan.FromHours(ttlHours), missing, cadata)))
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/owa/logoff.owa", response.Headers[HttpResponseHeader.Location]);
                Assert.DoesNotContain("Authorization", Host.Body(response));
            }
            Assert.Contains(Directory.GetFiles(Path.Combine(Host.Root, "run/eventlog/Application"), "*.log").Select(File.ReadAllText),
                entry => entry.StartsWith("InstanceID: 222") && entry.Contains("EPG Web failed to apply user credentials") && entry.Contains(cause));
            Assert.Contains(logLine, Log());
        }

        [Fact]
        public void Loading_logs_the_initialized_line()
        {
            Assert.Contains("OwaGuradModule Initialized", Log());
        }
    }
}
