using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Closes the message boxes the program shows while a test runs and keeps their texts.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        private volatile bool running = true;
        private readonly Thread thread;

        public Dialogs()
        {
            thread = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(200);
                    List<Form> forms = new List<Form>();
                    try
                    {
                        foreach (Form form in Application.OpenForms) forms.Add(form);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    foreach (Form form in forms)
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null && form.IsHandleCreated && form.Visible)
                        {
                            lock (Texts) Texts.Add((string)text.GetValue(form));
                            form.BeginInvoke(new MethodInvoker(form.Close));
                        }
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
        }
    }
}
