/*
 * Holds three nullable string settings: a storage auth file and two storage bucket names.
 */
namespace DataLayer.Utils.ConfigOptions
{
    public class GoogleConfigOptions
    {
        public string? GCPStorageAuthFile { get; set; }
        public string? GoogleCloudStorageBucketName { get; set; }
        public string? GoogleCloudStoragePublicBucketName { get; set; }
    }
}
