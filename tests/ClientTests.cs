using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelriZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BelriZo's client beside its service. Mono keeps named mutexes inside one process, so the
    /// service's Program.Main runs here in an application domain of its own (its own WinForms), with
    /// a copy of sleep named Mk.exe for the main application.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void SeriesWaitIsCancelledWithTheButtonAndGivesThePartialSeries()
        {
            string work = Path.Combine(Path.GetTempPath(), "belrizo-" + Guid.NewGuid().ToString("N")), input = Path.Combine(work, "in");
            string seriesFile = Path.Combine(work, "series.xml"), output = Path.Combine(work, "series.out");
            Directory.CreateDirectory(input);
            RequestSeries series = new RequestSeries();
            for (int i = 0; i < 60; i++)
            {
                series.elements.Add(new RequestSeries.Element { Nip = "5260250274" });
            }
            File.WriteAllText(seriesFile, Utils.SerializeToString(series));
            File.Copy("/bin/sleep", Path.Combine(work, "Mk.exe"));
            Process main = Process.Start(new ProcessStartInfo(Path.Combine(work, "Mk.exe"), "infinity") { UseShellExecute = false });
            // WinForms starts here before it does in the service's domain: GTK's start is not safe
            // from two threads at once
            new System.Windows.Forms.Form().Dispose();
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Thread service = new Thread(() => AppDomain.CreateDomain("service", null, new AppDomainSetup { ApplicationBase = baseDirectory })
                .ExecuteAssembly(Path.Combine(baseDirectory, "BelriZo.exe"), new[] { "-service", "-input", input, "-raport", input }));
            service.Start();
            try
            {
                // the service's domain has started once it has begun its log (the client waits for
                // its mutex)
                WaitFor(Path.Combine(input, "pp_service.log"));
                // a click where the dialog shows its cancel button, 5 s after it appears; tried again
                // when xdotool stops on a window that closed while it looked
                Process.Start(new ProcessStartInfo("timeout", "60 sh -c 'until xdotool search --onlyvisible --name ^Anuluj$ sleep 5 mousemove --window %1 38 12 click 1; do sleep 0.5; done'") { UseShellExecute = false });
                using (new Dialogs())
                {
                    Program.Main(new[] { "-multiple", seriesFile, "-output", output, "-input", input });
                }

                WaitFor(output);
                // the service ends when the main application stops, its answer written whole
                main.Kill();
                service.Join(10000);
                Assert.InRange(Utils.DeSerialize<ResponseSeries>(File.ReadAllText(output)).elements.Count, 1, 59);
            }
            finally
            {
                if (!main.HasExited) main.Kill();
                service.Join(10000);
                Log.Prepare(false);
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void SeriesWaitGoesOnPastAProgressFileNotYetWritten()
        {
            string work = Path.Combine(Path.GetTempPath(), "belrizo-" + Guid.NewGuid().ToString("N"));
            string seriesFile = Path.Combine(work, "series.xml"), output = Path.Combine(work, "series.out");
            Directory.CreateDirectory(work);
            RequestSeries series = new RequestSeries();
            series.elements.Add(new RequestSeries.Element { Nip = "5260250274" });
            File.WriteAllText(seriesFile, Utils.SerializeToString(series));
            // in place of the service: it holds the service's mutex, creates the progress file and
            // writes the answer 3 s later
            Thread service = new Thread(() =>
            {
                using (Service running = new Service())
                {
                    running.Start();
                    string request = null;
                    for (int i = 0; i < 100 && request == null; i++)
                    {
                        Thread.Sleep(200);
                        request = Directory.GetFiles(work, "series*.xml").FirstOrDefault(file => file != seriesFile);
                    }
                    if (request == null) return;
                    Thread.Sleep(500);
                    RequestSeries asked = Utils.DeSerialize<RequestSeries>(File.ReadAllText(request));
                    File.WriteAllText(asked.Progress, "");
                    Thread.Sleep(3000);
                    File.WriteAllText(asked.Output, Utils.SerializeToString(new ResponseSeries()));
                    running.Stop();
                }
            });
            service.Start();
            try
            {
                Program.Main(new[] { "-multiple", seriesFile, "-output", output, "-input", work });

                Assert.True(File.Exists(output));
            }
            finally
            {
                service.Join(10000);
                Log.Prepare(false);
                Directory.Delete(work, true);
            }
        }

        private static void WaitFor(string file)
        {
            for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(200);
        }
    }
}
