/*
 * Holds a feedback submission's input, the result of sending it, and an exception that can carry
 * the HTTP status of a failed send.
 */
using System.Net;

namespace MarkupDesk.Services;

internal sealed record FeedbackRequest(
    FeedbackKind Kind,
    string Subject,
    string Description,
    bool IncludeTechnicalInformation);

internal sealed record FeedbackSendResult(string MessageId, int PayloadBytes, bool Succeeded, string Message);

internal sealed class FeedbackSendException : Exception
{
    /// <summary>
    /// Null unless the thrower supplies a status, because the constructor defaults it to null.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    public FeedbackSendException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
