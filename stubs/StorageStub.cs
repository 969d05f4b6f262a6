// Stand-in for Google Cloud Storage's JSON API (storage.googleapis.com/storage/v1 and /upload/storage/v1):
// a loopback HTTP server that the real Google.Cloud.Storage.V1 client talks to when its StorageClientBuilder
// uses EmulatorDetection.EmulatorOrProduction and STORAGE_EMULATOR_HOST holds this stub's Host.
// Objects live in memory. It answers what ObjectStorageService makes the client send: resumable uploads,
// objects get (metadata) and delete, and rewriteTo (CopyObject), with Google-style JSON errors.
// It serves no downloads (an object's mediaLink is only a name for it); tests read what it holds through Objects.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

public sealed class StorageStub : LoopbackServer
{
    public sealed record StoredObject(string Bucket, string Name, byte[] Data, string ContentType,
        long Generation, DateTimeOffset Created, DateTimeOffset Updated);

    private sealed record Session(string Bucket, string Name, string ContentType, MemoryStream Data);

    private readonly ConcurrentDictionary<(string Bucket, string Name), StoredObject> _objects = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly object _gate = new();
    private long _lastGeneration;

    /// <summary>"127.0.0.1:PORT": the value for the STORAGE_EMULATOR_HOST environment variable.</summary>
    public string Host => BaseUrl["http://".Length..];
    public IReadOnlyDictionary<(string Bucket, string Name), StoredObject> Objects => _objects;

    private StorageStub(int port) : base(port) { }

    /// <summary>Starts a stub on the given port, or on a free one when port is 0.</summary>
    public static StorageStub Start(int port = 0) => new StorageStub(port).Listen<StorageStub>();

    /// <summary>
    /// Writes a service-account key file made now, from a fresh RSA key, so that a real credential
    /// can be read and URLs signed without any real account; returns the file's path.
    /// </summary>
    public static string WriteServiceAccountKey()
    {
        using var rsa = RSA.Create(2048);
        var path = Path.Combine(Path.GetTempPath(), $"sa-{Guid.NewGuid():N}.json");
        System.IO.File.WriteAllText(path, new JsonObject
        {
            ["type"] = "service_account",
            ["project_id"] = "local-test",
            ["private_key_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant(),
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem() + "\n",
            ["client_email"] = "stub@local-test.iam.gserviceaccount.com",
            ["client_id"] = "100000000000000000001",
            ["token_uri"] = "http://127.0.0.1:9/token",
        }.ToJsonString());
        return path;
    }

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        try
        {
            // Raw path, so that an object name's %2F stays inside its segment.
            var raw = req.RawUrl ?? "/";
            var q = raw.IndexOf('?');
            var seg = (q < 0 ? raw : raw[..q]).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string Prefix(int k) => string.Join('/', seg.Take(k));
            byte[] body;
            using (var ms = new MemoryStream())
            {
                // The client gzips JSON request bodies (GZipEnabled).
                var input = req.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(req.InputStream, CompressionMode.Decompress) : req.InputStream;
                input.CopyTo(ms);
                body = ms.ToArray();
            }

            if (Prefix(4) == "upload/storage/v1/b" && seg.Length == 6 && seg[5] == "o")
                HandleUpload(ctx, seg[4], body);
            else if (seg.Length >= 4 && seg[0] == "b" && seg[2] == "o") // the client's emulator base URI has no /storage/v1
                HandleObjects(ctx, seg[1], seg[3..]);
            else
                Error(ctx, 404, $"Not found: {req.HttpMethod} {raw}", "notFound");
        }
        catch (Exception e)
        {
            try { Error(ctx, 500, e.Message, "backendError"); } catch { /* connection gone */ }
        }
    }

    // rest: {object}[/rewriteTo/b/{bucket}/o/{object}]
    private void HandleObjects(HttpListenerContext ctx, string bucket, string[] rest)
    {
        int verb = Array.IndexOf(rest, "rewriteTo");
        if (verb > 0 && ctx.Request.HttpMethod == "POST" && rest.Length >= verb + 5)
            HandleRewrite(ctx, bucket, string.Join('/', rest[..verb]), rest[verb + 2], string.Join('/', rest[(verb + 4)..]));
        else
            HandleObject(ctx, bucket, string.Join('/', rest));
    }

    /// <summary>
    /// Only resumable uploads are taken here; a simple (uploadType=media) or multipart upload gets
    /// 400, though GCS accepts both.
    /// </summary>
    private void HandleUpload(HttpListenerContext ctx, string bucket, byte[] body)
    {
        var req = ctx.Request;
        var type = req.QueryString["uploadType"];
        if (req.HttpMethod == "POST" && type == "resumable")
        {
            // The object's name and content type come in the JSON metadata of the first request.
            var meta = JsonNode.Parse(body);
            var name = (string?)meta?["name"];
            if (string.IsNullOrEmpty(name)) { Error(ctx, 400, "Required: object name", "required"); return; }
            var contentType = (string?)meta?["contentType"] ?? "application/octet-stream";
            var id = Guid.NewGuid().ToString("N");
            _sessions[id] = new Session(bucket, name, contentType, new MemoryStream());
            ctx.Response.AddHeader("Location", $"{BaseUrl}/upload/storage/v1/b/{Uri.EscapeDataString(bucket)}/o?uploadType=resumable&upload_id={id}");
            Send(ctx, 200, "application/json", []);
        }
        else if (req.HttpMethod == "PUT" && req.QueryString["upload_id"] is { } id)
        {
            if (!_sessions.TryGetValue(id, out var s)) { Error(ctx, 404, "No such upload session", "notFound"); return; }
            // Content-Range: "bytes 0-99/100", "bytes 0-99/*" (more to come) or "bytes */100" (status query).
            var range = req.Headers["Content-Range"];
            long start = s.Data.Length; long? total = null;
            // Chunks of any size are accepted, whereas GCS requires each chunk except the last to
            // be a multiple of 256 KiB.
            var m = Regex.Match(range ?? "", @"^bytes (?:\*|(\d+)-(\d+))/(\*|\d+)$");
            if (range != null && !m.Success) { Error(ctx, 400, $"Bad Content-Range: {range}", "invalid"); return; }
            if (m.Groups[1].Success) start = long.Parse(m.Groups[1].Value);
            if (m.Success && m.Groups[3].Value != "*") total = long.Parse(m.Groups[3].Value);
            if (range == null) total = body.Length;
            lock (s)
            {
                if (start > s.Data.Length) { Error(ctx, 400, "Content-Range starts past the bytes received", "invalid"); return; }
                s.Data.SetLength(start);
                s.Data.Position = start;
                s.Data.Write(body);
                if (total is long t && s.Data.Length >= t)
                {
                    _sessions.TryRemove(id, out _);
                    SendJson(ctx, 200, ToJson(Put(s.Bucket, s.Name, s.Data.ToArray(), s.ContentType)));
                    return;
                }
                if (s.Data.Length > 0) ctx.Response.AddHeader("Range", $"bytes=0-{s.Data.Length - 1}");
                Send(ctx, 308, "text/plain", []);
            }
        }
        else
            Error(ctx, 400, $"Unsupported upload request: {req.HttpMethod} uploadType={type}", "invalid");
    }

    /// <summary>
    /// The copy always finishes in one answer with done set to true, whereas GCS may answer done
    /// false with a rewriteToken, and the client then has to repeat the request.
    /// </summary>
    private void HandleRewrite(HttpListenerContext ctx, string srcBucket, string srcName, string dstBucket, string dstName)
    {
        if (!_objects.TryGetValue((srcBucket, srcName), out var src)) { NotFound(ctx, srcBucket, srcName); return; }
        var copy = ToJson(Put(dstBucket, dstName, src.Data, src.ContentType));
        SendJson(ctx, 200, new JsonObject
        {
            ["kind"] = "storage#rewriteResponse",
            ["totalBytesRewritten"] = src.Data.Length.ToString(),
            ["objectSize"] = src.Data.Length.ToString(),
            ["done"] = true,
            ["resource"] = copy,
        });
    }

    /// <summary>
    /// A GET always answers with metadata, even when alt=media asks for the bytes, which GCS would
    /// send. Preconditions such as ifGenerationMatch are ignored, where GCS answers 412 on a
    /// mismatch.
    /// </summary>
    private void HandleObject(HttpListenerContext ctx, string bucket, string name)
    {
        var method = ctx.Request.HttpMethod;
        if (!_objects.TryGetValue((bucket, name), out var obj)) { NotFound(ctx, bucket, name); return; }
        if (method == "DELETE")
        {
            _objects.TryRemove((bucket, name), out _);
            Send(ctx, 204, "text/plain", []);
        }
        else if (method == "GET")
            SendJson(ctx, 200, ToJson(obj));
        else
            Error(ctx, 405, $"Method {method} not supported here", "invalid");
    }

    /// <summary>
    /// Any bucket name is treated as existing, while GCS answers 404 for a bucket that does not
    /// exist.
    /// </summary>
    private StoredObject Put(string bucket, string name, byte[] data, string contentType)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Like GCS, a generation is a microsecond timestamp, new for every write.
            _lastGeneration = Math.Max(_lastGeneration + 1, (now - DateTimeOffset.UnixEpoch).Ticks / 10);
            var obj = new StoredObject(bucket, name, data, contentType, _lastGeneration, now, now);
            _objects[(bucket, name)] = obj;
            return obj;
        }
    }

    /// <summary>
    /// Unlike a GCS object resource, the resource built here carries no crc32c checksum.
    /// </summary>
    private JsonObject ToJson(StoredObject o)
    {
        string b = Uri.EscapeDataString(o.Bucket), n = Uri.EscapeDataString(o.Name);
        return new JsonObject
        {
            ["kind"] = "storage#object",
            ["id"] = $"{o.Bucket}/{o.Name}/{o.Generation}",
            ["selfLink"] = $"{BaseUrl}/storage/v1/b/{b}/o/{n}",
            ["mediaLink"] = $"{BaseUrl}/download/storage/v1/b/{b}/o/{n}?generation={o.Generation}&alt=media",
            ["name"] = o.Name,
            ["bucket"] = o.Bucket,
            ["generation"] = o.Generation.ToString(),
            ["metageneration"] = "1",
            ["contentType"] = o.ContentType,
            ["storageClass"] = "STANDARD",
            ["size"] = o.Data.Length.ToString(),
            ["md5Hash"] = Convert.ToBase64String(MD5.HashData(o.Data)),
            ["etag"] = Convert.ToBase64String(BitConverter.GetBytes(o.Generation)),
            ["timeCreated"] = o.Created.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            ["updated"] = o.Updated.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        };
    }

    private static void NotFound(HttpListenerContext ctx, string bucket, string name) =>
        Error(ctx, 404, $"No such object: {bucket}/{name}", "notFound");

    private static void Error(HttpListenerContext ctx, int code, string message, string reason) =>
        SendJson(ctx, code, new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }),
            },
        });

    private static void SendJson(HttpListenerContext ctx, int status, JsonNode json) =>
        Send(ctx, status, "application/json; charset=UTF-8", Encoding.UTF8.GetBytes(json.ToJsonString()));

    private static void Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }
}
