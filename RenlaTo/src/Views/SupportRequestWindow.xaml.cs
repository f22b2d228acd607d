/*
 * A modal support request form that shows the support ID and dims its owner while open. Send
 * checks, in order, the reason length, the e-mail format, contact consent and the copy
 * requirement. It shows the first failing message and sets DialogResult only when all checks pass.
 * The caller then reads Reason, ContactEmail and SendCopy.
 */
using System.Windows;
using RenlaTo.Services;

namespace RenlaTo.Views;

public partial class SupportRequestWindow : Window
{
    private double _ownerOpacity = 1.0;

    public string SupportId { get; } = SupportIdentityService.GetSupportId();

    public string Reason => ReasonTextBox.Text.Trim();

    public string ContactEmail => EmailTextBox.Text.Trim();

    public bool SendCopy => SendCopyCheckBox.IsChecked == true;

    public SupportRequestWindow()
    {
        InitializeComponent();
        SupportIdText.Text = SupportId;
        ReasonTextBox.Focus();

        Loaded += (_, _) =>
        {
            if (Owner is null)
            {
                return;
            }

            // The owner's current opacity is saved so closing restores it exactly. Without an
            // owner, nothing is dimmed.
            _ownerOpacity = Owner.Opacity;
            Owner.Opacity = 0.55;
        };

        Closed += (_, _) =>
        {
            if (Owner is not null)
            {
                Owner.Opacity = _ownerOpacity;
            }
        };
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Length counts after trimming, so "  short  " counts as 5 and is rejected.
        if (Reason.Length < 10)
        {
            ShowValidation("Bitte beschreibe das Problem mit mindestens 10 Zeichen.");
            return;
        }

        if (!string.IsNullOrWhiteSpace(ContactEmail))
        {
            try
            {
                // The MailAddress constructor throws on malformed input. It is used here only as a
                // format check.
                _ = new System.Net.Mail.MailAddress(ContactEmail);
            }
            catch
            {
                ShowValidation("Bitte gib eine gültige E-Mail-Adresse ein.");
                return;
            }

            if (ContactConsentCheckBox.IsChecked != true)
            {
                ShowValidation(
                    "Bitte bestätige, dass du per E-Mail kontaktiert werden möchtest.");
                return;
            }
        }
        else if (ContactConsentCheckBox.IsChecked == true)
        {
            ShowValidation(
                "Bitte gib für die gewünschte Kontaktaufnahme eine E-Mail-Adresse ein.");
            return;
        }

        // Asking for a copy needs an address even when no contact consent is given.
        if (SendCopy && string.IsNullOrWhiteSpace(ContactEmail))
        {
            ShowValidation("Bitte gib eine E-Mail-Adresse für die gewünschte Kopie ein.");
            return;
        }

        DialogResult = true;
    }

    private void ShowValidation(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }
}
