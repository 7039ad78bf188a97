using Deployment_Client.Components;
using Deployment_Client.Models;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DeploymentClient.Tests
{
    public class SecurityTests
    {
        private readonly Settings _settings = new Settings(true);

        public SecurityTests()
        {
            // Each test gets its own program folder, so one test's authKey file never reaches
            // another.
            _settings.ProgramFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(_settings.ProgramFolderPath);
            _settings.ComputerUID = "computer-1";
        }

        /// <summary>Answers each request with what answer returns; null answers 401.</summary>
        internal static HttpListener Serve(Func<HttpListenerRequest, string, string> answer, out string baseUrl)
        {
            // Binding port 0 lets the system pick a free port, which is released again for
            // HttpListener to claim.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(async () =>
            {
                // Requests are handled one at a time, in arrival order.
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    string body = answer(context.Request, new StreamReader(context.Request.InputStream).ReadToEnd());
                    if (body == null)
                        context.Response.StatusCode = 401;
                    else
                    {
                        byte[] data = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    // A null body is sent with only the 401 status, which WebClient raises as an
                    // exception.
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void PairClient_keeps_an_existing_pairing_unless_forced()
        {
            int pairings = 0;
            string computerUID = null;
            using (Serve((request, body) =>
            {
                pairings++;
                computerUID = (string)JObject.Parse(body)["computerUID"];
                return "{\"authKey\":\"auth" + pairings + "\",\"domainKey\":\"domain\"}";
            }, out string baseUrl))
            {
                _settings.BaseURL = baseUrl;

                Assert.True(new Security(_settings).PairClient(false));
                Assert.Equal("computer-1", computerUID);

                // A new Security reads the saved file, as after a restart, so PairClient then
                // sends no request.
                Security restarted = new Security(_settings);
                Assert.Equal("auth1", restarted.AuthKey);
                Assert.True(restarted.PairClient(false));
                Assert.Equal(1, pairings);

                // force pairs again even with stored keys, and the file is overwritten.
                Assert.True(restarted.PairClient(true));
                Assert.Equal(2, pairings);
                Assert.Equal("auth2", (string)JObject.Parse(File.ReadAllText(restarted.AuthKeyFile))["authKey"]);
            }
        }

        [Fact]
        public void PairClient_fails_when_the_server_cannot_pair()
        {
            using (Serve((request, body) => null, out string baseUrl))
            {
                _settings.BaseURL = baseUrl;
                Security security = new Security(_settings);
                Assert.False(security.PairClient(false));
                // A refused pairing writes no key file.
                Assert.False(File.Exists(security.AuthKeyFile));
            }
        }

        [Fact]
        public void GetToken_sends_the_salted_auth_key_and_fails_when_refused()
        {
            Security security = new Security(_settings) { AuthKey = "auth" };
            using (Serve((request, body) => request.QueryString["computerUID"] == "computer-1" && request.QueryString["key"] == security.SaltSecretWithTime("auth") ? "token-1" : null, out string baseUrl))
            {
                _settings.BaseURL = baseUrl;
                Assert.True(security.GetToken());
                Assert.Equal("token-1", security.token);

                // The server refuses the wrong salted key with a 401, so GetToken returns false.
                security.AuthKey = "wrong";
                Assert.False(security.GetToken());
            }
        }

        [Fact]
        public void EncryptString_is_read_by_the_same_domain_only()
        {
            Security security = new Security(_settings) { DomainKey = "domain" };
            string encrypted = security.EncryptString("10.0.0.5");

            // The random IV makes each encryption of the same text differ.
            Assert.NotEqual(encrypted, security.EncryptString("10.0.0.5"));
            Assert.Equal("10.0.0.5", security.DecryptString(encrypted));
            // Another domain's key gives "", and so does text that is not Base64.
            Assert.Equal("", new Security(_settings) { DomainKey = "other" }.DecryptString(encrypted));
            Assert.Equal("", security.DecryptString("not base64"));
        }

        [Fact]
        public void SaltSecretWithTime_hashes_the_secret_with_the_current_window()
        {
            Security security = new Security(_settings);
            // The window is computed the same way SaltSecretWithTime computes it, with 3600
            // seconds.
            long window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600;
            string expected;
            using (SHA256 sha = SHA256.Create())
                expected = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("secret:" + window))).Replace("-", "").ToLower();

            Assert.Equal(expected, security.SaltSecretWithTime("secret", 3600));
            // This holds only while the default window length is not 3600 seconds.
            Assert.NotEqual(security.SaltSecretWithTime("secret", 3600), security.SaltSecretWithTime("secret"));
        }

        [Fact]
        public void Sources_are_authenticated_by_feed_version_and_kind()
        {
            _settings.FeedBaseURL = "http://api.test/feed/";
            _settings.FeedBaseURLV2 = "http://api.test/feeds/";
            Security security = new Security(_settings) { AuthKey = "auth", DomainKey = "domain" };
            // Feed URLs are expected to carry the auth key salted with 120-second windows.
            string salt = security.SaltSecretWithTime("auth", 120);

            Source v1 = new Source { Uid = "src", Url = "old" };
            Assert.Equal("http://api.test/feed/src/computer-1/" + salt + "/", StringHelper.GetAuthenticatedSource(v1, _settings, security).Url);
            // The source passed in keeps its Url, so a new source comes back.
            Assert.Equal("old", v1.Url);
            Assert.Equal("http://api.test/feeds/src/computer-1/" + salt + "/", StringHelper.GetAuthenticatedSource(new Source { Uid = "src", Version = 2 }, _settings, security).Url);
            // An external source keeps its own URL, with no key appended.
            Assert.Equal("http://feed.test/x/", StringHelper.GetAuthenticatedSource(new Source { External = true, Url = "http://feed.test/x/" }, _settings, security).Url);

            // A LAN source gets the domain key, salted per hour, appended as a path segment.
            Assert.Equal("http://10.0.0.5:44445/" + security.SaltSecretWithTime("domain", 3600) + "/", StringHelper.CheckAndAuthLocalSource("http://10.0.0.5:44445/", _settings, security));
        }
    }
}
