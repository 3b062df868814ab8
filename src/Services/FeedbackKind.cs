/*
 * Lists the kinds of feedback: bug report, feature request, general.
 */
namespace MarkupDesk.Services;

internal enum FeedbackKind
{
    BugReport,
    FeatureRequest,
    GeneralFeedback
}
