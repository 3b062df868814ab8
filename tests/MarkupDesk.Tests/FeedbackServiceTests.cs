/*
 * Tests FeedbackService.SendAsync against a local HTTP server that the class fixture starts once
 * and shares with every test. The server records each posted body and replies with the status the
 * test has set and a new message id. Tests set Status before sending and read Received and
 * MessageId afterwards, so each assertion depends on the request sent just before it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

/// <summary>
/// The only class that sets MARKUPDESK_FEEDBACK_URL: once, to its own server on 127.0.0.1.
/// </summary>
public class FeedbackServiceTests(FeedbackServiceTests.Server server) : IClassFixture<FeedbackServiceTests.Server>
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public HttpStatusCode Status = HttpStatusCode.Created;
        public byte[] Received = [];
        public string MessageId = "";

        public Server()
        {
            // Binding to port 0 makes the OS pick a free port, and the probe is released right
            // away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // SendAsync posts to this URL, so every test in the class reaches the server below.
            Environment.SetEnvironmentVariable("MARKUPDESK_FEEDBACK_URL", url + "api/feedback");
            // This background loop handles one request at a time: it reads exactly ContentLength64
            // bytes, stores them, makes a new message id and answers with the current Status and a
            // JSON body holding that id.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    Received = new byte[context.Request.ContentLength64];
                    await context.Request.InputStream.ReadExactlyAsync(Received);
                    MessageId = Guid.NewGuid().ToString();
                    context.Response.StatusCode = (int)Status;
                    context.Response.Close(Encoding.UTF8.GetBytes($"{{\"messageId\":\"{MessageId}\"}}"), false);
                }
            });
        }

        /// <summary>
        /// Closing the listener ends the pending GetContextAsync, which stops the loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task SendPostsThePayloadAndReturnsTheMessageIdWithTechnicalInformationOnlyWhenAsked()
    {
        server.Status = HttpStatusCode.Created;
        var request = new FeedbackRequest(FeedbackKind.FeatureRequest, "Tables", "Bitte Tabellen für Übersichten", false);
        var result = await FeedbackService.SendAsync(request);
        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(server.MessageId, result.MessageId);
        Assert.Equal(server.Received.Length, result.PayloadBytes);
        Assert.Equal(FeedbackService.GetPayloadSize(request), result.PayloadBytes);
        // Without technical information the payload has only kind, subject and description, in
        // camelCase, with the kind written as a number (1 for FeatureRequest).
        Assert.Equal("""{"kind":1,"subject":"Tables","description":"Bitte Tabellen für Übersichten"}""", Encoding.UTF8.GetString(server.Received));

        await FeedbackService.SendAsync(request with { IncludeTechnicalInformation = true });
        var json = JsonDocument.Parse(server.Received).RootElement;
        Assert.Equal(typeof(FeedbackService).Assembly.GetName().Version!.ToString(), json.GetProperty("version").GetString());
        Assert.Equal(RuntimeInformation.OSDescription, json.GetProperty("osDescription").GetString());
        Assert.Equal(RuntimeInformation.FrameworkDescription, json.GetProperty("runtime").GetString());
        // The UI language only has to be one of the known language codes, so the test passes
        // whichever language is current.
        Assert.Contains(json.GetProperty("uiLanguage").GetString(), LocalizationService.Languages.Select(language => language.Code));
    }

    [Fact]
    public async Task SendFailsWithTheStatusOnAnErrorAnswerAndDoesNotPostOversizedFeedback()
    {
        server.Status = HttpStatusCode.InternalServerError;
        var result = await FeedbackService.SendAsync(new(FeedbackKind.BugReport, "Crash", "On save", false));
        Assert.False(result.Succeeded);
        // The failure message must contain the HTTP status code.
        Assert.Contains("500", result.Message);

        result = await FeedbackService.SendAsync(new(FeedbackKind.BugReport, "Crash", new string('x', FeedbackService.MaxPayloadBytes + 1), false));
        Assert.False(result.Succeeded);
        // Received still holds the smaller body of the previous request, which shows the oversized
        // feedback was never posted.
        Assert.True(server.Received.Length < result.PayloadBytes);
    }
}
