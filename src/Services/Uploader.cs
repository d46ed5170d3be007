using System.Net;
using System.Text.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace AutoIntake.Services;

/// <summary>
/// Pushes intake material into the S3 bucket and writes each session's finished marker.
/// </summary>
public sealed class Uploader : IDisposable
{
    private const long SinglePutLimit = 32L << 20; // up to this: one PUT, whole file.
    private const long MinPart = 32L << 20; // smallest part for multipart; S3's own floor would be 5 MiB.
    private const int MaxParts = 9000; // S3 allows 10000; headroom for parts a retry leaves behind.

    // Concurrency is set here, not by resizing the part.
    private const int ParallelParts = 8;
    private readonly IntakeConfig _cfg;
    private readonly AmazonS3Client _s3;
    private readonly SemaphoreSlim _slots = new(ParallelParts);
    private const string PartChecksum = "CRC32";

    public Uploader(IntakeConfig cfg)
    {
        _cfg = cfg;
        var creds = new BasicAWSCredentials(cfg.AccessKeyId, cfg.SecretAccessKey);
        var conf = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(cfg.Region), UseAccelerateEndpoint = cfg.Accelerate, Timeout = TimeSpan.FromMinutes(10), MaxErrorRetry = 8 };
        _s3 = new AmazonS3Client(creds, conf);
    }

    public string SessionPrefix(string session)
        => _cfg.Prefix + session + "/";

    /// <summary>Everything already in the bucket, so the browse window can show it. Paginated.</summary>
    public async Task<(List<RemoteSession> Sessions, List<RemoteFile> Files)> ListAsync(CancellationToken ct = default)
    {
        var files = new List<RemoteFile>();
        var complete = new HashSet<string>();
        string? token = null;
        do
        {
            var resp = await _s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _cfg.Bucket, Prefix = _cfg.Prefix, ContinuationToken = token }, ct);
            foreach (var o in resp.S3Objects ?? [])
            {
                // Every key returned starts with _cfg.Prefix because it was the request's Prefix,
                // so slicing by its length is safe.
                var rest = o.Key[_cfg.Prefix.Length..];
                var slash = rest.IndexOf('/');
                // A slash at position 0, or none at all, means there is no session segment, so the
                // key is skipped.
                if (slash <= 0 || rest.EndsWith('/')) continue; // a folder marker, nothing under it
                var session = rest[..slash];
                var p = rest[(slash + 1)..];
                // Other names that start with an underscore are bookkeeping, not material, and are
                // left out of the file list.
                if (p == "_COMPLETE.json") { complete.Add(session); }
                else if (!p.StartsWith('_')) files.Add(new RemoteFile(session, p, o.Size ?? 0, o.LastModified ?? DateTime.UtcNow));
            }
            // Only a truncated response carries a token. A null token ends the loop.
            token = resp.IsTruncated == true ? resp.NextContinuationToken : null;
        } while (token != null);

        // A _COMPLETE.json with nothing under it still counts.
        var sessions = files
            .GroupBy(f => f.Session)
            .Select(g => new RemoteSession(g.Key, complete.Contains(g.Key), g.Count(), g.Sum(f => f.Size)))
            .Concat(complete.Where(c => files.All(f => f.Session != c)).Select(c => new RemoteSession(c, true, 0, 0)))
            .OrderByDescending(s => s.Session)
            .ToList();
        return (sessions, files.OrderByDescending(f => f.Session).ThenBy(f => f.Path).ToList());
    }

    /// <summary>One file. Up to 32 MiB it is a single conditional PUT; otherwise multipart, resuming where a previous run stopped.</summary>
    public async Task UploadFileAsync(ResumeState state, ResumeFile rf, UploadItem item, Action save, CancellationToken ct)
    {
        item.Key = SessionPrefix(state.Session) + rf.RelativePath;
        item.Status = ItemStatus.Uploading;
        item.Error = null;

        var info = new FileInfo(rf.LocalPath);
        if (!info.Exists) throw new FileNotFoundException("the file is gone", rf.LocalPath);
        if (info.Length != rf.Size || info.LastWriteTimeUtc != rf.LastWriteUtc)
        {
            // Changed since the plan: anything already sent is the wrong bytes.
            await AbortAsync(item.Key, rf.UploadId);
            // PartSize is not reset here. MultipartAsync recomputes it whenever UploadId is null,
            // and that is now the case.
            rf.UploadId = null; rf.Sha256 = null; rf.Size = info.Length; rf.LastWriteUtc = info.LastWriteTimeUtc;
        }

        // This compares against the planned size, which the block above refreshed. A file that
        // grew past 32 MiB since the plan therefore goes multipart.
        if (rf.Size <= SinglePutLimit)
        {
            // Small files read whole: hash and body from the same buffer, so there is nothing left to reread.
            var bytes = await File.ReadAllBytesAsync(rf.LocalPath, ct);
            // The hash is recorded before the PUT. If the key already exists, the hash still
            // describes the local bytes, not the stored object.
            rf.Sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            try
            {
                await _s3.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = _cfg.Bucket, Key = item.Key, InputStream = new MemoryStream(bytes),
                    IfNoneMatch = "*", ChecksumAlgorithm = ChecksumAlgorithm.CRC32
                }, ct);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.PreconditionFailed)
            { /* the key already exists from an earlier run */ }
            item.BytesSent = rf.Size;
        }
        else
        {
            await MultipartAsync(rf, item, save, ct);
        }

        // This is marked done and saved only after the object exists or was found to exist. A
        // crash before this point repeats the file.
        rf.Done = true;
        item.Sha256 = rf.Sha256;
        item.Status = ItemStatus.Done;
        save();
    }

    private async Task MultipartAsync(ResumeFile rf, UploadItem item, Action save, CancellationToken ct)
    {
        var key = item.Key;
        // One part size for the whole file, fixed at first start.
        if (rf.PartSize == 0 || rf.UploadId == null)
        {
            // Part size is the larger of MinPart and Size/MaxParts, rounded up to a whole MiB. A
            // 100 GiB file gives 107374182400/9000 ≈ 11.4 MiB, which is below the 32 MiB floor, so
            // it uses 32 MiB parts and about 3200 of them. A 400 GiB file gives about 45.5 MiB,
            // which rounds up to 46 MiB.
            rf.PartSize = Math.Max(MinPart, (rf.Size + MaxParts - 1) / MaxParts + (1 << 20) - 1) / (1 << 20) * (1 << 20);
        }
        // An upload started with another checksum cannot be completed with this one.
        if (rf.UploadId != null && rf.Checksum != PartChecksum)
        {
            AuditLog.Write($"  restarting {rf.RelativePath}: its earlier upload used a different checksum");
            await AbortAsync(key, rf.UploadId);
            rf.UploadId = null;
        }
        // This is ceiling division. A 70 MiB file with 32 MiB parts gives 3 parts, and the last
        // one is 6 MiB.
        var partCount = (int)((rf.Size + rf.PartSize - 1) / rf.PartSize);
        var done = new Dictionary<int, PartETag>();

        if (rf.UploadId != null)
        {
            try
            {
                int? marker = null;
                ListPartsResponse parts;
                do
                {
                    // PartNumberMarker is null on the first page, so the listing starts from part
                    // 1.
                    parts = await _s3.ListPartsAsync(new ListPartsRequest { BucketName = _cfg.Bucket, Key = key, UploadId = rf.UploadId, PartNumberMarker = marker?.ToString() }, ct);
                    foreach (var p in parts.Parts ?? [])
                        done[p.PartNumber ?? 0] = new PartETag(p.PartNumber ?? 0, p.ETag) { ChecksumCRC32 = p.ChecksumCRC32 };
                    marker = parts.NextPartNumberMarker;
                } while (parts.IsTruncated == true);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            { // the session was aborted from outside: start over
                rf.UploadId = null; done.Clear();
            }
        }
        if (rf.UploadId == null)
        {
            var init = await _s3.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest { BucketName = _cfg.Bucket, Key = key, ChecksumAlgorithm = ChecksumAlgorithm.CRC32 }, ct);
            rf.UploadId = init.UploadId;
            rf.Checksum = PartChecksum;
            // This save happens before any part is sent. Parts uploaded under an id that was never
            // saved could not be found again or aborted.
            save(); // the id has to survive a crash: it is what keeps the parts already sent
        }

        // Parts numbered above partCount are left out, so a part list from S3 that is longer than
        // this plan cannot push the progress past the file size.
        item.BytesSent = done.Keys.Where(n => n <= partCount).Sum(n => PartLength(rf, n, partCount));
        // If a previous run read this file all the way through, that completed hash is still good: reading it again would only
        // spend the disk's bandwidth before the same bytes start going up.
        var fileHash = rf.Sha256 != null ? Task.FromResult(rf.Sha256) : Task.Run(() => HashFile(rf.LocalPath, ct), ct);

        // inFlight[n] is how far part n's request has got, so the whole-item number is the sum of what is already done
        // plus the live edge of each part still in the air.
        var inFlight = new long[partCount + 1];
        // This is a local copy on purpose. The part tasks add to it with Interlocked, and
        // item.BytesSent is rebuilt from it plus the live inFlight edges.
        var sent = item.BytesSent; // bytes S3 has accepted so far, including parts this run skipped
        var partTasks = new List<Task>();
        for (var n = 1; n <= partCount; n++)
        {
            // done is read under the same lock the part tasks write it under.
            lock (done) if (done.ContainsKey(n)) continue;
            var partNumber = n;
            // The slot is taken before the task is started, so at most ParallelParts reads and
            // requests are open at once. The loop blocks here instead of queueing every part.
            await _slots.WaitAsync(ct);
            // The task is not given ct: cancelled before it started, it would never release its slot.
            partTasks.Add(Task.Run(async () =>
            {
                try
                {
                    var req = new UploadPartRequest
                    {
                        BucketName = _cfg.Bucket, Key = key, UploadId = rf.UploadId, PartNumber = partNumber,
                        // The file is passed by path, not as a stream: the SDK opens it and seeks to this part itself.
                        FilePath = rf.LocalPath, FilePosition = (long)(partNumber - 1) * rf.PartSize,
                        PartSize = PartLength(rf, partNumber, partCount), ChecksumAlgorithm = ChecksumAlgorithm.CRC32
                    };
                    req.StreamTransferProgress += (_, e) =>
                    {
                        // TransferredBytes is the running total for this part's request, not a
                        // delta. That is why it is stored with Exchange instead of being added.
                        Interlocked.Exchange(ref inFlight[partNumber], e.TransferredBytes);
                        item.BytesSent = Interlocked.Read(ref sent) + inFlight.Sum();
                    };
                    var resp = await _s3.UploadPartAsync(req, ct);
                    // done is also read by the completion step after WhenAll. The lock covers the
                    // concurrent writes from the part tasks.
                    lock (done) done[partNumber] = new PartETag(partNumber, resp.ETag) { ChecksumCRC32 = resp.ChecksumCRC32 };
                    // The live edge is zeroed before the full part is added to sent. For a moment
                    // the total can dip, but it never counts the part twice.
                    Interlocked.Exchange(ref inFlight[partNumber], 0);
                    Interlocked.Add(ref sent, Convert.ToInt64(req.PartSize));
                    item.BytesSent = Interlocked.Read(ref sent) + inFlight.Sum();
                }
                finally { _slots.Release(); }
            }, CancellationToken.None));
        }
        // If any part fails, this throws and Complete is never reached. The UploadId and the parts
        // already accepted stay, so the next run resumes from them.
        await Task.WhenAll(partTasks);

        // The hash ran alongside the parts. It is saved before Complete, so a crash after this
        // point does not need the file read again.
        rf.Sha256 = await fileHash;
        save();

        try
        {
            await _s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _cfg.Bucket, Key = key, UploadId = rf.UploadId,
                PartETags = done.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList(),
                IfNoneMatch = "*"
            }, ct);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.PreconditionFailed)
        { // the same key already exists, so this is not the run that completed it: drop this run's parts
            await AbortAsync(key, rf.UploadId);
        }
        item.BytesSent = rf.Size;
    }

    private static long PartLength(ResumeFile rf, int n, int count)
        => n < count ? rf.PartSize : rf.Size - (long)(count - 1) * rf.PartSize;

    private static string HashFile(string path, CancellationToken ct)
    {
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        var buf = new byte[4 << 20];
        int n;
        // Cancellation is checked once per 4 MiB buffer, so a cancel takes effect within one read.
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); hasher.AppendData(buf, 0, n); }
        return Convert.ToHexStringLower(hasher.GetHashAndReset());
    }

    public async Task AbortAsync(string key, string? uploadId)
    {
        // A null id means no multipart upload was ever started, so there is nothing to abort.
        if (uploadId == null) return;
        try { await _s3.AbortMultipartUploadAsync(_cfg.Bucket, key, uploadId); }
        catch { /* already gone or already complete */ }
    }

    /// <summary>Writes the session's marker, listing the files that went up and the ones that failed.</summary>
    public async Task WriteManifestAsync(ResumeState state, IEnumerable<UploadItem> items, CancellationToken ct)
    {
        var all = items.ToList();
        var m = new Manifest
        {
            Intake = _cfg.Intake, Label = _cfg.Label, Box = _cfg.Box,
            Session = state.Session, Prefix = SessionPrefix(state.Session),
            Files = all.Where(i => i.Status == ItemStatus.Done)
                       .Select(i => new ManifestFile { Path = i.RelativePath, Key = i.Key!, Size = i.Size, Sha256 = i.Sha256 ?? "" })
                       .ToList(),
            Failed = all.Where(i => i.Status != ItemStatus.Done)
                        .Select(i => new ManifestFailure { Path = i.RelativePath, Error = i.Error ?? i.StatusText })
                        .ToList(),
            Started = state.Started, Finished = DateTimeOffset.UtcNow,
            Uploader = string.IsNullOrWhiteSpace(state.Uploader) ? Environment.UserName : state.Uploader,
            Machine = Environment.MachineName,
            Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            AppVersion = typeof(Uploader).Assembly.GetName().Version?.ToString(3) ?? "?"
        };
        // Only files marked Done are counted. Failed items add no bytes.
        m.TotalBytes = m.Files.Sum(f => f.Size);

        var json = JsonSerializer.Serialize(m, AppJson.Default.Manifest);
        // With IfNoneMatch, a second sign-off of the same session throws 412. Unlike the file
        // uploads, that error is not caught here, so it reaches the caller.
        await _s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _cfg.Bucket, Key = SessionPrefix(state.Session) + "_COMPLETE.json",
            ContentBody = json, ContentType = "application/json",
            IfNoneMatch = "*" // signs a session off exactly once
        }, ct);
    }

    public void Dispose()
    {
        _s3.Dispose();
        _slots.Dispose();
    }
}
