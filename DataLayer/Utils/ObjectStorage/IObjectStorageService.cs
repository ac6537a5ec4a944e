using Microsoft.AspNetCore.Http;

namespace DataLayer.Utils.ObjectStorage
{
    public interface IObjectStorageService
    {
        // Answers an ExpandoObject with StatusCode, Message and Url.
        Task<dynamic> CreateObject(string path, IFormFile file, string name = null, bool isPublic = false);
        // Answers a pre-signed GET link to the object.
        Task<string> GetObject(string key, int expiryMinutes = 60);
        Task<bool> RemoveObject(string key);
        // Answers an ExpandoObject with StatusCode, Message and Url.
        Task<dynamic> RenameObject(string path, string oldName, string newName, bool isPublic);
    }
}
