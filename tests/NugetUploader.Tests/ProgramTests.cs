using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace NugetUploader
{
    public class ProgramTests : IDisposable
    {
        readonly string package = Path.GetTempFileName();

        public ProgramTests()
        {
            var bytes = new byte[200000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(package, bytes);
        }

        public void Dispose() => File.Delete(package);

        static string FreeUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/feed/";
        }

        // A feed that records the first request and answers it with the given status; without
        // readBody it answers before the body has come, as a server that refuses the key may.
        static async Task<(string Method, string ContentType, byte[] Body)> Answer(HttpListener feed, int status, bool readBody = true)
        {
            var context = await feed.GetContextAsync();
            var body = new MemoryStream();
            if (readBody)
                context.Request.InputStream.CopyTo(body);
            context.Response.StatusCode = status;
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.ContentType, body.ToArray());
        }

        static HttpListener Feed(string url)
        {
            var feed = new HttpListener();
            feed.Prefixes.Add(url);
            feed.Start();
            return feed;
        }

        static int Run(string args)
        {
            var p = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, args) { UseShellExecute = false });
            p.WaitForExit();
            return p.ExitCode;
        }

        [Fact]
        public void PutsTheFileAndExitsWithTheStatus()
        {
            string url = FreeUrl();
            using (var feed = Feed(url))
            {
                var request = Answer(feed, 201);
                Assert.Equal(201, Run(package + " " + url));
                Assert.Equal("PUT", request.Result.Method);
                // The body is a multipart form whose one file part, under the boundary the content type names, is the package.
                string boundary = Regex.Match(request.Result.ContentType, "^multipart/form-data; boundary=(.+)$").Groups[1].Value;
                Assert.NotEqual("", boundary);
                var latin1 = Encoding.GetEncoding("ISO-8859-1");
                string body = latin1.GetString(request.Result.Body), end = "\r\n--" + boundary + "--\r\n";
                int start = body.IndexOf("\r\n\r\n") + 4;
                Assert.StartsWith("--" + boundary + "\r\nContent-Disposition: form-data; name=\"package\"; filename=", body);
                Assert.EndsWith(end, body);
                Assert.Equal(latin1.GetString(File.ReadAllBytes(package)), body.Substring(start, body.Length - start - end.Length));
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void WithoutAFileOrAUrlNothingIsSentAndTheExitCodeIs0(bool fileExists, bool withUrl)
        {
            string url = FreeUrl();
            using (var feed = Feed(url))
            {
                var request = Answer(feed, 201);
                Assert.Equal(0, Run((fileExists ? package : "missing.nupkg") + (withUrl ? " " + url : "")));
                Assert.False(request.IsCompleted);
            }
        }

        [Theory]
        [InlineData(202, true)]
        [InlineData(403, true)]
        [InlineData(401, false)]
        public void AnyOtherStatusIsReturned(int status, bool readBody)
        {
            string url = FreeUrl();
            using (var feed = Feed(url))
            {
                Answer(feed, status, readBody);
                Assert.Equal(status, Program.UploadFile(new FileInfo(package), url));
            }
        }

        [Fact]
        public void WithoutAResponseTheStatusIs500()
        {
            Assert.Equal(500, Program.UploadFile(new FileInfo(package), FreeUrl()));
        }
    }
}
