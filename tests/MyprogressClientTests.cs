/*
 * Checks that MyprogressClient joins a base URL and a path, sends each call with a bearer token,
 * and returns the response text. A handler that records every request stands in for the network.
 * Four calls run in order: a GET, a POST with a body, a FetchAsync that sends a GET carrying a
 * body, and a fourth call. The handler answers that fourth call with 404, and the client must
 * throw rather than return it.
 */
using Administration.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using Xunit;

namespace Administration.Data.Tests;

public class MyprogressClientTests
{
    /// <summary>
    /// Keeps each request as method, URL, Authorization header and body, and answers from the
    /// running count of requests.
    /// </summary>
    private class RecordingHandler : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Url, string Authorization, string Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request with no content is recorded with a null body, which is what the first
            // assertion expects for the plain GET.
            var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.Method, request.RequestUri.ToString(), request.Headers.Authorization?.ToString(), body));
            // Requests.Count already includes this request, so the answers read "answer 1",
            // "answer 2" and so on, and only the fourth call, api/missing, gets 404.
            return new HttpResponseMessage(Requests.Count == 4 ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent($"answer {Requests.Count}")
            };
        }
    }

    [Fact]
    public async Task SendAndFetch_CallTheApiWithTheBearerToken()
    {
        var handler = new RecordingHandler();
        var client = new MyprogressClient(new HttpClient(handler), NullLogger<MyprogressClient>.Instance);

        var get = await client.SendAsync("https%3A%2F%2Fmp.example", "api/users", "token1");
        var post = await client.SendAsync("https://mp.example", "api/verify", "token2", "{\"id\":1}");
        var fetch = await client.FetchAsync("https://mp.example", "api/found", "token3", "{\"id\":2}");
        // The fourth answer is an error: it is thrown, not returned as an answer.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync("https://mp.example", "api/missing", "token4"));

        Assert.Equal((HttpMethod.Get, "https://mp.example/api/users", "Bearer token1", null), handler.Requests[0]);
        Assert.Equal((HttpMethod.Post, "https://mp.example/api/verify", "Bearer token2", "{\"id\":1}"), handler.Requests[1]);
        Assert.Equal((HttpMethod.Get, "https://mp.example/api/found", "Bearer token3", "{\"id\":2}"), handler.Requests[2]);
        Assert.Equal(new[] { "answer 1", "answer 2", "answer 3" }, new[] { get, post, fetch });
    }
}
