/*
 * Builds a settings form for a running LocalServer. The form shows the server's network URLs, lets
 * the user pick one of them, and has buttons to export a client connection file for the chosen
 * address, save the server's public certificate, and open the network setup guide. Controls are
 * stacked top to bottom in the order they are added. Each button reports errors in a message box
 * instead of letting them escape the click handler.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SigortaMasaustu;

sealed class ServerWindow : Form
{
    public ServerWindow(LocalServer server)
    {
        Text = "STS • Sunucu Ayarları";
        ClientSize = new Size(700, 560);
        MinimumSize = new Size(680, 510);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 11);

        // With WrapContents off, every control goes on its own row, and AutoScroll lets the window
        // scroll when it is shorter than the content.
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.Add(flow);
        flow.Controls.Add(new Label { Text = "Ofis sunucusu çalışıyor", Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        flow.Controls.Add(new Label { Text = "Bu ayar penceresini kapatabilirsiniz; sunucu arka planda çalışmaya devam eder.\nAğdaki bağlantıların sürmesi için STS Poliçe Takip ve ana bilgisayar açık kalmalıdır.", AutoSize = true });
        flow.Controls.Add(new TextBox { Text = string.Join(Environment.NewLine, server.NetworkUrls), Multiline = true, ReadOnly = true, Width = 610, Height = 75 });
        flow.Controls.Add(new Label { Text = "İstemcilerle aynı ağa ait sunucu adresini seçin:", AutoSize = true });
        var address = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 610 };
        address.Items.AddRange(server.NetworkUrls);
        address.SelectedIndex = 0;
        flow.Controls.Add(address);

        // Buttons appear in the same order this helper is called. Catching the exception inside
        // the click handler means a failed export or launch shows a message box rather than ending
        // the event.
        Button button(string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true };
            flow.Controls.Add(b);
            b.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "STS"); }
            };
            return b;
        }
        button("İstemci bağlantı dosyasını kaydet", () =>
        {
            using var dialog = new SaveFileDialog { Filter = "STS ofis bağlantısı|*.stsnet", FileName = "STS_Ofis.stsnet" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                server.ExportConnection(dialog.FileName, address.SelectedItem!.ToString()!);
                MessageBox.Show("Dosyayı istemci bilgisayara aktarın. HTTPS sertifikası ve bağlantı parmak izi dosyada bulunur.");
            }
        });
        button("Tarayıcı için public sertifikayı kaydet", () =>
        {
            using var dialog = new SaveFileDialog { Filter = "Public sertifika|*.cer", FileName = "STS_Ofis.cer" };
            // X509ContentType.Cert exports only the certificate itself, without the private key.
            if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(dialog.FileName, server.Certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
        });
        button("Ağ kurulum kılavuzunu aç", () =>
        {
            // UseShellExecute opens the guide with the program Windows associates with .md files.
            // If the file or that association is missing, the wrapper above reports the error.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(server.Root, "AG_KURULUMU.md")) { UseShellExecute = true });
        });
        // The port shown comes from the server's current settings, so this text matches whatever
        // port it is listening on.
        flow.Controls.Add(new Label
        {
            Text = $"Güvenlik duvarında TCP {server.Settings.Port} yalnızca Özel ağ / Yerel alt ağ için açılmalıdır.\nİnternet erişimi için modemden port yönlendirmesi yapmayın.",
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 0)
        });
    }
}
