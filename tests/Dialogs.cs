/*
 * A background thread polls the open WinForms forms every 200 ms. It recognises Mono message boxes
 * by their private msgbox_text field and file dialogs by their type name, records the text of
 * each, and closes it by setting its DialogResult on the form's own thread. A test wraps the code
 * under test in a using block; Dispose stops the polling and waits for the thread. The Texts list
 * can then be checked for the messages that were shown, in the order they were found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the message boxes the program shows while a test runs and keeps their texts; file
    /// dialogs are cancelled, their titles kept.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Items are added under a lock on the list itself.
        /// </summary>
        public readonly List<string> Texts = new List<string>();
        /// <summary>
        /// Volatile so the polling loop sees the false written by Dispose on another thread.
        /// </summary>
        private volatile bool running = true;
        private readonly Thread thread;
        /// <summary>
        /// Each form is answered once, because the next poll can still see it open before it has
        /// closed.
        /// </summary>
        private readonly List<Form> answered = new List<Form>();

        public Dialogs(DialogResult answer = DialogResult.OK)
        {
            thread = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(200);
                    List<Form> forms = new List<Form>();
                    try
                    {
                        // Enumerating OpenForms while another thread opens or closes a form can
                        // throw. That poll is then skipped and the next one tries again.
                        foreach (Form form in Application.OpenForms) forms.Add(form);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    foreach (Form form in forms)
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        bool fileDialog = form.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm";
                        // A handle and visibility are required so that BeginInvoke has a window to
                        // post to and the dialog is actually showing.
                        if ((text != null || fileDialog) && form.IsHandleCreated && form.Visible && !answered.Contains(form))
                        {
                            answered.Add(form);
                            lock (Texts) Texts.Add(fileDialog ? form.Text : (string)text.GetValue(form));
                            // Mono's file dialog fills its folder list from a thread of its own first
                            if (fileDialog) Thread.Sleep(1000);
                            // BeginInvoke runs the assignment on the form's UI thread. Message
                            // boxes get the answer given to the constructor (OK by default); file
                            // dialogs always get Cancel.
                            form.BeginInvoke(new MethodInvoker(delegate { form.DialogResult = fileDialog ? DialogResult.Cancel : answer; }));
                        }
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            // Waits for the current pass to finish, which can take up to 200 ms, plus one second
            // after a file dialog.
            thread.Join();
        }
    }
}
