using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ExpressGuard.Tests;

/// <summary>A webhook receiver on 127.0.0.1 that keeps what is posted and answers with a set status.</summary>
public sealed class WebhookListener : IDisposable
{
    private readonly HttpListener _http = new();
    public BlockingCollection<(string Body, string? Signature)> Received { get; } = new();
    public int Status { get; set; } = 200;
    public string Url { get; }

    public WebhookListener()
    {
        // Port 0 asks the OS for a free port. The probe is stopped only to learn that number, so
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/hook/";
        _http.Prefixes.Add(Url);
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // Closing _http in Dispose makes GetContextAsync throw, and that is how this loop
                // ends.
                try { c = await _http.GetContextAsync(); } catch (Exception) { return; }
                using (var reader = new StreamReader(c.Request.InputStream)) Received.Add((reader.ReadToEnd(), c.Request.Headers["X-Signature-256"]));
                // Status is read for each request, so a test can change the answer between posts.
                c.Response.StatusCode = Status;
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _http.Close();
}

/// <summary>A mail server on 127.0.0.1 that takes every message (no TLS, no login) and keeps it.</summary>
public sealed class SmtpListener : IDisposable
{
    private readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
    public BlockingCollection<string> Messages { get; } = new();
    public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;

    public SmtpListener()
    {
        _tcp.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _tcp.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        writer.WriteLine("220 localhost ESMTP");
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            // Only the first word counts, in any case. Verbs this server does not handle, such as
            // MAIL and RCPT, still get 250.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO") writer.WriteLine("250 localhost");
            else if (verb == "DATA")
            {
                writer.WriteLine("354 go on");
                var message = new StringBuilder();
                // Lines are collected until one holds only "." or the stream ends, and they are
                // kept exactly as sent.
                for (string? l; (l = reader.ReadLine()) != null && l != ".";) message.AppendLine(l);
                Messages.Add(message.ToString());
                writer.WriteLine("250 queued");
            }
            else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
            else writer.WriteLine("250 ok");
        }
    }

    public void Dispose() => _tcp.Stop();
}
