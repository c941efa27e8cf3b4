// A stand-in for the Application Insights ingestion service, which can't be reached from here.
// It listens on http://127.0.0.1:PORT/ (PORT from the command line), takes each POST to /v2/track,
// writes each telemetry item in its body to standard output, one JSON line each, and answers 200
// with the count of items it received.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace IngestionStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v2/track")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                Stream body = request.InputStream;
                if (request.Headers["Content-Encoding"] == "gzip")
                    body = new GZipStream(body, CompressionMode.Decompress);
                string text;
                using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    text = reader.ReadToEnd();

                // The channel sends its items as newline-delimited JSON.
                int count = 0;
                foreach (string line in text.Split('\n'))
                {
                    if (line.Trim().Length == 0)
                        continue;
                    Console.WriteLine(line.Trim());
                    count++;
                }

                byte[] answer = Encoding.UTF8.GetBytes(string.Format("{{\"itemsReceived\":{0},\"itemsAccepted\":{0},\"errors\":[]}}", count));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
