/*
 * This dialog lets staff edit the problem, work and result texts of a report draft. It can then
 * save the draft, export a PDF, or save to the customer history. Every action builds a fresh copy
 * from the text boxes through Value and saves the local draft first, so the draft exists even if
 * the PDF or history step fails. Closing the form saves once more and hands the final report to
 * the optional callback.
 */
namespace JaldaRio;

internal sealed class ServiceReportForm : Form {
    private readonly TextBox problem;
    private readonly TextBox work;
    private readonly TextBox result;
    private ServiceReport report;
    /// <summary>
    /// The other fields come from the last stored report, and only the three texts are taken from
    /// the boxes. The copy is built anew on each access.
    /// </summary>
    private ServiceReport Value => report with { Problem = problem.Text, Work = work.Text, Result = result.Text };

    public ServiceReportForm(ServiceReport draft, Action<ServiceReport>? saved = null) {
        problem = new TextBox { Multiline = true, Height = 70, Dock = DockStyle.Top, MaxLength = 800, ScrollBars = ScrollBars.Vertical };
        work = new TextBox { Multiline = true, Height = 100, Dock = DockStyle.Top, MaxLength = 1000, ScrollBars = ScrollBars.Vertical };
        result = new TextBox { Multiline = true, Height = 70, Dock = DockStyle.Top, MaxLength = 800, ScrollBars = ScrollBars.Vertical };
        report = draft;
        Text = "Servis formu · " + draft.DeviceId;
        Size = new Size(650, 560);
        MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent;
        problem.Text = draft.Problem;
        work.Text = draft.Work;
        result.Text = draft.Result;

        // There are eight rows: the header, a label and box for each of the three fields, and the
        // button row. The row styles below follow that order and give the three boxes 30, 40 and
        // 30 percent of the spare height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 8 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = $"Cihaz: {draft.DeviceId}   ·   Personel: {draft.Personnel}\n{draft.StartedUtc.ToLocalTime():g}   ·   Süre: {ViewerForm.FormatDuration(TimeSpan.FromSeconds(draft.Seconds))}", AutoSize = true });
        layout.Controls.Add(new Label { Text = "Sorun", AutoSize = true }); layout.Controls.Add(problem);
        layout.Controls.Add(new Label { Text = "Yapılan işlem", AutoSize = true }); layout.Controls.Add(work);
        layout.Controls.Add(new Label { Text = "Sonuç", AutoSize = true }); layout.Controls.Add(result);
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 30f)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 40f)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 30f)); layout.RowStyles.Add(new(SizeType.AutoSize));

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var pdf = new Button { Text = "PDF kaydet", AutoSize = true };
        var customer = new Button { Text = "Müşteri geçmişine kaydet", AutoSize = true };
        var save = new Button { Text = "Taslağı kaydet", AutoSize = true };
        save.Click += (_, _) => { try { Value.SaveDraft(); MessageBox.Show(this, "Servis formu taslağı kaydedildi."); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        // A cancelled file dialog leaves nothing saved. The file name uses the device id of the
        // draft the form was opened with.
        pdf.Click += (_, _) => { using var dialog = new SaveFileDialog { Filter = "PDF dosyası|*.pdf", FileName = "Servis-" + draft.DeviceId + ".pdf" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; try { Value.SaveDraft(); ReportPdf.Save(dialog.FileName, Value.Text); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        // This async handler catches its own exceptions, because nothing else observes them. The
        // draft is saved locally before the await, so it remains if the history save fails.
        customer.Click += async (_, _) => { try { Value.SaveDraft(); await Program.SaveSupportReport(Value); MessageBox.Show(this, "Servis formu müşteri geçmişine kaydedildi."); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        buttons.Controls.AddRange([pdf, customer, save]);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // If saving throws, the error is shown and the callback still gets the edited report.
        // Closing goes ahead.
        FormClosing += (_, _) => { try { report = Value; report.SaveDraft(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } saved?.Invoke(report); };
    }
}
