using System.Net;

namespace DalsaLin.Tests;

/// <summary>An HTTP server in memory: each request is answered by the function, and the requests and their bodies are kept.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
	public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

	public static FakeHandler Status(HttpStatusCode status, string body = "") => new(_ => new(status) { Content = new StringContent(body) });

	/// <summary>Serves the bytes with the Content-Length given, or none when it is null.</summary>
	public static FakeHandler Installer(byte[] body, long? length = null) => new(_ =>
	{
		var content = new ByteArrayContent(body);
		content.Headers.ContentLength = length;
		return new(HttpStatusCode.OK) { Content = content };
	});

	public HttpClient Client() => new(this);

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
	{
		// A real handler ends on its caller's cancellation.
		cancel.ThrowIfCancellationRequested();
		Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel)));
		return answer(request);
	}
}

/// <summary>A folder of its own for a test's files, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
	public string Path { get; } = Directory.CreateTempSubdirectory("dalsalin-").FullName;

	public string File(string name) => System.IO.Path.Combine(Path, name);

	public void Dispose() => Directory.Delete(Path, recursive: true);
}
