/*
 * Tests ClientUpdater against update trees written by Publish: a folder source filling and
 * repairing a client, an HTTP source fetching only the missing chunks of a file, a tampered
 * signature, and ClientVersionWatch seeing a newer version. Publish signs each manifest with a key
 * created once per test run, and the updater is given its public key, so only manifests written
 * here verify. FolderServer serves the same tree over loopback with byte ranges and counts the
 * bytes it sends per path, which is how the chunk test proves what was downloaded.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Tests;

/// <summary>Writes a manifest signed with the tests' own key and its objects tree, as an update host serves them.</summary>
internal static class Publish
{
    /// <summary>
    /// A P-256 key made once; PublicKey is its SubjectPublicKeyInfo in Base64, the form
    /// ClientUpdater is given.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    internal static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// chunkSize 0 writes files without chunk lists.
    /// </summary>
    internal static void Write(string root, string version, Dictionary<string, byte[]> files,
        int chunkSize = 0, string product = "R2: Origin")
    {
        static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
        var m = new ClientManifest { Product = product, Version = version, ChunkSize = chunkSize };
        foreach (var (path, data) in files)
        {
            // Chunk hashes are listed only for files larger than a positive chunk size; 2.5 MiB
            // with 1 MiB chunks gives three hashes, the last covering half a MiB.
            m.Files.Add(new ManifestFile
            {
                Path = path, Size = data.Length, Sha256 = Sha(data),
                Chunks = data.Length > chunkSize && chunkSize > 0 ? data.Chunk(chunkSize).Select(Sha).ToList() : null,
            });
            // Objects are stored under objects, then the first two hex characters, then the full
            // hash, so identical content such as Shared lands on one path.
            var obj = Path.Combine(root, "objects", Sha(data)[..2], Sha(data));
            Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
            File.WriteAllBytes(obj, data);
        }
        // The signature covers these exact bytes, so any change to the manifest file breaks it.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(m, ClientManifest.Json);
        File.WriteAllBytes(Path.Combine(root, ClientUpdater.ManifestName), bytes);
        File.WriteAllText(Path.Combine(root, ClientUpdater.SignatureName),
            Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256)));
    }
}

public class ClientUpdateTests
{
    /// <summary>
    /// 100 bytes used by two paths, so the updater fetches it once and copies it.
    /// </summary>
    private static readonly byte[] Shared = RandomNumberGenerator.GetBytes(100);

    // Two paths share one content, which is downloaded once and copied.
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["r2client.exe"] = RandomNumberGenerator.GetBytes(3000),
        ["data/a.pak"] = RandomNumberGenerator.GetBytes(5000),
        ["data/b.pak"] = Shared,
        ["data/c.pak"] = Shared,
    };

    private static void AssertFiles(string dir, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, path)));
    }

    [Fact]
    public async Task FolderSourceFillsAFreshClientFindsItCurrentAndRepairsAChangedFile()
    {
        var (src, dir) = (TestEnv.TempDir("src"), TestEnv.TempDir("client"));
        Publish.Write(src, "1.0", Files);
        var updater = new ClientUpdater(new FolderUpdateSource(src), Publish.PublicKey);

        var plan = await updater.CheckAsync(dir, false, null, default);
        // In a fresh folder every file is planned.
        Assert.Equal(Files.Count, plan.Items.Count);
        Assert.True((await updater.UpdateAsync(dir, plan, null, default)).UpToDate);
        AssertFiles(dir, Files);
        Assert.True((await updater.CheckAsync(dir, false, null, default)).UpToDate);

        // The damaged copy keeps its 5000-byte size but not its content, and the check with true
        // reports just that file.
        File.WriteAllBytes(Path.Combine(dir, "data", "a.pak"), new byte[5000]);
        var broken = await updater.CheckAsync(dir, true, null, default);
        Assert.Equal("data/a.pak", Assert.Single(broken.Items).File.Path);
        Assert.True((await updater.UpdateAsync(dir, broken, null, default)).UpToDate);
        AssertFiles(dir, Files);
    }

    [Fact]
    public async Task HttpSourceDownloadsOnlyTheChunksAPartlyPresentFileLacks()
    {
        var (src, dir) = (TestEnv.TempDir("src"), TestEnv.TempDir("client"));
        const int mib = 1 << 20;
        // 5 * mib / 2 is 2,621,440 bytes, three chunks of 1, 1 and 0.5 MiB.
        var big = RandomNumberGenerator.GetBytes(5 * mib / 2);
        var files = new Dictionary<string, byte[]> { ["r2client.exe"] = Files["r2client.exe"], ["big.pak"] = big };
        Publish.Write(src, "1.0", files, chunkSize: mib);
        // The installed copy holds the first chunk, a damaged second one and no third.
        File.WriteAllBytes(Path.Combine(dir, "big.pak"), big.Take(mib).Concat(new byte[mib]).ToArray());
        using var server = new FolderServer(src);
        using var http = new HttpClient();
        var updater = new ClientUpdater(new HttpUpdateSource(http, server.Url), Publish.PublicKey);

        var plan = await updater.CheckAsync(dir, false, null, default);
        // Only the first chunk of the installed copy matches, so 1 MiB counts as present.
        Assert.Equal(mib, plan.LocalBytes);
        Assert.True((await updater.UpdateAsync(dir, plan, null, default)).UpToDate);
        AssertFiles(dir, files);
        // ObjectKey from a ManifestFile holding only the hash gives the path the server counted
        // big.pak's object under.
        var bigObject = new ManifestFile { Sha256 = Convert.ToHexStringLower(SHA256.HashData(big)) }.ObjectKey;
        // 1,572,864 bytes were sent, which is the damaged second chunk and the missing third.
        Assert.Equal(big.Length - mib, server.Sent[bigObject]);
    }

    [Fact]
    public async Task ABadSignatureIsRefusedAndTheWatchReportsANewerSignedManifest()
    {
        var src = TestEnv.TempDir("src");
        var source = new FolderUpdateSource(src);
        Publish.Write(src, "1.0", Files);
        // The watch starts from the verified 1.0 version and its signature.
        var known = await new ClientUpdater(source, Publish.PublicKey).FetchSignedManifestAsync(default);
        var watch = new ClientVersionWatch();
        watch.SetKnown(known.Manifest.Version, known.Signature);

        Publish.Write(src, "1.1", Files);
        Assert.Equal("1.1", await watch.PollAsync(source, Publish.PublicKey, default));

        // One trailing space changes the signed bytes, so the signature no longer matches.
        File.AppendAllText(Path.Combine(src, ClientUpdater.ManifestName), " ");
        // With no retry delays, the signature failure is reported without waiting.
        var updater = new ClientUpdater(source, Publish.PublicKey) { ManifestRetryDelays = [] };
        var ex = await Assert.ThrowsAsync<UpdateException>(() => updater.FetchManifestAsync(default));
        Assert.Equal("manifest_signature", ex.Code);
    }

    /// <summary>Serves a folder on 127.0.0.1 with byte ranges and counts the body bytes sent per path.</summary>
    private sealed class FolderServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Keyed by the request path without its leading slash.
        /// </summary>
        public readonly ConcurrentDictionary<string, long> Sent = new();
        public Uri Url { get; }

        public FolderServer(string root)
        {
            Url = new Uri($"http://127.0.0.1:{TestEnv.FreePort()}/");
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                    Serve(root, await _listener.GetContextAsync());
            });
        }

        private void Serve(string root, HttpListenerContext ctx)
        {
            using var resp = ctx.Response;
            // The leading slash is trimmed because Path.Combine would otherwise treat the path as
            // rooted and drop root.
            var rel = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            var path = Path.Combine(root, rel);
            if (!File.Exists(path)) { resp.StatusCode = 404; return; }
            var data = File.ReadAllBytes(path);
            // With no Range header the whole file is sent.
            long from = 0, to = data.Length - 1;
            if (ctx.Request.Headers["Range"] is { } range)
            {
                // "bytes=1048576-" gives from 1048576, and to stays on the last byte.
                var r = range["bytes=".Length..].Split('-');
                from = long.Parse(r[0]);
                if (r[1].Length > 0) to = long.Parse(r[1]);
                resp.StatusCode = 206;
                resp.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
            }
            // Adds this response's body length to the path's running total.
            Sent.AddOrUpdate(rel, to - from + 1, (_, n) => n + to - from + 1);
            resp.ContentLength64 = to - from + 1;
            resp.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }

        /// <summary>
        /// Closing the listener ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
