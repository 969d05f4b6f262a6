/*
 * Contract for a file store: it reads an object by path with a time-out, and creates, removes and
 * renames objects. Each of these three operations takes either a folder and a file name or one
 * combined path, and each returns an ExpandoObject.
 */
using System.Dynamic;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Utils.ObjectStorage
{
    public interface IObjectStorageService
    {
        /// <summary>
        /// The time-out is in minutes and defaults to 30 when the caller leaves it out.
        /// </summary>
        Task<string> GetObject(string filePath, int timeOutInMinutes = 30);
        Task<ExpandoObject> CreateObject(string bucketName, IFormFile file, string fileName, bool isPublic = false); // creates file
                                                                                                                     // bucketName e.g images/profile/, filename e.g. user_photo.jpg
        Task<ExpandoObject> CreateObject(string filePathAndName, IFormFile file); // creates file
        Task<ExpandoObject> RemoveObject(string bucketName, string fileName);
        /// <summary>
        /// Takes folder and name as one string, following the examples above, such as
        /// images/profile/user_photo.jpg.
        /// </summary>
        Task<ExpandoObject> RemoveObject(string filePathAndName);
        // bucketName e.g images/ | media/ | attachment/, filename e.g. name_of_file.extension
        Task<ExpandoObject> RenameObject(string filePath, string currentFileName, string newFileName, bool isPublic = false);
    }
}
