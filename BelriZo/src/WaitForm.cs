using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BelriZo
{
    /// <summary>
    /// Small top-most dialog shown while work runs on a worker thread; the worker closes it with
    /// ForceClose.
    /// </summary>
    public class WaitForm : Form
    {
        public delegate void OnCancel();

        /// <summary>
        /// When set before the dialog is shown, a cancel button calls it.
        /// </summary>
        public OnCancel onCancel;

        private Label label;
        private Button cancelButton;
        private volatile bool closeRequested = false;
        private volatile bool closed = false;

        public WaitForm(string text, int additionalHeight)
        {
            this.label = new Label();
            this.cancelButton = new Button();
            this.SuspendLayout();

            this.label.Location = new Point(12, 12);
            this.label.Size = new Size(296, 56 + additionalHeight);
            this.label.TextAlign = ContentAlignment.MiddleCenter;
            this.label.Text = text;

            this.cancelButton.Left = 122;
            this.cancelButton.Size = new Size(76, 24);
            this.cancelButton.Text = "Anuluj";
            this.cancelButton.Visible = false;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);

            this.ClientSize = new Size(320, 80 + additionalHeight);
            this.Controls.Add(this.label);
            this.Controls.Add(this.cancelButton);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Text = "Proszę czekać";
            this.ResumeLayout(false);
        }

        public void KeepUpdatingTextWithTimer(string format)
        {
            KeepUpdatingTextWithTimer(() => format);
        }

        /// <summary>
        /// Called on a worker thread: once a second, until the dialog closes, the label shows the
        /// format with the elapsed time in place of {0}.
        /// </summary>
        public void KeepUpdatingTextWithTimer(Func<string> format)
        {
            DateTime start = DateTime.Now;
            while (!closed)
            {
                Thread.Sleep(1000);
                TimeSpan elapsed = DateTime.Now - start;
                string text = string.Format(format(), elapsed.ToString(@"hh\:mm\:ss"));
                try
                {
                    if (IsHandleCreated && !closed)
                    {
                        BeginInvoke(new MethodInvoker(delegate { label.Text = text; }));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Closes the dialog from any thread, also when it is not shown yet.
        /// </summary>
        public void ForceClose()
        {
            closeRequested = true;
            try
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new MethodInvoker(Close));
                }
            }
            catch (Exception e)
            {
                Log.Add(e, "wait form");
                ExtUtils.Misc.RequiresFailFast = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.cancelButton.Visible = onCancel != null;
            if (onCancel != null)
            {
                // The client area is known only now (under Mono without a window manager it is
                // smaller than asked for): the button goes to its bottom, the label above it.
                this.cancelButton.Top = this.ClientSize.Height - this.cancelButton.Height - 6;
                this.label.Height = this.cancelButton.Top - this.label.Top;
            }
            if (closeRequested)
            {
                Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closed = true;
            base.OnFormClosed(e);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.cancelButton.Enabled = false;
            onCancel();
        }
    }
}
