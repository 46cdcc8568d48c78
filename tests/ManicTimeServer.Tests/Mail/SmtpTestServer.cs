using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ManicTimeServer.Tests.Mail;

/// <summary>Debian's python3-aiosmtpd on a free loopback port, keeping each message in a maildir.</summary>
public sealed class SmtpTestServer : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("mts-smtp-").FullName;

    public SmtpTestServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("python3",
            $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_folder}") { RedirectStandardError = true })!;
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("aiosmtpd did not start: " + _process.StandardError.ReadToEnd());
    }

    public int Port { get; }

    /// <summary>The messages received, their quoted-printable text decoded.</summary>
    public string[] Messages()
    {
        var folder = Path.Combine(_folder, "new");
        return !Directory.Exists(folder)
            ? []
            : Directory.GetFiles(folder).Select(f => Regex.Replace(File.ReadAllText(f).Replace("=\r\n", "").Replace("=\n", ""),
                "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString())).ToArray();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, true);
    }
}
