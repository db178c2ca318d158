/*
 * Moves robot files between a MinIO (S3-compatible) object store and the local disk. The
 * constructor reads the endpoint and credentials from an ObjectStorage record once. Each public
 * method then builds its own client from those fields, uses it for one operation and disposes it
 * in a finally block, so no client is shared between calls. Downloads turn a "/bucket/prefix"
 * source into a bucket and key, write objects under destinationPath/roboty/login/robot_processId
 * and unpack ZIP archives. Uploads do the reverse and create the target bucket when it is missing.
 * Exceptions are logged to EvvaDor_MinioLog.txt rather than thrown, and the upload methods report
 * them by returning false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using Minio;

namespace EvvaDor.WindowsFlow.ClassLibrary.MinIO
{
    public class MinioAPI
    {
        /// <summary>
        /// 600000 ms is ten minutes. Every client built in this class passes it to WithTimeout.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 600000;

        /// <summary>
        /// The constructor overwrites these initial values, so clients always connect with the
        /// values taken from ObjectStorage.
        /// </summary>
        private string endpoint = "s3.evvador.example";
        private string username = "administrator";
        private string password = "administrator";
        private bool isHttps;

        private string _loggingDirectory;
        private Microsoft.Extensions.Logging.ILogger _logger;

        public MinioAPI(string loggingDirectory, Microsoft.Extensions.Logging.ILogger logger, ObjectStorage objectStorage)
        {
            _loggingDirectory = loggingDirectory;
            _logger = logger;

            // Login and Password arrive ciphered and are decoded with CryptoUtils.Decypher before
            // any client uses them.
            username = CryptoUtils.Decypher(objectStorage.Login);
            password = CryptoUtils.Decypher(objectStorage.Password);

            isHttps = objectStorage.BaseUrl.ToLower().Contains("https");

            endpoint = objectStorage.BaseUrl.Replace("https://", "").Replace("http://", "");
        }

        /// <summary>
        /// Downloads every object under one bucket and prefix into the robot's folder and extracts
        /// any ZIP archives. Failures are only logged, so the caller cannot tell from the returned
        /// task whether anything arrived.
        /// </summary>
        public async Task DownloadFiles(
            string processId,
            string sourceCodeBucket,
            string destinationPath,
            string login)
        {
            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "========== DOWNLOAD FILES STARTED ==========", _logger);
            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Process ID: " + processId, _logger);
            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Source Bucket: " + sourceCodeBucket, _logger);
            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Destination Path: " + destinationPath, _logger);
            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Login: " + login, _logger);

            string tasksBucketName = sourceCodeBucket;
            string prefix = "";

            // A source such as "/tasks/robot/src" splits into ["", "tasks", "robot", "src"],
            // giving bucket "tasks" and prefix "robot/src". Without a leading slash the whole
            // string is used as the bucket name and the empty prefix lists the entire bucket.
            if (tasksBucketName.StartsWith('/'))
            {
                var split = tasksBucketName.Split("/");

                // The prefix gets no trailing slash, so "robot/src" also matches keys such as
                // "robot/src2/x.py" in the listing below.
                prefix = string.Join("/", split.Skip(2));
                tasksBucketName = split[1];

                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Parsed bucket: " + tasksBucketName + ", prefix: " + prefix, _logger);
            }

            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Connecting to MinIO endpoint: {endpoint} (HTTPS: {isHttps})", _logger);

            Minio.IMinioClient minioClient;
            if (isHttps)
            {
                minioClient = new Minio.MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(username, password)
                    .WithSSL(true)
                    .WithTimeout(RequestTimeoutMilliseconds)
                    .Build();
            }
            else
            {
                minioClient = new Minio.MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(username, password)
                    .WithTimeout(RequestTimeoutMilliseconds)
                    .Build();
            }

            try
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Listing buckets...", _logger);

                // The listing is waited on synchronously and only feeds the diagnostic log. The
                // BucketExistsAsync check below decides whether the download proceeds.
                var buckets = minioClient.ListBucketsAsync().Result;
                if (buckets.Buckets == null || buckets.Buckets.Count == 0)
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Endpoint " + endpoint + " listed no buckets. Either the login may not list buckets (fine), or this is not the S3 API address - e.g. the MinIO web console instead of the API.", _logger, Microsoft.Extensions.Logging.LogLevel.Warning);
                }
                else
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Found {buckets.Buckets.Count} bucket(s). Checking if '{tasksBucketName}' exists...", _logger);
                }

                var beArgs = new Minio.DataModel.Args.BucketExistsArgs()
                    .WithBucket(tasksBucketName);

                if (await minioClient.BucketExistsAsync(beArgs))
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Bucket '{tasksBucketName}' found! Listing objects with prefix '{prefix}'...", _logger);

                    var args = new Minio.DataModel.Args.ListObjectsArgs()
                        .WithBucket(tasksBucketName)
                        .WithPrefix(prefix)
                        .WithRecursive(true);

                    int fileCount = 0;

                    // A recursive listing yields every object at any depth below the prefix, not
                    // only the first level.
                    await foreach (var item in minioClient.ListObjectsEnumAsync(args).ConfigureAwait(false))
                    {
                        fileCount++;
                        string fileName = Path.GetFileName(item.Key);
                        // keyFolder is the key without its file name and keeps the trailing slash:
                        // "robot/src/lib/a.py" gives "robot/src/lib/".
                        string keyFolder = item.Key.Substring(0, item.Key.Length - fileName.Length);
                        // Traced example: destinationPath "C:/work", login "user1", processId
                        // "42", prefix "robot/src" and key "robot/src/lib/a.py". keyFolder minus
                        // the prefix is "/lib/", so the joined path is
                        // "C:/work/roboty/user1/robot_42//lib//a.py". The segments keep their own
                        // slashes, which produces the doubled separators.
                        string filePath = string.Join(
                            Path.AltDirectorySeparatorChar,
                            destinationPath,
                            "roboty",
                            login,
                            $"robot_{processId}",
                            keyFolder.StartsWith(prefix, StringComparison.Ordinal) ? keyFolder.Substring(prefix.Length) : keyFolder,
                            Path.GetFileName(fileName)
                            );

                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"[{fileCount}] Downloading: {item.Key} (Size: {item.Size} bytes)", _logger);
                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "    From bucket: " + tasksBucketName, _logger);
                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "    To: " + filePath, _logger);

                        var goArgs = new Minio.DataModel.Args.GetObjectArgs()
                            .WithObject(item.Key)
                            .WithBucket(tasksBucketName)
                            .WithCallbackStream(async (stream, cancellationToken) =>
                            {
                                // The folder is created inside the callback, only once the object
                                // is actually being streamed. CreateDirectory does nothing when
                                // the folder already exists.
                                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                                // File.Create truncates an existing file, so a repeated download
                                // replaces earlier copies.
                                using (var fileStream = File.Create(filePath))
                                {
                                    await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
                                }
                            });

                        await minioClient.GetObjectAsync(goArgs).ConfigureAwait(false);

                        // -1 marks a file that was never written. A size mismatch only raises the
                        // log level to Error and the loop continues with the next object.
                        long downloaded = File.Exists(filePath) ? new FileInfo(filePath).Length : -1;
                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"    Download completed: {fileName} ({downloaded} bytes written, {item.Size} expected)", _logger,
                            downloaded == (long)item.Size ? Microsoft.Extensions.Logging.LogLevel.Information : Microsoft.Extensions.Logging.LogLevel.Error);

                        // Archives are checked and extracted right after their own download,
                        // before the next object is listed.
                        if (ZipUtils.IsZipFile(filePath))
                        {
                            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "    File is a ZIP archive. Extracting...", _logger);
                            await ZipUtils.ExtractZipFile(filePath);
                            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "    ZIP extraction completed", _logger);
                        }
                    }

                    // An empty listing raises no exception. It is reported here, and the summary
                    // line below is logged at Error level when the count is zero.
                    if (fileCount == 0)
                    {
                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"ERROR: no objects found in bucket '{tasksBucketName}' with prefix '{prefix}'. The robot has no source files to run.", _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                        LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "HINT: object keys must start with '" + prefix + "/' exactly (case-sensitive, no leading slash). Verify with: mc ls --recursive ALIAS/" + tasksBucketName, _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                    }

                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"========== DOWNLOAD COMPLETED: {fileCount} file(s) downloaded ==========", _logger, fileCount == 0 ? Microsoft.Extensions.Logging.LogLevel.Error : Microsoft.Extensions.Logging.LogLevel.Information);
                }
                else
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "ERROR: Bucket '" + tasksBucketName + "' not found!", _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the exception is swallowed, so the loop stops at the first
                // failing object and the method still returns normally.
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "========== EXCEPTION DURING DOWNLOAD ==========", _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Exception Type: " + ex.GetType().Name, _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Exception Message: " + ex.Message, _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Stack Trace: " + ex.StackTrace, _logger, Microsoft.Extensions.Logging.LogLevel.Error);
            }
            finally
            {
                // The client is disposed on every path, including a bucket that was not found and
                // an exception.
                minioClient.Dispose();
            }

            // A fixed one-second pause before returning, taken on success and on failure alike.
            await Task.Delay(1000);
        }

        /// <summary>
        /// Each RequestedData names one object as Source in the form "/bucket/key" and a Target
        /// path relative to the robot folder. Each entry is fetched as a single object, not as a
        /// prefix.
        /// </summary>
        public async Task DownloadRequestedData(
            string processId,
            List<RequestedData> requestedDatas,

            string destinationPath,
            string login = "unknown")
        {
            Minio.IMinioClient minioClient;
            if (isHttps)
            {
                minioClient = new Minio.MinioClient()
                .WithEndpoint(endpoint)
                .WithCredentials(username, password)
                .WithSSL(true)
                .WithTimeout(RequestTimeoutMilliseconds)
                .Build();
            }
            else
            {
                minioClient = new Minio.MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(username, password)
                    .WithTimeout(RequestTimeoutMilliseconds)
                    .Build();
            }

            try
            {
                var buckets = minioClient.ListBucketsAsync().Result;
                // Only a null list stops the work. An empty bucket list still goes on to the
                // per-item bucket checks.
                if (buckets.Buckets == null)
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "No buckets found for specified endpoint during download process: " + endpoint + ". Please verify if the endpoint is correct.", _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                }
                else
                {
                    foreach (var requestedData in requestedDatas)
                    {
                        // A Source without a leading slash yields an empty bucket name from
                        // ParseBucketName.
                        string bucketName = ParseBucketName(requestedData.Source);

                        var beArgs = new Minio.DataModel.Args.BucketExistsArgs()
                            .WithBucket(bucketName);

                        // Entries whose bucket does not exist are skipped without any log line.
                        if (await minioClient.BucketExistsAsync(beArgs))
                        {
                            string[] srcDownloadPathSegments =
                                [
                                destinationPath,
                                "roboty",
                                login,
                                "robot_" + processId,
                                requestedData.Target
                                ];

                            // Target is appended as given. For example, Target "data/in.xlsx" with
                            // processId "42" ends in ".../roboty/user1/robot_42/data/in.xlsx".
                            string finalDestinationPath = string.Join(
                                Path.AltDirectorySeparatorChar,
                                srcDownloadPathSegments
                                );

                            // For example, "/inputs/data/in.xlsx" gives the key "data/in.xlsx" in
                            // bucket "inputs".
                            string requestedPath = ParseFilePathInBucket(requestedData.Source);
                            LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Downloading {requestedPath} from bucket {bucketName} to {finalDestinationPath}.", _logger);
                            var goArgs = new Minio.DataModel.Args.GetObjectArgs()
                                .WithObject(requestedPath)
                                .WithBucket(bucketName)
                                .WithCallbackStream(async (stream, cancellationToken) =>
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(finalDestinationPath));

                                    using (var fileStream = File.Create(finalDestinationPath))
                                    {
                                        await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
                                    }
                                });

                            // The try block wraps the whole loop, so an exception here skips every
                            // remaining entry. It is logged in the catch below.
                            await minioClient.GetObjectAsync(goArgs).ConfigureAwait(false);

                            if (ZipUtils.IsZipFile(finalDestinationPath))
                            {
                                await ZipUtils.ExtractZipFile(finalDestinationPath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception text is logged. The caller gets no signal that some entries
                // were not downloaded.
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), e.ToString(), _logger, Microsoft.Extensions.Logging.LogLevel.Error);
            }
            finally
            {
                minioClient.Dispose();
            }
        }

        /// <summary>
        /// Uploads one local file to "/bucket/key" and returns true after the put completes. Any
        /// exception, including one from creating the bucket, is logged and returns false.
        /// </summary>
        public async Task<bool> UploadFile(string sourceFilePath, string destinationPath, string contentType)
        {
            Minio.IMinioClient minioClient;
            if (isHttps)
            {
                minioClient = new Minio.MinioClient()
                .WithEndpoint(endpoint)
                .WithCredentials(username, password)
                .WithSSL(true)
                .WithTimeout(RequestTimeoutMilliseconds)
                .Build();
            }
            else
            {
                minioClient = new Minio.MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(username, password)
                    .WithTimeout(RequestTimeoutMilliseconds)
                    .Build();
            }

            string artifactsBucketName = ParseBucketName(destinationPath);
            // For example, "\artifacts\run1\out.log" gives bucket "artifacts" and key
            // "run1/out.log" once backslashes become forward slashes.
            string destinationFilePath = ParseFilePathInBucket(destinationPath).Replace('\\', '/');

            try
            {
                var beArgs = new Minio.DataModel.Args.BucketExistsArgs()
                    .WithBucket(artifactsBucketName);
                // A missing bucket is created instead of failing the upload, so a mistyped bucket
                // name produces a new bucket.
                if (!await minioClient.BucketExistsAsync(beArgs))
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Bucket " + artifactsBucketName + " not found during upload process. Creating.", _logger);
                    await minioClient.MakeBucketAsync(new Minio.DataModel.Args.MakeBucketArgs().WithBucket(artifactsBucketName));
                }

                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Uploading {sourceFilePath} to {destinationFilePath} to bucket {artifactsBucketName}.", _logger);

                var putObjectArgs = new Minio.DataModel.Args.PutObjectArgs()
                    .WithBucket(artifactsBucketName)
                    .WithObject(destinationFilePath)
                    .WithFileName(sourceFilePath)
                    .WithContentType(contentType);

                await minioClient.PutObjectAsync(putObjectArgs).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), e.ToString(), _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                return false;
            }
            finally
            {
                minioClient.Dispose();
            }
        }
        /// <summary>
        /// Uploads every file under sourceDirectory that matches filter and keeps the folder layout
        /// below the destination prefix. Returns true only when all files are uploaded.
        /// </summary>
        public async Task<bool> UploadFilesInFolder(
            string sourceDirectory,
            string destinationPath,
            string filter,
            SearchOption searchOption = SearchOption.AllDirectories)
        {
            Minio.IMinioClient minioClient;
            if (isHttps)
            {
                minioClient = new Minio.MinioClient()
                .WithEndpoint(endpoint)
                .WithCredentials(username, password)
                .WithSSL(true)
                .WithTimeout(RequestTimeoutMilliseconds)
                .Build();
            }
            else
            {
                minioClient = new Minio.MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(username, password)
                    .WithTimeout(RequestTimeoutMilliseconds)
                    .Build();
            }

            string artifactsBucketName = ParseBucketName(destinationPath);

            try
            {
                // Drops the leading slash, the bucket name and the next separator:
                // "/artifacts/run1" becomes "run1". For "/artifacts" the start index 11 exceeds
                // the length 10, and the resulting ArgumentOutOfRangeException is caught below,
                // returning false. Backslashes have the same length as slashes, so the offset
                // still fits a backslash form.
                destinationPath = destinationPath.Substring(artifactsBucketName.Length + 2);

                var beArgs = new Minio.DataModel.Args.BucketExistsArgs()
                    .WithBucket(artifactsBucketName);
                if (!await minioClient.BucketExistsAsync(beArgs))
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), "Bucket " + artifactsBucketName + " not found during upload process. Creating.", _logger);
                    await minioClient.MakeBucketAsync(new Minio.DataModel.Args.MakeBucketArgs().WithBucket(artifactsBucketName));
                }

                // filter is a Directory.GetFiles pattern such as "*.log". The default
                // AllDirectories also collects files in subfolders.
                var files = Directory.GetFiles(sourceDirectory, filter, searchOption);

                foreach (var sourceFilePath in files)
                {
                    string relativeToSource = Path.GetRelativePath(sourceDirectory, sourceFilePath);
                    // For example, sourceDirectory "C:/out", file "C:/out/logs/a.txt" and
                    // destinationPath "run1" give the key "run1/logs/a.txt".
                    string destinationFilePath = Path.Combine(destinationPath, relativeToSource).Replace("\\", "/");

                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), $"Uploading {sourceFilePath} to {destinationFilePath} to bucket {artifactsBucketName}.", _logger);

                    var putObjectArgs = new Minio.DataModel.Args.PutObjectArgs()
                        .WithBucket(artifactsBucketName)
                        .WithObject(destinationFilePath)
                        .WithFileName(sourceFilePath)
                        .WithContentType("application/octet-stream");

                    // Files are uploaded one at a time. A failure partway leaves the earlier files
                    // in the bucket and returns false.
                    await minioClient.PutObjectAsync(putObjectArgs).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception e)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_MinioLog.txt"), e.ToString(), _logger, Microsoft.Extensions.Logging.LogLevel.Error);
                return false;
            }
            finally
            {
                minioClient.Dispose();
            }
        }

        /// <summary>
        /// Returns the second segment of a slash-led path: "/bucket/x/y" gives "bucket". Any other
        /// input returns "", and a lone "/" splits into two empty strings and also returns "".
        /// </summary>
        private string ParseBucketName(string source)
        {
            source = source.Replace('\\', '/');

            if (source.StartsWith('/'))
            {
                string[] segments = source.Split('/');

                return segments[1];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Strips "/bucket/" from a slash-led path: "/bucket/a/b.txt" gives "a/b.txt". When there
        /// is no second slash, IndexOf returns -1 and Substring(0) returns the whole string, such
        /// as "/bucket". Input without a leading slash only has its backslashes replaced.
        /// </summary>
        private string ParseFilePathInBucket(string source)
        {
            source = source.Replace('\\', '/');

            if (source.StartsWith('/'))
            {
                int secondSlashIndex = source.IndexOf("/", 1);

                return source.Substring(secondSlashIndex + 1);
            }
            else
            {
                return source;
            }
        }
    }
}
