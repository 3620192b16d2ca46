/*
 * Immutable display strings for a support prompt: texts, an info link, labelled payment details,
 * close-button caption and link-failure message.
 */
namespace FolderMirror;

internal sealed record SupportPromptContent(
    string Title,
    string Intro,
    string InfoText,
    string InfoUrl,
    string DonationTitle,
    string DonationText,
    string CompanyLabel,
    string CompanyName,
    string IbanLabel,
    string Iban,
    string SwiftLabel,
    string Swift,
    string ReferenceLabel,
    string Reference,
    string CloseButton,
    string LinkOpenFailed);
