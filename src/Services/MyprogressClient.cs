/*
 * Sends bearer-authenticated HTTP requests to an external API and returns the response body as a
 * string. Both methods build the address by URL-decoding the system base address and appending the
 * API path, then time the call and log its duration. Each reads the body before checking the
 * status so a failure can be logged with the server's error text, then throws through
 * EnsureSuccessStatusCode. SendAsync puts the token on the shared client's default headers, while
 * FetchAsync puts it on the single request it sends.
 */
using Administration.Data.Contracts;

using Microsoft.Extensions.Logging;

using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Administration.Data.Services
{
    public class MyprogressClient : IDataClient
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;

        public MyprogressClient(HttpClient httpClient,ILogger<MyprogressClient> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<string> SendAsync(string systemUrl, string apiUrl, string authToken, string content = "")
        {
            // Clearing and then resetting the default headers changes every later request made
            // through this same HttpClient instance, not only this call.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", authToken);
            var sw = new Stopwatch();
            sw.Start();
            var url = $"{HttpUtility.UrlDecode(systemUrl)}/{apiUrl}";

            // Null or empty content selects a GET; anything else is posted as a UTF-8 JSON body.
            var response = string.IsNullOrEmpty(content)
                ? await _httpClient.GetAsync(url)
                : await _httpClient.PostAsync(url, new StringContent(content, Encoding.UTF8, "application/json"));
            sw.Stop();
            _logger.LogInformation("Made an API call to {@Url} for system {@SystemUrl} in {Elapsed:000} ms.", url, systemUrl, sw.ElapsedMilliseconds);

            // The body is read even on failure so the error log below can include what the server
            // returned.
            var responseAsString = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("API call to {@Url} for system {@SystemUrl} was not successful. Error {Error}", url, systemUrl, responseAsString);
                // Throws HttpRequestException here, so callers never receive the body of a failed
                // call; only the log keeps it.
                response.EnsureSuccessStatusCode();
            }

            return responseAsString;

        }

        /// <summary>
        /// Reads from the API with a GET, carrying the content as a JSON body when there is any.
        /// </summary>
        public async Task<string> FetchAsync(string systemUrl, string apiUrl, string authToken, string content = "")
        {
            var url = $"{HttpUtility.UrlDecode(systemUrl)}/{apiUrl}";
            // The request message is disposed when the method returns, together with any content
            // attached to it.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Set on this request only, leaving the client's default headers untouched.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            if (!string.IsNullOrEmpty(content))
            {
                request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            }
            var sw = Stopwatch.StartNew();
            var response = await _httpClient.SendAsync(request);
            sw.Stop();
            _logger.LogInformation("Fetched {@Url} for system {@SystemUrl} in {Elapsed:000} ms.", url, systemUrl, sw.ElapsedMilliseconds);

            var responseAsString = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Fetch from {@Url} for system {@SystemUrl} was not successful. Error {Error}", url, systemUrl, responseAsString);
                // As in SendAsync, this throws after logging, so a non-success status never
                // reaches the return below.
                response.EnsureSuccessStatusCode();
            }

            return responseAsString;
        }
    }
}
