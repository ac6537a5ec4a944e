/*
 * Stores, links, renames and deletes files in an S3-compatible bucket through an AWS SDK client
 * built from the ObjectStorage configuration section. Objects are addressed by a key made from a
 * path and an optional name. Uploads and renames answer an ExpandoObject with status, message and
 * a pre-signed link valid for seven days, and turn any exception into a 500 result. GetObject only
 * signs a URL. The bucket is created on the first upload if it is missing, and that check runs
 * once per instance.
 */
using System.Dynamic;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace DataLayer.Utils.ObjectStorage
{
    public class ObjectStorageService : IObjectStorageService
    {
        private readonly AmazonS3Client _client;
        private readonly string _bucket;
        private readonly bool _http;
        private bool _bucketChecked;

        public ObjectStorageService(IConfiguration config)
        {
            var serviceUrl = config["ObjectStorage:ServiceUrl"];
            _bucket = config["ObjectStorage:Bucket"];
            // Pre-signed links follow the service URL's scheme, so a plain-http endpoint gets http
            // links.
            _http = serviceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            _client = new AmazonS3Client(
                new BasicAWSCredentials(config["ObjectStorage:AccessKey"], config["ObjectStorage:SecretKey"]),
                new AmazonS3Config
                {
                    ServiceURL = serviceUrl,
                    ForcePathStyle = true,
                    AuthenticationRegion = config["ObjectStorage:Region"]
                });
        }

        public async Task<dynamic> CreateObject(string path, IFormFile file, string name = null, bool isPublic = false)
        {
            var key = Key(path, name);
            try
            {
                await EnsureBucketAsync();
                // The whole file is copied into memory, and the position is reset so the upload
                // reads it from the start.
                using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                stream.Position = 0;
                await _client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    InputStream = stream,
                    ContentType = file.ContentType ?? "application/octet-stream"
                });
                // 7 * 24 * 60 is 10080 minutes, so the returned link stays valid for seven days.
                return Result(200, "Object stored.", await GetObject(key, 7 * 24 * 60));
            }
            catch (Exception ex)
            {
                return Result(500, ex.Message, null);
            }
        }

        public Task<string> GetObject(string key, int expiryMinutes = 60)
        {
            // Only a signed URL is built here. The object's existence is not checked, so a link to
            // a missing key fails only when it is used.
            return _client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
            {
                BucketName = _bucket,
                Key = key,
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.AddMinutes(expiryMinutes),
                Protocol = _http ? Protocol.HTTP : Protocol.HTTPS
            });
        }

        public async Task<bool> RemoveObject(string key)
        {
            try
            {
                await _client.DeleteObjectAsync(_bucket, key);
                return true;
            }
            catch (AmazonS3Exception)
            {
                // Only S3 service errors become false; any other exception reaches the caller.
                return false;
            }
        }

        public async Task<dynamic> RenameObject(string path, string oldName, string newName, bool isPublic)
        {
            var oldKey = Key(path, oldName);
            var newKey = Key(path, newName);
            try
            {
                // The rename is a copy followed by a delete of the old key. If the delete throws
                // after the copy, the result is 500 and both keys exist.
                await _client.CopyObjectAsync(_bucket, oldKey, _bucket, newKey);
                await _client.DeleteObjectAsync(_bucket, oldKey);
                return Result(200, "Object renamed.", await GetObject(newKey, 7 * 24 * 60));
            }
            catch (Exception ex)
            {
                return Result(500, ex.Message, null);
            }
        }

        private static string Key(string path, string name)
        {
            // Key("reports", "a.pdf") gives "reports/a.pdf". An empty name gives the path itself,
            // and an empty path gives the name.
            if (string.IsNullOrEmpty(name)) return path;
            return string.IsNullOrEmpty(path) ? name : path + "/" + name;
        }

        private async Task EnsureBucketAsync()
        {
            // Once the bucket has been checked, later uploads skip the existence call.
            if (_bucketChecked) return;
            if (!await AmazonS3Util.DoesS3BucketExistV2Async(_client, _bucket))
            {
                await _client.PutBucketAsync(_bucket);
            }
            _bucketChecked = true;
        }

        private static dynamic Result(int statusCode, string message, string url)
        {
            dynamic result = new ExpandoObject();
            result.StatusCode = statusCode;
            result.Message = message;
            result.Url = url;
            return result;
        }
    }
}
