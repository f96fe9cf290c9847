/*
 * Works with S3-compatible object storage. Provider builds a client for an endpoint and keys, then
 * stores it in the current request's HttpContext.Items under "__s3__" plus the provider name.
 * Every other method finds that client through GetClient. When the slot is empty, GetClient runs
 * the action "s3/<name>" and reads the slot again. If no such action exists, it throws. Each
 * method maps its options onto one SDK request and returns JSON, a presigned URL or null.
 * DownloadFile instead streams the object straight into the HTTP response.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Web;

namespace TelmeDor.ServerConnect.Module
{
    public static class S3Module
    {
        [Option("endpoint", parse = true, required = true)]
        [Option("accessKeyId", parse = true, required = true)]
        [Option("secretAccessKey", parse = true, required = true)]
        public static JToken Provider(JObject options, string name)
        {
            string uri = (string)options["endpoint"];
            if (!uri.Contains("://"))
            {
                uri = "https://" + uri;
            }

            // The client is addressed by ServiceURL rather than by a region, which lets it reach
            // any S3-compatible host.
            AmazonS3Config config = new AmazonS3Config
            {
                ServiceURL = uri
            };

            AmazonS3Client client = new AmazonS3Client((string)options["accessKeyId"], (string)options["secretAccessKey"], config);

            // The client is only stored for the current request, so each request builds it again,
            // either here or through GetClient.
            HttpContext.Current.Items["__s3__" + name] = client;

            return null;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("acl", parse = true)]
        public static JToken CreateBucket(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            PutBucketRequest request = new PutBucketRequest();
            request.BucketName = (string)options["bucket"];

            if (options["acl"] != null)
            {
                // The acl string is mapped to a canned ACL value such as "public-read".
                request.CannedACL = S3CannedACL.FindValue((string)options["acl"]);
            }

            client.PutBucket(request);

            return null;
        }

        [Option("provider", required = true)]
        public static JToken ListBuckets(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            ListBucketsResponse response = client.ListBuckets();
            
            JObject result = new JObject();

            JObject owner = new JObject();
            JArray buckets = new JArray();

            owner.Add("DisplayName", new JValue(response.Owner.DisplayName));
            owner.Add("ID", new JValue(response.Owner.Id));
            
            // Each bucket becomes {Name, CreationDate}, next to the owner's display name and ID.
            foreach (S3Bucket bucket in response.Buckets)
            {
                JObject o = new JObject();
                o.Add("Name", new JValue(bucket.BucketName));
                o.Add("CreationDate", new JValue(bucket.CreationDate));

                buckets.Add(o);
            }

            result.Add("Owner", owner);
            result.Add("Buckets", buckets);

            return result;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        public static JToken DeleteBucket(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            var request = new DeleteBucketRequest
            {
                BucketName = (string)options["bucket"]
            };

            client.DeleteBucket(request);

            return null;
        }
        
        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("maxKeys", parse = true)]
        [Option("prefix", parse = true)]
        [Option("continuationToken", parse = true)]
        [Option("startAfter", parse = true)]
        public static JToken ListFiles(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            // Optional settings are only set when given, so an omitted maxKeys leaves the page
            // size to the service default.
            ListObjectsV2Request request = new ListObjectsV2Request();
            ListObjectsV2Response response;
            
            JObject result = new JObject();
            JArray contents = new JArray();

            request.BucketName = (string)options["bucket"];

            if (options["maxKeys"] != null)
            {
                request.MaxKeys = (int)options["maxKeys"];
            }

            if (options["prefix"] != null)
            {
                request.Prefix = (string)options["prefix"];
            }

            if (options["continuationToken"] != null)
            {
                // Pass the Marker from an earlier result here to fetch the next page.
                request.ContinuationToken = (string)options["continuationToken"];
            }

            if (options["startAfter"] != null)
            {
                // Listing starts after this key, which lets a first page begin part-way through
                // the key order.
                request.StartAfter = (string)options["startAfter"];
            }

            response = client.ListObjectsV2(request);

            foreach (S3Object o in response.S3Objects)
            {
                JObject content = new JObject();

                content.Add("Key", new JValue(o.Key));
                content.Add("LastModified", new JValue(o.LastModified));
                content.Add("ETag", new JValue(o.ETag));
                content.Add("Size", new JValue(o.Size));
                // The storage class is reported as its string value.
                content.Add("StorageClass", new JValue(o.StorageClass.Value));

                contents.Add(content);
            }

            // IsTruncated is true when more keys remain beyond this page.
            result.Add("IsTruncated", new JValue(response.IsTruncated));
            result.Add("Name", new JValue(response.Name));
            result.Add("Prefix", new JValue(response.Prefix));
            result.Add("MaxKeys", new JValue(response.MaxKeys));
            result.Add("KeyCount", new JValue(response.KeyCount));
            // Marker carries the next continuation token, which is null on the last page.
            result.Add("Marker", new JValue(response.NextContinuationToken));
            result.Add("Contents", contents);

            return result;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("path", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        [Option("contentType", parse = true, defaultValue = "application/octet-stream")]
        [Option("acl", parse = true)]
        public static JToken PutFile(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            PutObjectRequest request = new PutObjectRequest();

            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];
            // The local file is opened for reading and its stream becomes the object's body.
            request.InputStream = File.OpenRead(PathHelper.ToFullPath((string)options["path"]));
            request.ContentType = (string)options["contentType"];

            if (options["acl"] != null)
            {
                request.CannedACL = S3CannedACL.FindValue((string)options["acl"]);
            }

            client.PutObject(request);

            return null;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("path", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        public static JToken GetFile(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            GetObjectRequest request = new GetObjectRequest();

            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];

            // The object is written to the local path, and the response is disposed afterwards to
            // release its stream.
            using (GetObjectResponse response = client.GetObject(request))
            {
                response.WriteResponseStreamToFile(PathHelper.ToFullPath((string)options["path"]));
            }

            return null;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        public static JToken DeleteFile(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            var request = new DeleteObjectRequest();

            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];

            client.DeleteObject(request);

            return null;
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        public static void DownloadFile(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            var metadataRequest = new GetObjectMetadataRequest();

            metadataRequest.BucketName = (string)options["bucket"];
            metadataRequest.Key = (string)options["key"];

            // Metadata is fetched first, in a separate request, so Content-Length is known before
            // any body is sent.
            var metadataResponse = client.GetObjectMetadata(metadataRequest);

            var request = new GetObjectRequest();

            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];

            using (GetObjectResponse response = client.GetObject(request))
            {
                // Clear drops any output buffered so far, so the download isn't mixed with other
                // content. Flush then sends the headers.
                App.Response.Clear();
                App.Response.ContentType = "application/octet-stream";
                // The file name is the last segment of the key, so "reports/q1.pdf" downloads as
                // "q1.pdf".
                App.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName((string)options["key"]) + "\"");
                App.Response.AddHeader("Content-Length", metadataResponse.ContentLength.ToString());
                App.Response.Flush();
                using (var responseStream = response.ResponseStream)
                using (var reader = new BinaryReader(responseStream))
                {
                    // The whole object, ContentLength bytes, is read into memory and then written
                    // to the response in one piece.
                    App.Response.BinaryWrite(reader.ReadBytes((int)metadataResponse.ContentLength));
                }
            }

            // The response ends here, which is why this step returns nothing.
            App.Response.End();
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        [Option("expires", parse = true, defaultValue = 300)]
        public static JToken SignDownloadUrl(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            var request = new GetPreSignedUrlRequest();
            
            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];
            // expires is in seconds from now, and the default of 300 keeps the URL valid for five
            // minutes.
            request.Expires = DateTime.UtcNow.AddSeconds((double)options["expires"]);
            request.Protocol = GetProtocol(client);
            
            return new JValue(client.GetPreSignedURL(request));
        }

        [Option("provider", required = true)]
        [Option("bucket", parse = true, required = true)]
        [Option("key", parse = true, required = true)]
        [Option("contentType", parse = true, defaultValue = "application/octet-stream")]
        [Option("expires", parse = true, defaultValue = 300)]
        [Option("acl", parse = true)]
        public static JToken SignUploadUrl(JObject options)
        {
            AmazonS3Client client = GetClient((string)options["provider"]);

            var request = new GetPreSignedUrlRequest();

            // The URL allows a PUT. The uploader has to send the same Content-Type, and the
            // x-amz-acl header when acl is set, because these headers are part of the signature.
            request.Verb = HttpVerb.PUT;
            request.BucketName = (string)options["bucket"];
            request.Key = (string)options["key"];
            request.ContentType = (string)options["contentType"];
            request.Expires = DateTime.UtcNow.AddSeconds((double)options["expires"]);
            request.Protocol = GetProtocol(client);

            if (options["acl"] != null)
            {
                request.Headers["x-amz-acl"] = (string)options["acl"];
            }

            return new JValue(client.GetPreSignedURL(request));
        }

        /// <summary>
        /// Signed URLs use the scheme of the provider's endpoint, which may be plain http.
        /// </summary>
        private static Protocol GetProtocol(AmazonS3Client client)
        {
            return client.Config.ServiceURL != null && client.Config.ServiceURL.StartsWith("http://") ? Protocol.HTTP : Protocol.HTTPS;
        }

        private static AmazonS3Client GetClient(string name)
        {
            // Returns the client stored by Provider earlier in this request, if there is one.
            AmazonS3Client client = (AmazonS3Client)HttpContext.Current.Items["__s3__" + name];

            if (client == null)
            {
                String path = "s3/" + name;

                // On a miss, the action "s3/<name>" is run so that it can register the client, and
                // the slot is read again.
                if (App.Current.ExistsAction(path))
                {
                    App.Execute(App.Current.LoadAction(path));

                    client = (AmazonS3Client)HttpContext.Current.Items["__s3__" + name];
                }
                else
                {
                    // No client in the request and no action to build one, so the step fails with
                    // the provider name in its message.
                    throw new Exception("No S3 instance found with the name " + name);
                }
            }

            return client;
        }
    }
}
