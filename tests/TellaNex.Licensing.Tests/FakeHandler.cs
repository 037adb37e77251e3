/*
 * Stands in for the network under an HTTP client: each request sent is recorded, then answered
 * with the next queued response or met with one stored exception.
 */
using System.Net;
using System.Text;

namespace TellaNex.Licensing.Tests;

/// <summary>Replies in queue order, or throws the given failure, and keeps every request.</summary>
internal sealed class FakeHandler : HttpMessageHandler
{
    private readonly Queue<HttpResponseMessage> _replies;
    private readonly Exception? _failure;

    public FakeHandler(params HttpResponseMessage[] replies) => _replies = new(replies);

    public FakeHandler(Exception failure) : this() => _failure = failure;

    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Reply(HttpStatusCode status, string body, string mediaType = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // With no failure set, a request beyond the prepared replies makes Dequeue throw
        // InvalidOperationException, so a test that sends more requests than it prepared fails.
        return _failure is null ? Task.FromResult(_replies.Dequeue()) : throw _failure;
    }
}
