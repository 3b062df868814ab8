/*
 * Runs a feedback dialog that builds a request from its form controls, re-checks it on every edit
 * and sends it asynchronously. Each change handler leads to UpdateValidation, which rebuilds the
 * request through CurrentRequest, shows its payload size against FeedbackService.MaxPayloadBytes
 * and enables Send only when subject and description are non-blank and the size fits. Send_Click
 * re-checks, sends through FeedbackService, closes with DialogResult true on success and otherwise
 * shows the returned message.
 */
using System;
using System.Windows;
using MarkupDesk.Services;

namespace MarkupDesk;

public partial class FeedbackWindow : Window
{
    /// <summary>
    /// True only while SendAsync is awaited; UpdateValidation reads it so edits made during a send
    /// cannot re-enable Send.
    /// </summary>
    private bool _isSending;

    public FeedbackWindow()
    {
        InitializeComponent();
        ApplyLocalization();
        // Sets the size text and Send state for the first display, because the change handlers
        // skip events until IsLoaded is true.
        UpdateValidation();
        Loaded += (_, _) => SubjectTextBox.Focus();
    }

    /// <summary>
    /// Built fresh on each read: index 1 maps to a feature request, 2 to general feedback, and any
    /// other index, including -1 for no selection, to a bug report.
    /// </summary>
    private FeedbackRequest CurrentRequest => new(
        TypeCombo.SelectedIndex switch
        {
            1 => FeedbackKind.FeatureRequest,
            2 => FeedbackKind.GeneralFeedback,
            _ => FeedbackKind.BugReport
        },
        SubjectTextBox.Text,
        DescriptionTextBox.Text,
        TechnicalInfoCheckBox.IsChecked == true);

    private void ApplyLocalization()
    {
        Title = LocalizationService.T("FeedbackTitle");
        HeadingText.Text = LocalizationService.T("FeedbackTitle");
        IntroText.Text = LocalizationService.T("FeedbackIntro");
        TypeLabel.Text = LocalizationService.T("FeedbackType");
        BugItem.Content = LocalizationService.T("FeedbackBug");
        FeatureItem.Content = LocalizationService.T("FeedbackFeature");
        GeneralItem.Content = LocalizationService.T("FeedbackGeneral");
        SubjectLabel.Text = LocalizationService.T("FeedbackSubject");
        DescriptionLabel.Text = LocalizationService.T("FeedbackDescription");
        TechnicalInfoCheckBox.Content = LocalizationService.T("FeedbackTechnicalInfo");
        PrivacyText.Text = LocalizationService.T("FeedbackPrivacy");
        CancelButton.Content = LocalizationService.T("Cancel");
        SendButton.Content = LocalizationService.T("FeedbackSend");
    }

    private void Checkbox_Changed(object sender, RoutedEventArgs e)
    {
        // Events raised before load, such as during InitializeComponent, are skipped; the
        // constructor's own call covers that state.
        if (IsLoaded)
            UpdateValidation();
    }

    private void TextInput_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (IsLoaded)
            UpdateValidation();
    }

    private void Selection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            UpdateValidation();
    }

    private void UpdateValidation()
    {
        FeedbackRequest request = CurrentRequest;
        int size = FeedbackService.GetPayloadSize(request);
        PayloadSizeText.Text = LocalizationService.T(
            "FeedbackPayloadSize",
            size,
            FeedbackService.MaxPayloadBytes);
        PayloadSizeText.Foreground = size > FeedbackService.MaxPayloadBytes
            ? System.Windows.Media.Brushes.Firebrick
            : (System.Windows.Media.Brush)FindResource("MutedBrush");

        // Only the first failing check is shown, so a blank subject hides an oversize message.
        string? validation = null;
        if (string.IsNullOrWhiteSpace(request.Subject))
            validation = LocalizationService.T("FeedbackSubjectRequired");
        else if (string.IsNullOrWhiteSpace(request.Description))
            validation = LocalizationService.T("FeedbackDescriptionRequired");
        else if (size > FeedbackService.MaxPayloadBytes)
            validation = LocalizationService.T(
                "FeedbackTooLarge",
                size,
                FeedbackService.MaxPayloadBytes);

        ValidationText.Text = validation ?? string.Empty;
        ValidationText.Visibility = validation is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        SendButton.IsEnabled = !_isSending && validation is null;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Guards against sending a form that no change event has validated yet.
        UpdateValidation();
        if (!SendButton.IsEnabled)
            return;

        _isSending = true;
        SendButton.IsEnabled = false;
        SendStatusText.Text = LocalizationService.T("FeedbackSending");
        FeedbackSendResult result = await FeedbackService.SendAsync(CurrentRequest);
        _isSending = false;
        // Cancel or the close box may have closed the window while the send ran; setting
        // DialogResult on it would then throw.
        if (!IsLoaded)
            return;

        if (result.Succeeded)
        {
            SendStatusText.Text = LocalizationService.T("FeedbackSent");
            DialogResult = true;
            Close();
            return;
        }

        SendStatusText.Text = LocalizationService.T("FeedbackSendError", result.Message);
        // Runs after _isSending is cleared, so Send can be enabled again for a retry.
        UpdateValidation();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
