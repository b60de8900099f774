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
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", authToken);
            var sw = new Stopwatch();
            sw.Start();
            var url = $"{HttpUtility.UrlDecode(systemUrl)}/{apiUrl}";

            var response = string.IsNullOrEmpty(content)
                ? await _httpClient.GetAsync(url)
                : await _httpClient.PostAsync(url, new StringContent(content, Encoding.UTF8, "application/json"));
            sw.Stop();
            _logger.LogInformation("Made an API call to {@Url} for system {@SystemUrl} in {Elapsed:000} ms.", url, systemUrl, sw.ElapsedMilliseconds);

            var responseAsString = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("API call to {@Url} for system {@SystemUrl} was not successful. Error {Error}", url, systemUrl, responseAsString);
            }

            return responseAsString;

        }
    }
}
