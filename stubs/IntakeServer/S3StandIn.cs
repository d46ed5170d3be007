// Stand-in for the part of Amazon S3's REST API that Uploader calls, which can't be reached here:
// not the real service. Path-style requests; objects are kept as files under
// <data>/<bucket>/<key>, uploads in progress under <data>/.uploads/<id>/. Signatures are not checked.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AutoIntake.Stubs;

public static class S3StandIn
{
    static readonly XNamespace Ns = "http://s3.amazonaws.com/doc/2006-03-01/";

    public static WebApplication Start(string url, string data)
    {
        var app = Server.Create(url);
        var uploads = Path.Combine(data, ".uploads");
        Directory.CreateDirectory(uploads);
        app.Run(async ctx =>
        {
            var req = ctx.Request;
            var q = req.Query;
            var path = req.Path.Value!.TrimStart('/');
            var slash = path.IndexOf('/');
            var bucket = slash < 0 ? path : path[..slash];
            var key = slash < 0 ? "" : path[(slash + 1)..];
            var file = Path.Combine(data, bucket, key);
            var upload = q.ContainsKey("uploadId") ? Path.Combine(uploads, Path.GetFileName(q["uploadId"].ToString())) : null;
            var noOverwrite = req.Headers.IfNoneMatch == "*";

            if (upload != null && !Directory.Exists(upload))
            {
                await Error(ctx, 404, "NoSuchUpload", "The specified upload does not exist.");
                return;
            }
            switch (req.Method)
            {
                case "GET" when key == "" && q["list-type"] == "2":
                    await Xml(ctx, List(Path.Combine(data, bucket), bucket, q["prefix"].ToString(),
                        int.TryParse(q["max-keys"], out var max) ? max : 1000, q["continuation-token"].ToString()));
                    break;
                case "PUT" when upload != null:
                {
                    var part = await ReadBody(req);
                    await File.WriteAllBytesAsync(Path.Combine(upload, $"{int.Parse(q["partNumber"]!):D5}"), part);
                    ctx.Response.Headers.ETag = ETag(part);
                    break;
                }
                case "PUT":
                {
                    var body = await ReadBody(req);
                    var tmp = Path.Combine(uploads, Guid.NewGuid().ToString("N"));
                    await File.WriteAllBytesAsync(tmp, body);
                    if (!await Store(ctx, tmp, file, noOverwrite)) return;
                    ctx.Response.Headers.ETag = ETag(body);
                    break;
                }
                case "POST" when q.ContainsKey("uploads"):
                {
                    var id = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Path.Combine(uploads, id));
                    await Xml(ctx, new XElement(Ns + "InitiateMultipartUploadResult",
                        new XElement(Ns + "Bucket", bucket), new XElement(Ns + "Key", key), new XElement(Ns + "UploadId", id)));
                    break;
                }
                case "POST" when upload != null:
                {
                    // Join the parts the request lists, in its order, into the object.
                    var listed = (await XDocument.LoadAsync(req.Body, LoadOptions.None, ctx.RequestAborted)).Descendants().Where(e => e.Name.LocalName == "PartNumber")
                        .Select(e => Path.Combine(upload, $"{int.Parse(e.Value):D5}")).ToList();
                    if (listed.Count == 0 || listed.Any(p => !File.Exists(p)))
                    {
                        await Error(ctx, 400, "InvalidPart", "One or more of the specified parts could not be found.");
                        return;
                    }
                    var tmp = Path.Combine(uploads, Guid.NewGuid().ToString("N"));
                    await using (var joined = File.Create(tmp))
                        foreach (var p in listed)
                            await using (var part = File.OpenRead(p)) await part.CopyToAsync(joined);
                    if (!await Store(ctx, tmp, file, noOverwrite)) return;
                    Directory.Delete(upload, true);
                    await Xml(ctx, new XElement(Ns + "CompleteMultipartUploadResult",
                        new XElement(Ns + "Bucket", bucket), new XElement(Ns + "Key", key),
                        new XElement(Ns + "ETag", $"\"{Guid.NewGuid():N}-{listed.Count}\"")));
                    break;
                }
                case "GET" when upload != null:
                    await Xml(ctx, Parts(upload, bucket, key, q["uploadId"].ToString(),
                        int.TryParse(q["part-number-marker"], out var marker) ? marker : 0,
                        int.TryParse(q["max-parts"], out var maxParts) ? maxParts : 1000));
                    break;
                case "DELETE" when upload != null:
                    Directory.Delete(upload, true);
                    ctx.Response.StatusCode = 204;
                    break;
                default:
                    await Error(ctx, 501, "NotImplemented", "The stand-in does not serve this request.");
                    break;
            }
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>Moves a finished body into place; with If-None-Match: * an existing key is a 412.</summary>
    static async Task<bool> Store(HttpContext ctx, string tmp, string file, bool noOverwrite)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try { File.Move(tmp, file, overwrite: !noOverwrite); return true; }
        catch (IOException) when (File.Exists(file))
        {
            File.Delete(tmp);
            await Error(ctx, 412, "PreconditionFailed", "At least one of the pre-conditions you specified did not hold");
            return false;
        }
    }

    /// <summary>The request body; aws-chunked bodies are unframed, and their trailers dropped.</summary>
    static async Task<byte[]> ReadBody(HttpRequest req)
    {
        var raw = new MemoryStream();
        await req.Body.CopyToAsync(raw);
        var b = raw.ToArray();
        if (!req.Headers.ContentEncoding.ToString().Contains("aws-chunked") &&
            !req.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-"))
            return b;
        var body = new MemoryStream();
        for (var pos = 0; ;)
        {
            var eol = Array.IndexOf(b, (byte)'\n', pos);
            var size = Convert.ToInt32(Encoding.ASCII.GetString(b, pos, eol - pos).Split(';')[0].Trim(), 16);
            if (size == 0) return body.ToArray();
            body.Write(b, eol + 1, size);
            pos = eol + 1 + size + 2;
        }
    }

    static XElement List(string root, string bucket, string prefix, int max, string after)
    {
        var keys = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => (Key: Path.GetRelativePath(root, f).Replace('\\', '/'), Info: new FileInfo(f)))
                .Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(o.Key, after) > 0)
                .OrderBy(o => o.Key, StringComparer.Ordinal).ToList()
            : [];
        var page = keys.Take(max).ToList();
        var truncated = keys.Count > page.Count;
        return new XElement(Ns + "ListBucketResult",
            new XElement(Ns + "Name", bucket), new XElement(Ns + "Prefix", prefix),
            new XElement(Ns + "KeyCount", page.Count), new XElement(Ns + "MaxKeys", max),
            new XElement(Ns + "IsTruncated", truncated ? "true" : "false"),
            truncated ? new XElement(Ns + "NextContinuationToken", page[^1].Key) : null,
            page.Select(o => new XElement(Ns + "Contents",
                new XElement(Ns + "Key", o.Key),
                new XElement(Ns + "LastModified", o.Info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")),
                new XElement(Ns + "Size", o.Info.Length),
                new XElement(Ns + "StorageClass", "STANDARD"))));
    }

    static XElement Parts(string upload, string bucket, string key, string id, int marker, int max)
    {
        var parts = Directory.EnumerateFiles(upload).Select(f => (Number: int.Parse(Path.GetFileName(f)), File: f))
            .Where(p => p.Number > marker).OrderBy(p => p.Number).ToList();
        var page = parts.Take(max).ToList();
        var truncated = parts.Count > page.Count;
        return new XElement(Ns + "ListPartsResult",
            new XElement(Ns + "Bucket", bucket), new XElement(Ns + "Key", key), new XElement(Ns + "UploadId", id),
            new XElement(Ns + "PartNumberMarker", marker), new XElement(Ns + "MaxParts", max),
            new XElement(Ns + "IsTruncated", truncated ? "true" : "false"),
            page.Count > 0 ? new XElement(Ns + "NextPartNumberMarker", page[^1].Number) : null,
            page.Select(p => new XElement(Ns + "Part",
                new XElement(Ns + "PartNumber", p.Number),
                new XElement(Ns + "ETag", ETag(File.ReadAllBytes(p.File))),
                new XElement(Ns + "Size", new FileInfo(p.File).Length))));
    }

    static string ETag(byte[] bytes) => $"\"{Convert.ToHexStringLower(MD5.HashData(bytes))}\"";

    static Task Xml(HttpContext ctx, XElement root)
    {
        ctx.Response.ContentType = "application/xml";
        return ctx.Response.WriteAsync(new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString());
    }

    static Task Error(HttpContext ctx, int status, string code, string message)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/xml";
        return ctx.Response.WriteAsync(new XElement("Error", new XElement("Code", code), new XElement("Message", message)).ToString());
    }
}
