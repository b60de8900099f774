/*
 * Declares string-based fetch and send calls, each addressed by a system URL, an API path and an
 * auth token.
 */
namespace Administration.Data.Contracts
{
public interface IDataClient
{
        /// <summary>
        /// Content defaults to an empty string, so callers may omit it.
        /// </summary>
        Task<string> FetchAsync(string systemUrl, string apiUrl, string authToken, string content = "");
        Task<string> SendAsync(string systemUrl, string apiUrl, string authToken, string content = "");
    }
}
