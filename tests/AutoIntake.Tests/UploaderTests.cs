/*
 * Runs Uploader against the S3 endpoint that TestApp.Init puts in AWS_ENDPOINT_URL_S3, then checks
 * the bytes stored under TestApp.Bucket. Send wraps one file in a single-file ResumeState and
 * calls UploadFileAsync. The tests cover the switch from one request to a multipart upload,
 * resuming a saved multipart upload, writing a session's manifest once, and ListAsync's grouping
 * by session.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using AutoIntake.Services;
using static AutoIntake.Tests.TestApp;

namespace AutoIntake.Tests;

public class UploaderTests
{
    /// <summary>
    /// 32 &lt;&lt; 20 is 33,554,432 bytes, the part size the tests expect from the uploader.
    /// </summary>
    const int Part = 32 << 20;

    /// <summary>
    /// A random prefix for each test instance keeps keys in the shared bucket folder apart between
    /// tests.
    /// </summary>
    readonly IntakeConfig _cfg = new()
    {
        Intake = "test", Bucket = "dalnotix-intake", Prefix = $"t/{Guid.NewGuid():N}/",
        AccessKeyId = "key", SecretAccessKey = "secret", Expires = DateTimeOffset.UtcNow.AddDays(1)
    };

    /// <summary>Random bytes, so a part sent twice or out of place shows in the stored object.</summary>
    static string RandomFile(int size)
    {
        var path = MakeFile(0);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    static async Task<(ResumeFile File, UploadItem Item)> Send(Uploader up, string session, string path, string rel, ResumeFile? rf = null)
    {
        var info = new FileInfo(path);
        // A ResumeFile without an UploadId starts a fresh upload; a test can pass its own to
        // resume.
        rf ??= new ResumeFile { LocalPath = path, RelativePath = rel, Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc };
        var item = new UploadItem { LocalPath = path, RelativePath = rel, Size = info.Length };
        await up.UploadFileAsync(new ResumeState { Intake = "test", Session = session, Files = [rf] }, rf, item, () => { }, default);
        return (rf, item);
    }

    [Fact]
    public async Task Small_and_multipart_files_arrive_byte_identical_with_their_hash()
    {
        using var up = new Uploader(_cfg);
        // 1000 bytes stays under Part, while Part + 1 (33,554,433) needs a second part.
        foreach (var size in new[] { 1000, Part + 1 })
        {
            var path = RandomFile(size);
            var (rf, item) = await Send(up, "s1", path, $"f{size}.bin");

            Assert.Equal(ItemStatus.Done, item.Status);
            Assert.Equal(size > Part, rf.UploadId != null);
            Assert.Equal(File.ReadAllBytes(path), Stored(item.Key!));
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))), item.Sha256);
            Assert.Equal(size, item.BytesSent);
        }
    }

    [Fact]
    public async Task A_cut_off_multipart_upload_resumes_and_sends_only_the_missing_parts()
    {
        using var up = new Uploader(_cfg);
        var path = RandomFile(2 * Part + 100);
        var original = File.ReadAllBytes(path);
        var key = up.SessionPrefix("s1") + "big.bin";

        // The run that was cut off: its upload id saved, part 1 sent.
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("key", "secret"), new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 });
        // Starts the multipart upload and sends part 1 directly, as an interrupted run would have,
        // with the same credentials and bucket as _cfg.
        var init = await s3.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest { BucketName = _cfg.Bucket, Key = key, ChecksumAlgorithm = ChecksumAlgorithm.CRC32 });
        await s3.UploadPartAsync(new UploadPartRequest { BucketName = _cfg.Bucket, Key = key, UploadId = init.UploadId, PartNumber = 1, FilePath = path, PartSize = Part });
        var info = new FileInfo(path);
        var rf = new ResumeFile
        {
            LocalPath = path, RelativePath = "big.bin", Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc,
            UploadId = init.UploadId, PartSize = Part, Checksum = "CRC32"
        };

        // Part 1 changes on disk unseen; sent again, it would show in the object.
        using (var fs = File.OpenWrite(path)) fs.Write(new byte[100]);
        // Restoring the old write time keeps Size and LastWriteUtc matching rf, so the saved
        // upload is still taken as valid.
        File.SetLastWriteTimeUtc(path, info.LastWriteTimeUtc);

        var (_, item) = await Send(up, "s1", path, "big.bin", rf);

        Assert.Equal(ItemStatus.Done, item.Status);
        Assert.Equal(init.UploadId, rf.UploadId);
        // The file is 2 * Part + 100 bytes, so three parts. The first Part bytes must be the
        // originals, proving part 1 was not resent; the rest must match the file on disk.
        Assert.Equal([.. original[..Part], .. File.ReadAllBytes(path)[Part..]], Stored(key));
    }

    [Fact]
    public async Task The_manifest_signs_a_session_off_once_and_the_listing_groups_by_session()
    {
        using var up = new Uploader(_cfg);
        var (_, sent) = await Send(up, "s1", RandomFile(10), "docs/a.txt");
        var failed = new UploadItem { RelativePath = "docs/b.txt", Status = ItemStatus.Failed, Error = "the file can't be found any more" };
        var state = new ResumeState { Intake = "test", Session = "s1", Uploader = "Ann Lee" };
        await up.WriteManifestAsync(state, [sent, failed], default);

        // A second manifest for the same session fails with 412 Precondition Failed, and the first
        // manifest stays stored.
        var again = await Assert.ThrowsAsync<AmazonS3Exception>(() => up.WriteManifestAsync(state, [sent], default));
        Assert.Equal(HttpStatusCode.PreconditionFailed, again.StatusCode);
        var manifest = JsonSerializer.Deserialize(Stored(up.SessionPrefix("s1") + "_COMPLETE.json"), AppJson.Default.Manifest)!;
        Assert.Equal(["docs/a.txt"], manifest.Files.Select(f => f.Path));
        Assert.Equal(["docs/b.txt"], manifest.Failed.Select(f => f.Path));
        Assert.Equal("Ann Lee", manifest.Uploader);

        await Send(up, "s2", RandomFile(20), "c d.txt");
        // A name starting with an underscore is left out of the listing, so s2 counts one file of
        // 20 bytes.
        await Send(up, "s2", RandomFile(30), "_notes.txt");
        var (sessions, files) = await up.ListAsync();

        // s2 is listed before s1, and only s1, which has a manifest, is marked complete.
        Assert.Equal([("s2", false, 1, 20L), ("s1", true, 1, 10L)], sessions.Select(s => (s.Session, s.Complete, s.Count, s.Size)));
        Assert.Equal([("s2", "c d.txt"), ("s1", "docs/a.txt")], files.Select(f => (f.Session, f.Path)));
    }
}
