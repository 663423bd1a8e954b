/*
 * Hosts the search engine's browser control under a status label and reports the engine's events
 * there. The constructor lays out the two controls, then subscribes to four engine events.
 * Response, series and exception events each go through ShowStatus, which writes the message to
 * Log and to the label. A termination request is logged and closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriZo
{
    /// <summary>
    /// The service's window: a status line above the browser that the search engine drives.
    /// </summary>
    public class MainForm : Form
    {
        private readonly Label status;

        /// <summary>
        /// Created with the form, so its WebBrowser control exists before the constructor adds it
        /// to Controls.
        /// </summary>
        public SearchEngine SearchEngine { get; } = new SearchEngine();

        public MainForm()
        {
            this.status = new Label();
            this.SuspendLayout();

            this.status.Dock = DockStyle.Top;
            this.status.Height = 44;
            this.status.TextAlign = ContentAlignment.MiddleLeft;
            this.status.Text = "Oczekiwanie na żądania";

            this.ClientSize = new Size(515, 346);
            this.Controls.Add(this.SearchEngine.WebBrowser);
            // The status label is added after the browser: WinForms docks the last-added control
            // first, so the label takes the top strip before the browser's space is laid out.
            this.Controls.Add(this.status);
            this.Text = "BelriZo";
            this.ResumeLayout(false);

            this.SearchEngine.ResponseGenerated += new EventHandler<ResponseEventArgs>(this.searchEngine_ResponseGenerated);
            this.SearchEngine.ResponseSeriesGenerated += new EventHandler<ResponseSeriesEventArgs>(this.searchEngine_ResponseSeriesGenerated);
            this.SearchEngine.ExceptionRaised += new EventHandler<ExceptionEventArgs>(this.searchEngine_ExceptionRaised);
            this.SearchEngine.TerminationRequired += new EventHandler(this.searchEngine_TerminationRequired);
        }

        private void searchEngine_ResponseGenerated(object sender, ResponseEventArgs e)
        {
            // A response with an Error shows that error instead of its Text.
            ShowStatus("Odpowiedź: " + (e.Response.Error ?? e.Response.Text));
        }

        private void searchEngine_ResponseSeriesGenerated(object sender, ResponseSeriesEventArgs e)
        {
            // A null series is reported as 0 elements rather than throwing.
            ShowStatus("Odpowiedź seryjna: " + (e.ResponseSeries == null ? 0 : e.ResponseSeries.elements.Count) + " elementów");
        }

        private void searchEngine_ExceptionRaised(object sender, ExceptionEventArgs e)
        {
            ShowStatus("Błąd: " + e.Exception.Message);
        }

        private void searchEngine_TerminationRequired(object sender, EventArgs e)
        {
            Log.Add("zakończenie: aplikacja główna nie działa");
            Close();
        }

        private void ShowStatus(string text)
        {
            Log.Add(text);
            this.status.Text = text;
        }
    }
}
