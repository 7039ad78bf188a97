using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace NugetUploader
{
    public class ProgramTests
    {
        static string FreeUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/feed/";
        }

        // A feed that records the first request and answers it with the given status.
        static async Task<(string Method, byte[] Body)> Answer(HttpListener feed, int status)
        {
            var context = await feed.GetContextAsync();
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            context.Response.StatusCode = status;
            context.Response.Close();
            return (context.Request.HttpMethod, body.ToArray());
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

        static string Package()
        {
            string file = Path.GetTempFileName();
            var bytes = new byte[200000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public void PutsTheFileAndExitsWithTheStatus()
        {
            string file = Package(), url = FreeUrl();
            using (var feed = Feed(url))
            {
                var request = Answer(feed, 201);
                Assert.Equal(201, Run(file + " " + url));
                Assert.Equal("PUT", request.Result.Method);
                Assert.Equal(File.ReadAllBytes(file), request.Result.Body);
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
                Assert.Equal(0, Run((fileExists ? Package() : "missing.nupkg") + (withUrl ? " " + url : "")));
                Assert.False(request.IsCompleted);
            }
        }

        [Theory]
        [InlineData(202)]
        [InlineData(403)]
        public void AnyOtherStatusIsReturned(int status)
        {
            string url = FreeUrl();
            using (var feed = Feed(url))
            {
                Answer(feed, status);
                Assert.Equal(status, Program.UploadFile(new FileInfo(Package()), url));
            }
        }

        [Fact]
        public void WithoutAResponseTheStatusIs500()
        {
            Assert.Equal(500, Program.UploadFile(new FileInfo(Package()), FreeUrl()));
        }
    }
}
