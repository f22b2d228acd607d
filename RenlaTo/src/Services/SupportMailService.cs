using System.Net.Mail;

namespace RenlaTo.Services;

/// <summary>
/// Sends a support report by SMTP. The server and the support address come from
/// RENLATO_SMTP_HOST, RENLATO_SMTP_PORT (default 25) and RENLATO_SUPPORT_MAIL; without host or
/// address the service is not configured and sends nothing.
/// </summary>
public sealed class SupportMailService
{
    public async Task<SupportMailResult> SendReportAsync(string reportFilePath, string supportId, string contactEmail, bool sendCopy, CancellationToken cancellationToken = default)
    {
        var host = Environment.GetEnvironmentVariable("RENLATO_SMTP_HOST")?.Trim();
        var supportAddress = Environment.GetEnvironmentVariable("RENLATO_SUPPORT_MAIL")?.Trim();
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(supportAddress))
        {
            return new SupportMailResult(false, false, "Der Mailversand an den Support ist auf diesem PC nicht eingerichtet.");
        }

        var port = int.TryParse(Environment.GetEnvironmentVariable("RENLATO_SMTP_PORT"), out var configuredPort) && configuredPort is > 0 and <= 65535 ? configuredPort : 25;
        try
        {
            using var message = new MailMessage(new MailAddress(supportAddress, "RenlaTo"), new MailAddress(supportAddress))
            {
                Subject = $"RenlaTo Supportanfrage {supportId}",
                Body = $"Support-ID: {supportId}{Environment.NewLine}Kontakt: {(string.IsNullOrWhiteSpace(contactEmail) ? "keine Angabe" : contactEmail)}{Environment.NewLine}{Environment.NewLine}Der Diagnosebericht ist angehängt."
            };
            message.Attachments.Add(new Attachment(reportFilePath));
            if (!string.IsNullOrWhiteSpace(contactEmail))
            {
                message.ReplyToList.Add(new MailAddress(contactEmail));
                if (sendCopy)
                {
                    message.CC.Add(new MailAddress(contactEmail));
                }
            }

            using var client = new SmtpClient(host, port) { DeliveryMethod = SmtpDeliveryMethod.Network, Timeout = 30_000 };
            await client.SendMailAsync(message, cancellationToken);
            return new SupportMailResult(true, true, sendCopy && !string.IsNullOrWhiteSpace(contactEmail)
                ? $"Der Bericht wurde an den Support gesendet. Eine Kopie geht an {contactEmail}."
                : "Der Bericht wurde an den Support gesendet.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new SupportMailResult(false, true, $"Der Bericht konnte nicht gesendet werden: {ex.Message}");
        }
    }
}

public sealed record SupportMailResult(bool WasSent, bool IsConfigured, string Message);
