/*
 * Shows a dialog built only from a SupportPromptContent, whose strings all come from the current
 * language pack. A link label opens InfoUrl and shows LinkOpenFailed if that throws. Donation and
 * payment lines are each a label followed by its value. A top-down panel stacks the controls in
 * the order they are added. The Close button's DialogResult ends the modal dialog. The panel is
 * the form's only control, which the tests read as Controls[0].
 */
using System.Diagnostics;

namespace FolderMirror;

internal sealed class SupportForm : Form
{
    public SupportForm(SupportPromptContent content)
    {
        Text = content.Title;
        AutoSize = true;

        var infoLink = new LinkLabel { Text = content.InfoText, AutoSize = true };
        infoLink.LinkClicked += (_, _) =>
        {
            try
            {
                // Any exception from starting the link target, not only a missing handler, ends in
                // the failure message.
                Process.Start(content.InfoUrl);
            }
            catch
            {
                MessageBox.Show(this, content.LinkOpenFailed, content.Title);
            }
        };
        // On a dialog shown modally, a button with a DialogResult closes the form when clicked,
        // with no Click handler.
        var closeButton = new Button { Text = content.CloseButton, DialogResult = DialogResult.OK, AutoSize = true };

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        panel.Controls.Add(new Label { Text = content.Intro, AutoSize = true });
        panel.Controls.Add(infoLink);
        foreach (var text in new[]
        {
            content.DonationTitle,
            content.DonationText,
            $"{content.CompanyLabel} {content.CompanyName}",
            $"{content.IbanLabel} {content.Iban}",
            $"{content.SwiftLabel} {content.Swift}",
            $"{content.ReferenceLabel} {content.Reference}"
        })
            panel.Controls.Add(new Label { Text = text, AutoSize = true });
        panel.Controls.Add(closeButton);
        Controls.Add(panel);
    }
}
