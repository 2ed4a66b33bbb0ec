/*
 * Downloads an update to a local path, resuming from whatever bytes already exist there with an
 * HTTP Range request. When a hash is given, it checks the finished file against a hex SHA-256.
 * DownloadAsync walks the addresses from Candidates and gives each up to three DownloadOnceAsync
 * attempts. A transport error is retried after a growing pause. A hash mismatch deletes the file
 * and stops everything. Progress is reported as a fraction of 1.
 */
namespace SolnoRo.Core.Api;

using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

/// <summary>
/// Докачиваемая загрузка обновления с проверкой SHA-256.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;

    public UpdateDownloader(HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        })
        {
            // Whole-transfer time is bounded only by the caller's token; connecting still times
            // out after 10 seconds.
            Timeout = Timeout.InfiniteTimeSpan, // размер нагрузки неизвестен заранее
        };
    }

    /// <summary>Адреса загрузки: исходный и, для основного хоста, тот же путь на резервном хосте.</summary>
    public static IReadOnlyList<string> Candidates(string url)
    {
        var list = new List<string> { url };
        // Only URLs on the primary API host get a second address: the fallback host with the
        // scheme's default port, keeping scheme, path and query. Any other URL yields a one-item
        // list.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host == new Uri(OrrisApi.BaseUrl).Host)
            list.Add(new UriBuilder(uri) { Host = new Uri(OrrisApi.FallbackUrl).Host, Port = -1 }.Uri.ToString());
        return list;
    }

    public async Task DownloadAsync(string url, string path, string? sha256,
        IProgress<double>? progress, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var candidate in Candidates(url))
        {
            // The partial file stays on disk between attempts, so each retry, even on the other
            // host, resumes from its current length.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    await DownloadOnceAsync(candidate, path, progress, ct).ConfigureAwait(false);
                    if (sha256 != null && !await VerifyAsync(path, sha256, ct).ConfigureAwait(false))
                    {
                        // Deleting the file makes any later run start from zero instead of
                        // resuming the bad bytes.
                        File.Delete(path);
                        throw new InvalidDataException("SHA-256 не совпал");
                    }
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (InvalidDataException)
                {
                    throw; // битый файл — на следующий хоп не идём
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
                {
                    last = ex;
                    // Pauses of 1, 2 and 3 seconds. The third also runs before moving to the next
                    // address.
                    await Task.Delay(1000 * (attempt + 1), ct).ConfigureAwait(false);
                }
            }
        }
        // Reached after three failed attempts on each address. The inner exception is the last
        // transport error seen.
        throw new IOException("Не удалось скачать обновление", last);
    }

    private async Task DownloadOnceAsync(string url, string path, IProgress<double>? progress, CancellationToken ct)
    {
        // The existing length is the resume offset. For example, 3 MB on disk sends "Range:
        // bytes=3145728-".
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            req.Headers.Range = new RangeHeaderValue(have, null);

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A 416 is taken as "already complete"; only the later SHA-256 check, when a hash is
        // given, can reject the file.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            return; // на диске уже весь файл

        resp.EnsureSuccessStatusCode();
        // A 200 reply means a full body, and FileMode.Create below then truncates the old bytes.
        if (resp.StatusCode != HttpStatusCode.PartialContent)
            have = 0; // сервер проигнорировал Range: качаем с нуля
        // For a 206 reply, Content-Length covers only the remainder. So 3 MB on disk plus 7 MB
        // remaining gives a 10 MB total, and reports start near 0.3. A fresh download without
        // Content-Length gets total 0 and reports nothing.
        long total = have + (resp.Content.Headers.ContentLength ?? 0);

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(path,
            have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        var buf = new byte[64 * 1024];
        long done = have;
        while (true)
        {
            int n = await src.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n == 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            done += n;
            if (total > 0)
                progress?.Report((double)done / total);
        }
    }

    /// <summary>SHA-256 файла против манифеста.</summary>
    public static async Task<bool> VerifyAsync(string path, string sha256, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // Trim and case-insensitive comparison accept lower-case hex with surrounding whitespace
        // in the manifest value.
        return string.Equals(Convert.ToHexString(hash), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
