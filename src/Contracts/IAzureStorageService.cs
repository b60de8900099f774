/*
 * Contract for saving an uploaded form file to a named blob container and reading a file back as a
 * stream. Storing takes tenant and user ids in addition to the file and container name, while
 * reading needs only the file id and the container.
 */
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Threading.Tasks;


namespace Administration.Data.Contracts
{
    public interface IAzureStorageService
    {
        /// <summary>
        /// Asynchronously stores a file in the specified Azure blob storage container.
        /// </summary>
        /// <param name="file">The file to be stored.</param>
        /// <param name="containerName">The name of the Azure blob storage container.</param>
        /// <returns>A string representing the location where the file is stored.</returns>
        Task<string> StoreFileAsync(IFormFile file, string containerName, string tenantId, string userId);

        /// <summary>
        /// Asynchronously gets a file by its ID from the specified Azure blob storage container.
        /// </summary>
        /// <param name="fileId">The ID of the file to be retrieved.</param>
        /// <returns>The file stream corresponding to the file ID.</returns>
        Task<Stream> GetFileByIdAsync(string fileId, string containerName);
    }
}
