namespace MarkupDesk.Services;

internal static class PayloadAirlockFeedbackService
{
    public static int GetPayloadSize(FeedbackRequest request) => throw new NotImplementedException();
    public static Task<FeedbackSendResult> SendAsync(FeedbackRequest request) => throw new NotImplementedException();
}
