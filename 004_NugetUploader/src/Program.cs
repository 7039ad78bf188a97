/*
 * Uploads a local package file to a URL given on the command line and exits with the HTTP status
 * code the server answers. Main checks the arguments and hands the file and URL to UploadFile,
 * which streams the file as a single multipart/form-data part in a chunked PUT request and maps
 * the response, or the error response, to an integer code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;

namespace NugetUploader
{
    class Program
    {
        static void Main(string[] args)
        {
            // An upload runs only with at least two arguments and an existing file; otherwise Main
            // returns normally and the exit code is 0.
            if (args.Length >= 2)
            {
                if (File.Exists(args[0]))
                {
                    string file = args[0];
                    string url = args[1];
                    Environment.Exit(UploadFile(new FileInfo(file), url));
                }
            }
        }

        /// <summary>
        /// Returns the HTTP status as an int, for example 201 when the server creates the package.
        /// </summary>
        public static int UploadFile(FileInfo file, string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                // The callback is set on the process-wide ServicePointManager and accepts a
                // certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (object s, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors ssl) =>
                {
                    return ssl == SslPolicyErrors.None;
                };
                // Format "N" gives 32 hex digits with no hyphens, so the boundary needs no quoting
                // in the header.
                string boundary = Guid.NewGuid().ToString("N");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "PUT";
                request.PreAuthenticate = true;
                request.Timeout = 999999999;
                // With buffering off and chunked sending, the body streams without a known
                // Content-Length.
                request.AllowWriteStreamBuffering = false;
                request.MaximumAutomaticRedirections = 10;
                request.AllowAutoRedirect = true;
                request.SendChunked = true;
                request.KeepAlive = false;

                Console.WriteLine("Uploading file...");
                try
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        // The file is the form's one part, between its headers and the closing boundary.
                        byte[] header = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"package\"; filename=\"" + file.Name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                        stream.Write(header, 0, header.Length);
                        using (var sFile = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                        {
                            // The loop writes only the bytes read, so the last partial block adds
                            // no padding.
                            var buffer = new byte[1024 * 80];
                            int read = 0;
                            while ((read = sFile.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                stream.Write(buffer, 0, read);
                            }
                        }
                        // The leading CRLF ends the file part, and the trailing "--" marks the
                        // closing boundary.
                        byte[] trailer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                        stream.Write(trailer, 0, trailer.Length);
                    }
                }
                catch (IOException)
                {
                    // A server that refuses the upload (a wrong key) may answer and close before the
                    // body is written; its answer is still read below.
                }
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Only 201 counts as success, so another 2xx such as 200 prints a failure but
                // still returns its code.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    Console.WriteLine("Adding package was successfull.");
                }
                else
                {
                    Console.WriteLine("Upload failed.");
                    Console.WriteLine("Response: " + response.StatusCode.ToString());
                }
                return (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                // GetResponse throws for error statuses and the exception carries that response;
                // with no response at all, for example when the connection fails, 500 is returned.
                Console.WriteLine(ex.Message);
                using var response = ex.Response as HttpWebResponse;
                return (int)(response == null ? HttpStatusCode.InternalServerError : response.StatusCode);
            }
        }
    }
}
