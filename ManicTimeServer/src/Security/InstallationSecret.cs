using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The secret of this installation, made in the data folder on the first start; the key and IV of the stored secrets' cipher are set from it.
/// </summary>
public class InstallationSecret : IHostedService
{
    /// <summary>
    /// Depends on ServerApp.DataFolder, which Program.Build sets before the host starts.
    /// </summary>
    public static string FilePath => Path.Combine(ServerApp.DataFolder, "Installation.key");

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Made only once. Deleting the file gives a new secret, and secrets encrypted with the old
        // one can no longer be decrypted.
        if (!File.Exists(FilePath))
            await File.WriteAllTextAsync(FilePath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), cancellationToken).ConfigureAwait(false);

        // Needs at least 32 bytes after decoding, or the ranges below throw and start-up fails.
        var secret = Convert.FromBase64String(await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false));
        // Bytes 0 to 23 are the 24-byte key, and bytes 24 to 31 the 8-byte IV.
        TripleDesCipher.SetKey(secret[..24]);
        TripleDesCipher.SetIv(secret[24..32]);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
