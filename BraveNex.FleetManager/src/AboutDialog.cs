/*
 * Builds and shows a fixed-size modal About box, centred on its owner, with the product title,
 * current version, credit lines and a clickable website link. A blank or whitespace-only title
 * falls back to the default product name. That title is reused for the caption, the heading label
 * and any error box. The form is disposed once the dialog closes.
 */
using System.Diagnostics;
using BraveNex.Core;

namespace BraveNex;

internal static class AboutDialog
{
    public static void Show(IWin32Window? owner, string? productTitle = null)
    {
        var title = string.IsNullOrWhiteSpace(productTitle) ? "BraveNex Fleet Manager" : productTitle;
        using var form = new Form();
        form.Text = $"About {title}";
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ClientSize = new Size(420, 210);
        form.Font = new Font("Segoe UI", 9F);
        form.ShowInTaskbar = false;
        // Icon extraction from the running executable is best effort, and any exception leaves the
        // default form icon in place.
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
                form.Icon = Icon.ExtractAssociatedIcon(exePath);
        }
        catch
        {
            // Icon is optional.
        }
        form.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(16, 16), Size = new Size(388, 24) });
        form.Controls.Add(new Label { Text = $"Version {AppVersion.Current}", Location = new Point(16, 44), Size = new Size(388, 20) });
        form.Controls.Add(new Label { Text = "Created by Example Software", Location = new Point(16, 76), Size = new Size(388, 20) });
        form.Controls.Add(new Label { Text = "© 2026 Example Software. All rights reserved.", Location = new Point(16, 96), Size = new Size(388, 20) });
        var link = new LinkLabel { Text = "https://www.software-vendor.example", Location = new Point(16, 120), AutoSize = true };
        // The link area starts at 0 and spans the whole text length, and it carries the URL as
        // LinkData, which the click handler reads back.
        link.Links.Add(0, "https://www.software-vendor.example".Length, "https://www.software-vendor.example");
        link.LinkClicked += (_, e) =>
        {
            // Falls back to the same URL if LinkData is missing or not a string. UseShellExecute
            // hands the URL to the default browser, and a failure shows a warning box owned by
            // this dialog instead of escaping the event.
            var url = e.Link?.LinkData as string ?? "https://www.software-vendor.example";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(form, $"Could not open the website.\n{url}\n\n{ex.Message}", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        form.Controls.Add(link);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(318, 168), Size = new Size(86, 28) };
        // The one OK button is both the Accept and the Cancel button, so Enter and Escape both
        // close the dialog.
        form.AcceptButton = ok;
        form.CancelButton = ok;
        form.Controls.Add(ok);
        form.ShowDialog(owner);
    }
}
