/*
 * Stores backup files as objects in one bucket under a normalized key prefix, through an S3 client
 * built by CreateClient and disposed with the target. Every remote operation validates the name
 * first, then runs inside RunAsync, which turns SDK, network and timeout failures into
 * TargetException values via Map while letting caller cancellation through unchanged. Uploads are
 * checked against the store's reported size after the transfer, and a mismatch deletes the object.
 * Listing walks continuation pages and returns only objects directly under the prefix. Cleanup
 * combines the shared leftover sweep with aborting old multipart uploads whose names this program
 * uses.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// A bucket (and optional prefix) on AWS S3 or an S3-compatible store. An object appears only
/// once complete, so no <c>.partial</c> name is needed; large files go up in parts of the
/// configured size.
/// </summary>
public sealed class S3Target : IBackupTarget
{
    private readonly IAmazonS3 _client;
    private readonly string _bucket;
    private readonly string _prefix;
    private readonly long _partSize;
    private readonly TimeProvider _time;

    /// <summary>
    /// Only id and client are checked here, so bucket and endpoint are assumed to be validated by
    /// whoever builds the target.
    /// </summary>
    internal S3Target(string id, IAmazonS3 client, string bucket, string? prefix, int partSizeMiB,
        string endpoint, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(client);
        Id = id;
        _client = client;
        _bucket = bucket;
        _prefix = NormalizePrefix(prefix);
        // Computed in long arithmetic so large sizes do not overflow int: 16 MiB gives 16 * 1024 *
        // 1024 = 16,777,216 bytes per part.
        _partSize = partSizeMiB * 1024L * 1024L;
        _time = time ?? TimeProvider.System;
        // Built from the normalized prefix, so it ends with a slash unless the prefix is empty:
        // endpoint "E/", bucket "b", prefix "sql/daily" gives "E/b/sql/daily/".
        Location = $"{endpoint.TrimEnd('/')}/{bucket}/{_prefix}";
    }

    /// <inheritdoc/>
    public string Id { get; }

    /// <inheritdoc/>
    public TargetType Type => TargetType.S3;

    /// <inheritdoc/>
    public string Location { get; }

    /// <summary>The key prefix: empty, or the segments with one trailing slash (<c>sql/daily/</c>).</summary>
    public static string NormalizePrefix(string? prefix)
    {
        // Null and whitespace both collapse to empty; " /sql/daily/ " becomes "sql/daily" and then
        // "sql/daily/", so every key is simply prefix plus name.
        var trimmed = prefix?.Trim().Trim('/') ?? string.Empty;
        return trimmed.Length == 0 ? string.Empty : trimmed + "/";
    }

    /// <summary>
    /// The client for a target: a custom endpoint (path-style if asked) signed for its region, or
    /// the AWS endpoint of the region.
    /// </summary>
    internal static AmazonS3Client CreateClient(TargetOptions options, string secretKey)
    {
        ArgumentNullException.ThrowIfNull(options);
        var config = new AmazonS3Config
        {
            ForcePathStyle = options.ForcePathStyle,
            // S3-compatible stores do not all accept the newer integrity checksums; send and check
            // them only where the operation requires one.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
        };
        // With a custom endpoint, the region is optional and only sets the signing region; without
        // one, a region is required and selects the AWS endpoint.
        if (!string.IsNullOrWhiteSpace(options.Endpoint))
        {
            config.ServiceURL = options.Endpoint.Trim();
            if (!string.IsNullOrWhiteSpace(options.Region))
            {
                config.AuthenticationRegion = options.Region.Trim();
            }
        }
        else
        {
            // The null-forgiving operator means a missing region fails here with an exception
            // rather than producing a client.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(options.Region!.Trim());
        }

        var credentials = new BasicAWSCredentials(options.AccessKeyId!.Trim(), secretKey);
        // Only custom endpoints get the subclass that turns off chunked body encoding; AWS itself
        // keeps the SDK default.
        return string.IsNullOrWhiteSpace(options.Endpoint)
            ? new AmazonS3Client(credentials, config)
            : new CompatibleClient(credentials, config);
    }

    /// <inheritdoc/>
    public async Task<RemoteFile> UploadAsync(string localFile, string remoteName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localFile);
        TargetFiles.ValidateRemoteName(remoteName);
        // The local size is read before RunAsync, so a missing local file surfaces as the
        // runtime's own exception, not as a target error.
        long expected = new FileInfo(localFile).Length;
        return await RunAsync(async () =>
        {
            // TransferUtility splits the file into parts of _partSize once it is large enough,
            // which is why abandoned multipart uploads can exist for CleanupIncompleteAsync to
            // find.
            using (var transfer = new TransferUtility(_client))
            {
                await transfer.UploadAsync(new TransferUtilityUploadRequest
                {
                    BucketName = _bucket,
                    Key = _prefix + remoteName,
                    FilePath = localFile,
                    PartSize = _partSize,
                }, cancellationToken).ConfigureAwait(false);
            }

            // The store's own count is the witness; a short object is removed, not kept.
            var head = await _client.GetObjectMetadataAsync(_bucket, _prefix + remoteName, cancellationToken).ConfigureAwait(false);
            // Compared against the size taken before the transfer; the TargetException thrown
            // below is transient so callers may retry, and RunAsync passes it through unmapped.
            if (head.ContentLength != expected)
            {
                await _client.DeleteObjectAsync(_bucket, _prefix + remoteName, cancellationToken).ConfigureAwait(false);
                throw new TargetException(
                    new LocalizedMessage("TGT-2006", Id, remoteName, head.ContentLength.ToString(CultureInfo.InvariantCulture), expected.ToString(CultureInfo.InvariantCulture)),
                    $"Target '{Id}': {remoteName} stored {head.ContentLength} bytes, expected {expected}.", isTransient: true);
            }

            // The time is this process's clock, not the store's LastModified, so it can differ
            // slightly from what ListAsync later reports.
            return new RemoteFile(remoteName, head.ContentLength, _time.GetUtcNow());
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteFile>>(async () =>
        {
            List<RemoteFile> files = [];
            // A null token requests the first page; the loop ends once the store reports no
            // further truncation.
            string? token = null;
            do
            {
                // The delimiter keeps the listing flat: deeper "folders" under the prefix are not ours.
                var page = await _client.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = _bucket,
                    Prefix = _prefix,
                    Delimiter = "/",
                    ContinuationToken = token,
                }, cancellationToken).ConfigureAwait(false);
                // With the delimiter, deeper keys come back as common prefixes rather than
                // objects, so only direct children appear here.
                foreach (var item in page.S3Objects ?? [])
                {
                    string name = item.Key[_prefix.Length..];
                    // A key equal to the prefix itself, such as a folder marker object, yields an
                    // empty name and is skipped.
                    if (name.Length > 0)
                    {
                        files.Add(new RemoteFile(name, item.Size ?? 0,
                            item.LastModified is { } modified ? new DateTimeOffset(modified).ToUniversalTime() : _time.GetUtcNow()));
                    }
                }

                // IsTruncated is nullable, so only an explicit true continues paging.
                token = page.IsTruncated == true ? page.NextContinuationToken : null;
            }
            while (token is not null);
            return files;
        }, cancellationToken);

    /// <inheritdoc/>
    public Task DeleteAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        return RunAsync(async () =>
        {
            await _client.DeleteObjectAsync(_bucket, _prefix + remoteName, cancellationToken).ConfigureAwait(false);
            // RunAsync needs a result type; the bool is discarded when the task is returned as a
            // plain Task.
            return true;
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<Stream> OpenReadAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        // The body stream carries the connection; disposing it releases the response.
        return RunAsync(async () =>
            (await _client.GetObjectAsync(_bucket, _prefix + remoteName, cancellationToken).ConfigureAwait(false)).ResponseStream,
            cancellationToken);
    }

    /// <inheritdoc/>
    public Task<string?> ReadTextAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        return RunAsync<string?>(async () =>
        {
            try
            {
                using var response = await _client.GetObjectAsync(_bucket, _prefix + remoteName, cancellationToken).ConfigureAwait(false);
                using var reader = new StreamReader(response.ResponseStream, System.Text.Encoding.UTF8);
                return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound && exception.ErrorCode != "NoSuchBucket")
            {
                return null;
            }
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task WriteTextAsync(string remoteName, string content, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        ArgumentNullException.ThrowIfNull(content);
        return RunAsync(async () =>
        {
            // Sent in one request with a JSON content type, not through TransferUtility, since
            // these are small text documents.
            await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucket,
                Key = _prefix + remoteName,
                ContentBody = content,
                ContentType = "application/json",
            }, cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<TargetHealth> TestAsync(CancellationToken cancellationToken)
        => TargetFiles.ProbeAsync(this, cancellationToken);

    /// <summary>
    /// Removes stale probes, and aborts this program's multipart uploads that were started before
    /// the threshold: their parts are stored (and billed) until someone does.
    /// </summary>
    public async Task<int> CleanupIncompleteAsync(TimeSpan olderThan, CancellationToken cancellationToken)
    {
        // Example: with the clock at noon and olderThan of 24 hours, anything started at or before
        // noon the previous day counts as stale.
        DateTimeOffset threshold = _time.GetUtcNow() - olderThan;
        int removed = await TargetFiles.DeleteOwnLeftoversAsync(this, threshold, cancellationToken).ConfigureAwait(false);

        return removed + await RunAsync(async () =>
        {
            int aborted = 0;
            var uploads = await _client.ListMultipartUploadsAsync(new ListMultipartUploadsRequest
            {
                BucketName = _bucket,
                Prefix = _prefix,
            }, cancellationToken).ConfigureAwait(false);
            foreach (var upload in uploads.MultipartUploads ?? [])
            {
                string name = upload.Key[_prefix.Length..];
                // Only uploads whose name passes IsOwnUploadName are touched, so other writers
                // sharing the prefix keep their uploads; uploads with no start time are skipped.
                if (TargetFiles.IsOwnUploadName(name)
                    && upload.Initiated is { } initiated && new DateTimeOffset(initiated).ToUniversalTime() <= threshold)
                {
                    // Aborting needs the full key, not the stripped name, together with the upload
                    // id.
                    await _client.AbortMultipartUploadAsync(_bucket, upload.Key, upload.UploadId, cancellationToken).ConfigureAwait(false);
                    aborted++;
                }
            }

            return aborted;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<T> RunAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not (TargetException or ArgumentException)
            && !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            throw Map(exception);
        }
    }

    /// <summary>The stable error for an S3 failure; the store's answer stays in the detail.</summary>
    private TargetException Map(Exception exception)
    {
        string detail = $"Target '{Id}' ({Location}): {TargetException.Describe(exception)}";
        if (exception is AmazonS3Exception s3)
        {
            int status = (int)s3.StatusCode;
            detail += $" [Status={status}, Code={s3.ErrorCode}]";
            // Error codes are matched before status ranges, so a 403 with InvalidAccessKeyId gives
            // TGT-2009 and only other 403 codes fall through to TGT-2011; a 404 with no code gives
            // TGT-2014 with "404".
            return s3.ErrorCode switch
            {
                "InvalidAccessKeyId" or "SignatureDoesNotMatch" => new(new LocalizedMessage("TGT-2009", Id, Location), detail),
                "NoSuchBucket" => new(new LocalizedMessage("TGT-2010", Id, _bucket), detail),
                "RequestTimeTooSkewed" => new(new LocalizedMessage("TGT-2013", Id, Location), detail),
                "NoSuchKey" => new(new LocalizedMessage("TGT-2001", Id, Location), detail),
                "AccessDenied" => new(new LocalizedMessage("TGT-2011", Id, _bucket), detail),
                "SlowDown" or "RequestTimeout" => new(new LocalizedMessage("TGT-2015", Id, Location), detail, isTransient: true),
                _ when status >= 500 => new(new LocalizedMessage("TGT-2015", Id, Location), detail, isTransient: true),
                _ when status == 403 => new(new LocalizedMessage("TGT-2011", Id, _bucket), detail),
                _ => new(new LocalizedMessage("TGT-2014", Id, string.IsNullOrEmpty(s3.ErrorCode) ? status.ToString(CultureInfo.InvariantCulture) : s3.ErrorCode), detail),
            };
        }

        // No answer at all: the endpoint could not be reached, or the connection broke.
        return exception is HttpRequestException or IOException or SocketException or TimeoutException or OperationCanceledException
            || exception is AmazonServiceException { InnerException: HttpRequestException or IOException or SocketException }
            ? new TargetException(new LocalizedMessage("TGT-2012", Id, Location), detail, isTransient: true)
            : RemoteSupport.Unexpected(exception, Id, detail);
    }

    /// <summary>
    /// The client for a custom endpoint: bodies go up in one signed piece, since not every
    /// S3-compatible store decodes the aws-chunked framing (s3rver keeps it as the object's content).
    /// </summary>
    private sealed class CompatibleClient(AWSCredentials credentials, AmazonS3Config config)
        : AmazonS3Client(credentials, config)
    {
        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            base.CustomizeRuntimePipeline(pipeline);
            // Added before the signer so the flag is already cleared when the signature over the
            // request body is computed.
            pipeline.AddHandlerBefore<Signer>(new UnchunkedBody());
        }
    }

    private sealed class UnchunkedBody : PipelineHandler
    {
        public override Task<T> InvokeAsync<T>(IExecutionContext executionContext)
        {
            executionContext.RequestContext.Request.UseChunkEncoding = false;
            return base.InvokeAsync<T>(executionContext);
        }
    }
}
