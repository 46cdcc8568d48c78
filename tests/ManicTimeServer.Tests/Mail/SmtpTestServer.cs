/*
 * Runs an aiosmtpd process as a throwaway SMTP server on a free loopback port and reads the mails
 * it stores in a temporary maildir folder. The constructor blocks until the port accepts a
 * connection. Messages reads the files in the maildir's new folder, and Dispose kills the process
 * and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ManicTimeServer.Tests.Mail;

/// <summary>Debian's python3-aiosmtpd on a free loopback port, keeping each message in a maildir.</summary>
public sealed class SmtpTestServer : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("mts-smtp-").FullName;

    public SmtpTestServer()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped at once so aiosmtpd can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Creates the tmp, new and cur folders of a maildir inside the temporary folder.
        foreach (var folder in new[] { "tmp", "new", "cur" })
            Directory.CreateDirectory(Path.Combine(_folder, folder));
        // Debian's python3-aiosmtpd is for the system's python3, which a python3 earlier on the PATH may hide
        var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
        _process = Process.Start(new ProcessStartInfo(python,
            $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_folder}") { RedirectStandardError = true })!;
        // Polls up to 100 times at 100 ms, about ten seconds, and stops early if the process
        // exits. The first connection that succeeds returns from the constructor.
        for (var i = 0; i < 100 && !_process.HasExited; i++)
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
        // Reached on timeout or early exit; standard error is redirected so its text can explain
        // the failure.
        throw new InvalidOperationException("aiosmtpd did not start: " + _process.StandardError.ReadToEnd());
    }

    public int Port { get; }

    /// <summary>The messages received, their HTML decoded.</summary>
    public string[] Messages()
        => Directory.GetFiles(Path.Combine(_folder, "new")).Select(f => Regex.Replace(File.ReadAllText(f),
            @"(Content-Type: text/html(?:[^\n]*\n)+?\n)([A-Za-z0-9+/=\n]+)",
            m => m.Groups[1].Value + Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value.Replace("\n", ""))))).ToArray();

    /// <summary>Stops the server; mails sent afterwards fail.</summary>
    public void Dispose()
    {
        // Once the folder is gone, Dispose has already run, so a second call does nothing.
        // MailTests disposes the listener inside a test and again in its own Dispose.
        if (!Directory.Exists(_folder))
            return;
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, true);
    }
}
