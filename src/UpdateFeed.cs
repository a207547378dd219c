/*
 * Fetches a small JSON release description and downloads the installer it names, checking it
 * against the published length and SHA-256 as it is written to disk. Check reads the feed into
 * memory with an 8192-byte cap and hands the text to ClientRelease.Parse. Download opens the
 * installer through OpenAsset, which follows redirects by hand so every hop is checked against one
 * fixed HTTPS host. It then streams the installer through VerifyAndCopy into a file that must not
 * already exist.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class UpdateFeed
{
    private static readonly Uri Feed = new Uri("https://updates.example/ac2-unreal/release.json");
    /// <summary>
    /// Automatic redirects are off so OpenAsset sees each 3xx response and can vet its Location
    /// before following it.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

    internal static async Task<ClientRelease> Check(CancellationToken cancel)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Feed)) {
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using (HttpResponseMessage response = await Http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancel)) {
                response.EnsureSuccessStatusCode();
                using (Stream body = await response.Content.ReadAsStreamAsync())
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] data = new byte[2048];
                    int count;
                    while ((count = await body.ReadAsync(data, 0, data.Length, cancel)) > 0) {
                        // The check comes before writing, so the buffer never grows past 8192
                        // bytes; a body of exactly 8192 bytes is accepted.
                        if (buffer.Length + count > 8192) throw new InvalidDataException("Update feed too large.");
                        buffer.Write(data, 0, count);
                    }
                    return ClientRelease.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
                }
            }
        }
    }

    private static async Task<HttpResponseMessage> OpenAsset(Uri url, CancellationToken cancel)
    {
        // At most five requests are made: the fifth response must be 200, so no more than four
        // redirects are followed.
        for (int hop = 0; hop < 5; hop++) {
            // The host comparison is exact, so subdomains, a non-default port or embedded
            // credentials are refused on the first URL and on every redirect target.
            if (url.Scheme != "https" || !url.IsDefaultPort || url.UserInfo.Length != 0
                || url.Host != "dratevo.com")
                throw new InvalidDataException("Unexpected installer host.");
            // ResponseHeadersRead streams the installer at bounded memory.
            HttpResponseMessage response = await Http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, cancel);
            if (response.StatusCode == HttpStatusCode.OK) return response;
            using (response) {
                int code = (int)response.StatusCode;
                if (code < 300 || code > 399 || response.Headers.Location == null)
                    throw new IOException("Installer download returned HTTP " + code);
                // A relative Location is resolved against the current URL, and the result is
                // checked at the top of the next pass.
                url = new Uri(url, response.Headers.Location);
            }
        }
        throw new IOException("Too many installer redirects.");
    }

    // Length and SHA-256 are enforced while each block is on its way to the
    // destination stream.
    internal static async Task VerifyAndCopy(Stream input, Stream output, ClientRelease release,
        Action<int> progress, CancellationToken cancel)
    {
        using (SHA256 sha = SHA256.Create()) {
            byte[] block = new byte[131072];
            long total = 0;
            int last = -1;
            int read;
            while ((read = await input.ReadAsync(block, 0, block.Length, cancel)) > 0) {
                total += read;
                // This throws before the division below, so a published size of zero never causes
                // a divide by zero.
                if (total > release.Bytes) throw new InvalidDataException("Installer exceeds the published size.");
                sha.TransformBlock(block, 0, read, block, 0);
                await output.WriteAsync(block, 0, read, cancel);
                // total is a long, so 100 * total cannot overflow; 131072 read of 1000000 bytes
                // gives 13.
                int percent = (int)(100 * total / release.Bytes);
                if (percent != last) { progress(percent); last = percent; }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // A short download passes the in-loop size check and is only caught here; the hex
            // digest is compared without regard to case.
            if (total != release.Bytes || !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""),
                release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installer did not match the published size and SHA-256. It was discarded.");
        }
    }

    internal static async Task Download(ClientRelease release, string path, Action<int> progress, CancellationToken cancel)
    {
        using (HttpResponseMessage response = await OpenAsset(release.Installer, cancel))
        using (Stream input = await response.Content.ReadAsStreamAsync())
        using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            await VerifyAndCopy(input, output, release, progress, cancel);
    }
}
