using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MarkupDesk.Services;

/// <summary>
/// Sends user feedback as JSON to the maker's feedback server, whose address is the environment
/// variable MARKUPDESK_FEEDBACK_URL (read at each send). The payload carries the kind as its
/// number, subject, description and, only when asked for, version, OS, .NET runtime and UI language.
/// </summary>
internal static class FeedbackService
{
    public const int MaxPayloadBytes = 4096;

    private static readonly HttpClient Http = new();
    // Umlauts stay two UTF-8 bytes instead of a six-byte \u escape, sparing the 4096-byte budget.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The UTF-8 byte count of exactly what SendAsync posts.
    /// </summary>
    public static int GetPayloadSize(FeedbackRequest request) => Serialize(request).Length;

    /// <summary>
    /// Never throws: every failure comes back as a result with Succeeded false and the reason in Message.
    /// </summary>
    public static async Task<FeedbackSendResult> SendAsync(FeedbackRequest request)
    {
        var payload = Serialize(request);
        try { return new(await PostAsync(payload), payload.Length, true, ""); }
        catch (FeedbackSendException e) { return new("", payload.Length, false, e.Message); }
    }

    private static async Task<string> PostAsync(byte[] payload)
    {
        if (payload.Length > MaxPayloadBytes)
            throw new FeedbackSendException(LocalizationService.T("FeedbackTooLarge", payload.Length, MaxPayloadBytes));
        var url = Environment.GetEnvironmentVariable("MARKUPDESK_FEEDBACK_URL");
        if (string.IsNullOrWhiteSpace(url))
            throw new FeedbackSendException(LocalizationService.T("FeedbackNoAddress"));
        using var content = new ByteArrayContent(payload) { Headers = { ContentType = new("application/json") } };
        HttpResponseMessage response;
        string answer;
        // Anything here, a bad address included, counts as the server not being reachable.
        try
        {
            response = await Http.PostAsync(url, content);
            answer = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) { throw new FeedbackSendException(LocalizationService.T("FeedbackUnreachable", e.Message), null, e); }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new FeedbackSendException(LocalizationService.T("FeedbackServerAnswer", $"{(int)response.StatusCode} {response.ReasonPhrase}"), response.StatusCode);
            try
            {
                using var json = JsonDocument.Parse(answer);
                return json.RootElement.GetProperty("messageId").GetString()!;
            }
            catch (Exception e) { throw new FeedbackSendException(LocalizationService.T("FeedbackServerAnswer", e.Message), response.StatusCode, e); }
        }
    }

    /// <summary>
    /// The one place the payload is built, so its size and what is posted cannot differ.
    /// </summary>
    private static byte[] Serialize(FeedbackRequest request)
    {
        var technical = request.IncludeTechnicalInformation;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            Kind = (int)request.Kind,
            request.Subject,
            request.Description,
            Version = technical ? typeof(FeedbackService).Assembly.GetName().Version?.ToString() : null,
            OsDescription = technical ? RuntimeInformation.OSDescription : null,
            Runtime = technical ? RuntimeInformation.FrameworkDescription : null,
            UiLanguage = technical ? LocalizationService.CurrentLanguage : null
        }, Json);
    }
}
