/*
 * Wraps Google Cloud Storage for the application: it uploads form files into a private or public
 * bucket, renames objects by copying then deleting, deletes objects, and issues time-limited
 * signed read URLs. One credential is loaded from the configured key file at construction and
 * shared by every call, while each operation builds its own StorageClient over it and disposes it
 * when done. All operations except GetObject catch their failures and report them in an
 * ExpandoObject carrying StatusCode and Message (plus Url on upload and rename success), so
 * callers must check StatusCode rather than expect exceptions. Object names are joined as
 * "filePath/fileName", with no slash when filePath is null or empty.
 */
using DataLayer.Utils.ConfigOptions;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Dynamic;
using System.Net;
using System.Threading.Tasks;

namespace DataLayer.Utils.ObjectStorage
{
    public class ObjectStorageService : IObjectStorageService
    {
        /// <summary>
        /// Read once from IOptions in the constructor; supplies the key file path and the names of
        /// the private and public buckets.
        /// </summary>
        private readonly GoogleConfigOptions _options;
        private readonly ILogger<ObjectStorageService> _logger;
        /// <summary>
        /// Shared by every client and by URL signing; GetObject only works when its underlying
        /// credential is a service-account credential.
        /// </summary>
        private readonly GoogleCredential _googleCredential;
        public ObjectStorageService(IOptions<GoogleConfigOptions> options,
            ILogger<ObjectStorageService> logger)
        {
            _options = options.Value;
            _logger = logger;
            try
            {
                // A missing or unreadable key file is logged and rethrown, so the service cannot
                // be constructed without a credential.
                _googleCredential = GoogleCredential.FromFile(_options.GCPStorageAuthFile);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Each call creates its own client over the shared credential; the STORAGE_EMULATOR_HOST
        /// setting, when present, points it at an emulator instead of Google's servers.
        /// </summary>
        private StorageClient CreateStorageClient() => new StorageClientBuilder
        {
            GoogleCredential = _googleCredential,
            EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction
        }.Build();

        /// <summary>
        /// Signs a URL for an object in the private bucket only, valid for timeOutInMinutes from
        /// signing (30 by default). The credential is cast with "as", which yields null for any
        /// credential type other than a service account. Unlike the other methods, errors here are
        /// logged and rethrown, so the caller receives the exception.
        /// </summary>
        public async Task<string> GetObject(string fileNameToRead, int timeOutInMinutes = 30)
        {
            try
            {
                var signedUrl = await Google.Cloud.Storage.V1.UrlSigner.FromServiceAccountCredential(_googleCredential.UnderlyingCredential as ServiceAccountCredential)
                    .SignAsync(_options.GoogleCloudStorageBucketName, fileNameToRead, TimeSpan.FromMinutes(timeOutInMinutes));

                _logger.LogInformation("Signed url obtained for file " + fileNameToRead);
                return signedUrl.ToString();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("Error occured while obtaining signed url for file " + fileNameToRead + ": " + ex.Message);
                throw;
            }
        }

        public async Task<ExpandoObject> CreateObject(string filePath, IFormFile fileToUpload, string fileNameToSave, bool isPublic = false)
        {
            // The path prefix becomes part of the object name: filePath "docs" and "a.pdf" give
            // "docs/a.pdf", while an empty filePath leaves "a.pdf".
            fileNameToSave = filePath + (!string.IsNullOrEmpty(filePath) ? "/" : "") + fileNameToSave;
            dynamic response = new ExpandoObject();
            string bucketName = "";
            // The isPublic flag only selects which configured bucket receives the object; it sets
            // no access rule on the object itself.
            if (isPublic)
            {
                bucketName = _options.GoogleCloudStoragePublicBucketName;
            }
            else
            {
                bucketName = _options.GoogleCloudStorageBucketName;
            }
             
            try
            {
                _logger.LogInformation("Uploading: file " + fileNameToSave + " to storage " + bucketName);
                using (var storageClient = CreateStorageClient())
                {
                    // The whole upload is buffered in memory before sending, so memory use grows
                    // with file size.
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        // Copy the file content to memory stream
                        await fileToUpload.CopyToAsync(memoryStream);

                        // Upload from a fresh stream over the copied bytes
                        using (var uploadStream = new System.IO.MemoryStream(memoryStream.ToArray()))
                        {
                            // The upload reads from a new stream over the copied bytes, which
                            // starts at position 0, because CopyToAsync leaves the first stream
                            // positioned at its end. The content type comes from the form file.
                            var uploadedFile = await storageClient.UploadObjectAsync(bucketName,
                            fileNameToSave,
                            fileToUpload.ContentType,
                            uploadStream);
                            _logger.LogInformation("Uploaded: file " + fileNameToSave + " to storage " + bucketName);

                            response.StatusCode = StatusCodes.Status200OK;
                            response.Message = "File uploaded successfully.";
                            // MediaLink is returned for both buckets here, unlike RenameObject,
                            // which builds a direct address for public objects.
                            response.Url = uploadedFile.MediaLink;
                        }
                    }
                }
                    // Reached only after both streams and the client have been disposed.
                    return response;
            }
            catch (System.Exception ex)
            {
                // Any failure is reported as 500, and the exception message is embedded in the
                // response text.
                _logger.LogError("Error while uploading file " + fileNameToSave + ": " + ex.Message);
                Console.WriteLine("Error while uploading file " + fileNameToSave + ": " + ex.Message);
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = "Error while uploading file " + fileNameToSave + ": " + ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Performs the rename in three steps: copy to the new name, delete the old name, then
        /// fetch the new object for its link. These steps are not atomic. If the delete fails after
        /// the copy succeeded, both names remain and the generic 500 branch is reported.
        /// </summary>
        public async Task<ExpandoObject> RenameObject(string filePath, string currentFileName, string newFileName, bool isPublic = false)
        {
            dynamic response = new ExpandoObject();
            string bucketName = isPublic ? _options.GoogleCloudStoragePublicBucketName : _options.GoogleCloudStorageBucketName;
            // The same filePath is applied to both names, so a rename never moves an object to a
            // different prefix.
            string currentFileNameWithPath = filePath + (!string.IsNullOrEmpty(filePath) ? "/" : "") + currentFileName;
            string newFileNameWithPath = filePath + (!string.IsNullOrEmpty(filePath) ? "/" : "") + newFileName;

            try
            {
                using (var storageClient = CreateStorageClient())
                {
                    // Log the initiation of the rename operation
                    _logger.LogInformation("Renaming: " + currentFileNameWithPath + " to " + newFileNameWithPath);

                    // Copy the file to the new name
                    await storageClient.CopyObjectAsync(bucketName, currentFileNameWithPath, bucketName, newFileNameWithPath);

                    // Delete the original file
                    await storageClient.DeleteObjectAsync(bucketName, currentFileNameWithPath);

                    // Get the object to fetch its media link
                    var renamedObject = await storageClient.GetObjectAsync(bucketName, newFileNameWithPath);

                    // Construct the URL based on whether the object is public or not
                    string url = isPublic ? 
                        $"https://storage.googleapis.com/{bucketName}/{newFileNameWithPath}" :  // Public URL
                        renamedObject.MediaLink;  // Media link of the non-public object

                    // Log the successful renaming
                    _logger.LogInformation("Renamed: " + currentFileNameWithPath + " to " + newFileNameWithPath);

                    // Set the response for a successful rename operation
                    response.StatusCode = StatusCodes.Status200OK;
                    response.Message = "File renamed successfully.";
                    // For the public bucket, the URL is the storage host followed by the bucket
                    // name and the full object path. For example, bucket "b" and "docs/new.pdf"
                    // end in "/b/docs/new.pdf". For the private bucket, it is the object's
                    // MediaLink.
                    response.Url = url;
                    // Returns the bare new name, without the filePath prefix.
                    response.NewFileName = newFileName;
                }
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // Log the error when the file is not found
                _logger.LogError("File not found: " + currentFileNameWithPath);

                // Set the response for a 'file not found' error
                response.StatusCode = StatusCodes.Status404NotFound;
                // A 404 from any of the copy, delete or fetch calls lands here, and the message
                // always names the current file.
                response.Message = "File not found: " + currentFileName;
            }
            catch (System.Exception ex)
            {
                // Log any other errors during the renaming operation
                _logger.LogError("Error renaming file " + currentFileNameWithPath + ": " + ex.Message);

                // Set the response for a generic error
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = "Error renaming file: " + ex.Message;
            }

            // A single return serves all three branches; the error responses carry no Url or
            // NewFileName.
            return response;
        }


        /// <summary>
        /// Always writes to the private bucket and uses fileNameToSave as the complete object name,
        /// with no path joining. Failures are reported as 400 rather than the 500 used by the other
        /// overload.
        /// </summary>
        public async Task<ExpandoObject> CreateObject(string fileNameToSave, IFormFile fileToUpload)
        {
            dynamic response = new ExpandoObject();

            try
            {
                _logger.LogInformation("Uploading: file " + fileNameToSave + " to storage " + _options.GoogleCloudStorageBucketName);
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    // Copy the file content to memory stream
                    await fileToUpload.CopyToAsync(memoryStream);
                    // Rewinds the buffer instead of copying it; without this the upload would
                    // start reading at the end of the stream.
                    memoryStream.Position = 0;

                    using (var storageClient = CreateStorageClient())
                    {
                        var uploadedFile = await storageClient.UploadObjectAsync(_options.GoogleCloudStorageBucketName,
                           fileNameToSave,
                           fileToUpload.ContentType,
                           memoryStream);
                        _logger.LogInformation("Uploaded: file " + fileNameToSave + " to storage " + _options.GoogleCloudStorageBucketName);

                        response.StatusCode = StatusCodes.Status200OK;
                        response.Message = "File uploaded successfully.";
                        response.Url = uploadedFile.MediaLink;

                        // Returning inside the using blocks still disposes the client and the
                        // stream before the task completes.
                        return response;
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.LogError("Error while uploading file " + fileNameToSave + ": " + ex.Message);
                response.StatusCode = StatusCodes.Status400BadRequest;
                response.Message = "Error while uploading file " + fileNameToSave + ": " + ex.Message;
                return response;
            }

        }

        /// <summary>
        /// Deletes only from the private bucket; there is no isPublic switch, so public-bucket
        /// objects cannot be removed through this method.
        /// </summary>
        public async Task<ExpandoObject> RemoveObject(string filePath, string fileName)
        {
            string fileNameToDelete = filePath + (!string.IsNullOrEmpty(filePath) ? "/" : "") + fileName;
            dynamic response = new ExpandoObject();
            try
            {
                using (var storageClient = CreateStorageClient())
                {
                    // The client is disposed before success is logged, so the log entry follows a
                    // completed delete.
                    await storageClient.DeleteObjectAsync(_options.GoogleCloudStorageBucketName, fileNameToDelete);
                }
                _logger.LogInformation("File " + fileNameToDelete + " deleted");
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "File " + fileNameToDelete + " deleted.";
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occured while deleting file " + fileNameToDelete + ": " + ex.Message);
                // Every exception, whatever its cause, is reported as 400 with the exception text
                // appended.
                response.StatusCode = StatusCodes.Status400BadRequest;
                response.Message = "Error occured while deleting file " + fileNameToDelete + ": " + ex.Message;
                return response;
            }


        }

        /// <summary>
        /// Same as the overload above, but the caller supplies the full object name, so no path
        /// joining is done.
        /// </summary>
        public async Task<ExpandoObject> RemoveObject(string fileNameToDelete)
        {
            dynamic response = new ExpandoObject();
            try
            {
                using (var storageClient = CreateStorageClient())
                {
                    await storageClient.DeleteObjectAsync(_options.GoogleCloudStorageBucketName, fileNameToDelete);
                }
                _logger.LogInformation("File " + fileNameToDelete + " deleted");
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "File " + fileNameToDelete + " deleted.";
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occured while deleting file " + fileNameToDelete + ": " + ex.Message);
                response.StatusCode = StatusCodes.Status400BadRequest;
                response.Message = "Error occured while deleting file " + fileNameToDelete + ": " + ex.Message;
                return response;
            }

        }
    }
}
