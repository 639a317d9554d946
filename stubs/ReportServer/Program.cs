// Stand-in for the reporting server. It listens on the loopback address and port given on its
// command line, answers GET .../ping with a few headers, and takes a POST on any path: a body
// sent as application/x-gzip is un-gzipped, then the path and body are written to standard
// output and to a numbered file in the output directory, and the answer is 200.
// Usage: ReportServer ADDRESS PORT [OUTPUT_DIRECTORY]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

public static class ReportServer
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ReportServer ADDRESS PORT [OUTPUT_DIRECTORY]");
            Environment.Exit(2);
        }
        var outputDirectory = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "report-server");
        Start(args[0], int.Parse(args[1]), outputDirectory, Console.Out);
        Console.WriteLine("Listening on http://" + args[0] + ":" + args[1] + "/, writing to " + outputDirectory);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening and serves requests on a background thread until the listener is stopped.
    /// </summary>
    public static HttpListener Start(string address, int port, string outputDirectory, TextWriter output)
    {
        Directory.CreateDirectory(outputDirectory);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://" + address + ":" + port + "/");
        listener.Start();
        var received = 0;
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = context.Request;
                var response = context.Response;
                var path = request.Url.PathAndQuery;
                if (request.HttpMethod == "POST")
                {
                    Stream body = request.InputStream;
                    if (request.ContentType == "application/x-gzip")
                    {
                        body = new GZipStream(body, CompressionMode.Decompress);
                    }
                    string text;
                    using (var reader = new StreamReader(body))
                    {
                        text = reader.ReadToEnd();
                    }
                    received++;
                    var record = request.HttpMethod + " " + path + " (" + request.ContentType + ")\n" + text + "\n";
                    File.WriteAllText(Path.Combine(outputDirectory, received.ToString("D6") + ".txt"), record);
                    lock (output)
                    {
                        output.Write(record);
                        output.Flush();
                    }
                }
                else if (request.HttpMethod == "GET" && request.Url.AbsolutePath.EndsWith("/ping"))
                {
                    response.Headers["X-Server-Time"] = DateTime.UtcNow.ToString("o");
                    response.Headers["X-Received-Posts"] = received.ToString();
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
