/*
 * Runs either as the host of the lookup service or as a client that hands it work through files.
 * With -s it starts the Service, shows MainForm with the input and output paths, and stops the
 * service when the form closes. Otherwise it writes an XML request for one NIP, or for a series
 * read from a file, into the input folder. It then checks that the service is running and waits
 * for the output file. For a series, a background worker reads progress files while a wait form
 * shows the count, and on timeout a partial result is copied to the output. Temporary request,
 * progress and partial files are deleted at the end.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.ComponentModel;

namespace BelriZo
{
    /// <summary>
    /// Switches for development runs: TestService and TestProgram replace the command line with
    /// fixed paths, and Log turns on the log file in either mode.
    /// </summary>
    public static class TestBelriZo
    {
        public static bool TestService = false;
        public static bool TestProgram = false;
        public static bool Log = true;
    }

    public static class Program
    {
        /// <summary>
        /// Hold the current wait form and its worker between DoAsync and EndAsync, which reach them
        /// only through these static fields.
        /// </summary>
        static WaitForm waitForm;
        static BackgroundWorker bwWaitForm;
        /// <summary>
        /// Has the same signature as DoWorkEventHandler, so DoAsync can wrap the lambdas passed
        /// from Main as worker event handlers.
        /// </summary>
        delegate void DoAsyncWorker(object sender, DoWorkEventArgs e);

        [STAThread]
        public static void Main(string[] argv)
        {
            // The using block disposes the Service when Main leaves normally or returns early
            // after a parse error.
            using (Service service = new Service())
            {
                Arguments arguments = null;

                // The test branches ignore argv entirely and use hard-coded paths.
                if (TestBelriZo.TestService)
                {
                    arguments = new Arguments();
                    arguments.ServiceMode = true;
                    arguments.Input = @"c:\test\testDir";
                    arguments.Output = @"c:\test\testout.xml";
                    arguments.SeriesInput = @"c:\test\09400947200.xml";
                    arguments.RaportDir = @"c:\test\testDir";
                }
                else if (TestBelriZo.TestProgram)
                {
                    arguments = new Arguments();
                    arguments.ServiceMode = false;
                    arguments.Input = @"c:\test\testDir";
                    arguments.Output = @"c:\test\testout.xml";
                    arguments.SeriesInput = @"c:\test\series.xml";
                    arguments.SeriesInput = @"c:\test\09400947200.xml";
                    arguments.RaportDir = @"c:\test\testDir";
                }
                else
                    try
                    {
                        arguments = ParseArguments(argv);
                    }
                    catch (Exception)
                    {
                        // Any exception from parsing ends the program after this usage message,
                        // before any log is prepared.
                        MessageBox.Show("Nieprawidłowe użycie", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                try
                {
                    if (arguments.ServiceMode)
                    {
                        if ((TestBelriZo.TestService) || (TestBelriZo.Log))
                        {
                            // Without a report folder the log goes to the current folder.
                            if (!String.IsNullOrEmpty(arguments.RaportDir))
                            {
                                Log.Prepare(true, arguments.RaportDir + @"\" + @"pp_service.log");
                            }
                            else
                            {
                                Log.Prepare(true, "pp_service.log");
                            }
                        }

                        // Application.Run blocks until MainForm closes, and only then is the
                        // service stopped; if Start returns false, Main ends without showing
                        // anything.
                        if (service.Start())
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            Application.Run(new MainForm
                            {
                                SearchEngine = { Output = arguments.Output, Input = arguments.Input },
                            });
                            service.Stop();
                        }
                    }
                    else
                    {
                        if ((TestBelriZo.TestProgram) || (TestBelriZo.Log))
                        {
                            // RaportDir defaults to the folder of Output in ParseArguments, so the
                            // log lands beside the output file.
                            if (arguments.RaportDir != "")
                            {
                                Log.Prepare(true, arguments.RaportDir + @"\" + @"pp_call.log");
                            }
                            else
                            {
                                // Reached when Output has no folder part, because
                                // Path.GetDirectoryName returns an empty string for a bare file
                                // name.
                                Log.Prepare(true, "pp_call.log");
                            }
                        }

                        // Exactly one of request and requestSeries is set below; progressFile and
                        // partialFile stay null for a single NIP.
                        string requestFile = "";
                        string partialFile = null;
                        string progressFile = null;
                        Request request = null;
                        RequestSeries requestSeries = null;
                        int readSoFar = 0;

                        // A NIP takes precedence when both -n and -m were given.
                        if (arguments.Nip != null)
                        {
                            Log.Add("request");
                            request = new Request { Nip = arguments.Nip, Output = arguments.Output };
                            // The request file is named after the NIP inside the input folder; for
                            // example, Input dir and NIP 123 give dir\123.xml.
                            requestFile = arguments.Input + @"\" + arguments.Nip + ".xml";
                        }
                        else
                        {
                            Log.Add("request series");
                            requestSeries = new RequestSeries();
                            using (StreamReader reader = File.OpenText(arguments.SeriesInput))
                            {
                                // The series file must hold a serialized RequestSeries; its
                                // elements are the NIPs to look up.
                                requestSeries = Utils.DeSerialize<RequestSeries>(reader.ReadToEnd());
                            }
                            // Next(1, 16384) yields 1 to 16383. One suffix names the series,
                            // progress and partial files of this run, and the last two are passed
                            // inside the series request.
                            string random = new Random().Next(1, 16384).ToString();
                            requestFile = arguments.Input + @"\" + "series" + random + ".xml";
                            progressFile = arguments.Input + @"\" + "progress" + random + ".progress";
                            partialFile = arguments.Input + @"\" + "partial" + random + ".partial";
                            requestSeries.Output = arguments.Output;
                            requestSeries.PartialOutput = partialFile;
                            requestSeries.Progress = progressFile;
                        }

                        if (File.Exists(requestFile))
                        {
                            File.Delete(requestFile);
                        }
                        Log.Add("use " + requestFile);

                        // Polls every 200 ms for up to 10 seconds; TestProgram runs skip this
                        // check and never throw here.
                        DateTime startTime = DateTime.Now;
                        if (!TestBelriZo.TestProgram)
                        {
                            Log.Add("wait for service");
                            while ((!service.IsRunning) && ((DateTime.Now - startTime).TotalSeconds < 10))
                            {
                                Thread.Sleep(200);
                            }
                            Log.Add("done waiting");

                            if (!service.IsRunning)
                            {
                                Log.Add("service not running");
                                // Caught at the end of Main, shown in a message box and rethrown.
                                throw new Exception("Usługa nie została uruchomiona");
                            }
                        }

                        Log.Add("write file");
                        // Written only after the service check, so no request file is left behind
                        // when the service is not running.
                        using (TextWriter textWriter = File.CreateText(requestFile))
                        {
                            if (request != null)
                            {
                                textWriter.Write(Utils.SerializeToString<Request>(request));
                            }
                            if (requestSeries != null)
                            {
                                textWriter.Write(Utils.SerializeToString<RequestSeries>(requestSeries));
                            }
                        }

                        if (request != null)
                        {
                            Log.Add("wait for request");
                            startTime = DateTime.Now;
                            // Waits up to 30 seconds in 500 ms steps; the program goes on whether
                            // or not the output appeared, and shows no message if it did not.
                            while ((!File.Exists(arguments.Output)) && ((DateTime.Now - startTime).TotalSeconds < 30))
                            {
                                Thread.Sleep(500);
                            }
                            Log.Add("done waiting");
                        }
                        else
                        {
                            Log.Add("do async");
                            bool cancelAsync = false;
                            // Blocks on the modal wait form until the polling routine below
                            // returns; 30 is the extra size passed to WaitForm.
                            DoAsync("Pobieranie danych dotyczących kontrahentów", 30,
                                // this is the inner-routine
                                (object sender, DoWorkEventArgs e) =>
                                {
                                    const int delayMilisecs = 500;
                                    // The 30-second limit counts from the last accepted progress
                                    // file, because startTime is reset after each one. A series
                                    // that reports progress every 20 seconds is waited on until
                                    // the output appears or the user cancels.
                                    startTime = DateTime.Now;
                                    while ((!File.Exists(arguments.Output)) && ((DateTime.Now - startTime).TotalSeconds < 30) && (!cancelAsync))
                                    {
                                        Thread.Sleep(delayMilisecs);
                                        if (File.Exists(progressFile))
                                        {
                                            Log.Add("time since last progress " + (DateTime.Now - startTime).TotalSeconds.ToString());
                                            Log.Add("progress file");
                                            Thread.Sleep(500);
                                            using (TextReader textReader = File.OpenText(progressFile))
                                            {
                                                string text = textReader.ReadToEnd();
                                                Log.Add(text);
                                                // A file that is empty or only partly written is
                                                // read again on the next pass.
                                                int read;
                                                if (!Int32.TryParse(text, out read))
                                                {
                                                    // continue skips the delete and the startTime reset
                                                    // below, so the 30 seconds keep running while the
                                                    // file stays unparsable.
                                                    continue;
                                                }
                                                // readSoFar is the same captured local that the
                                                // wait-form text reads, so the displayed count
                                                // follows this value.
                                                readSoFar = read;
                                                Log.Add("udpated readSoFar=" + readSoFar.ToString());
                                            }
                                            Log.Add("delete progress file");
                                            // Deleting the file means any progress file seen later
                                            // is a new report.
                                            File.Delete(progressFile);
                                            startTime = DateTime.Now;
                                            Log.Add("done with progress");
                                        }
                                    }
                                },
                                // and this is the routine performed on the wait form
                                (object sender, DoWorkEventArgs e) =>
                                {
                                    // The total is the element count from the series file; the
                                    // returned text keeps a {0} placeholder for the elapsed time.
                                    waitForm.KeepUpdatingTextWithTimer(() => { return "Pobrano: " + readSoFar.ToString() + "/" + requestSeries.elements.Count.ToString() +
                                                                                      "\n\nCzas trwania: {0}"; });
                                },
                                () => { cancelAsync = true; }
                            );
                            // Reached on output, on timeout, or after a cancel on the wait form,
                            // which sets cancelAsync so the loop stops at its next check.
                            Log.Add("done async");
                            if (!File.Exists(arguments.Output))
                            {
                                if (File.Exists(partialFile))
                                {
                                    Log.Add("get partial file");
                                    // When no output appeared, the partial file, if present,
                                    // becomes the output.
                                    File.Copy(partialFile, arguments.Output);
                                }
                            }
                            if (File.Exists(progressFile))
                            {
                                File.Delete(progressFile);
                            }

                            if (File.Exists(partialFile))
                            {
                                File.Delete(partialFile);
                            }
                        }
                        // Removed in both single and series runs once waiting is over.
                        if (File.Exists(requestFile))
                        {
                            File.Delete(requestFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Rethrowing after the message means the process still ends with the exception
                    // once the user has seen it.
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads options in any order, with short and long names treated alike; each option except
        /// -s consumes the next token as its value.
        /// </summary>
        private static Arguments ParseArguments(string[] argv)
        {
            Arguments arguments = new Arguments();

            // Unrecognized tokens are skipped, and a repeated option keeps its last value.
            for (int i = 0; i < argv.Length; i++)
                if (argv[i] == "-nip" || argv[i] == "-n")
                {
                    if (argv.Length < i + 1) throw new Exception();
                    arguments.Nip = argv[++i];
                }
                else if (argv[i] == "-output" || argv[i] == "-o")
                {
                    if (argv.Length < i + 1) throw new Exception();
                    arguments.Output = argv[++i];
                }
                else if (argv[i] == "-input" || argv[i] == "-i")
                {
                    if (argv.Length < i + 1) throw new Exception();
                    arguments.Input = argv[++i];
                }
                else if (argv[i] == "-raport" || argv[i] == "-r")
                {
                    if (argv.Length < i + 1) throw new Exception();
                    arguments.RaportDir = argv[++i];
                }
                else if (argv[i] == "-multiple" || argv[i] == "-m")
                {
                    if (argv.Length < i + 1) throw new Exception();
                    arguments.SeriesInput = argv[++i];
                }
                else if (argv[i] == "-service" || argv[i] == "-s")
                {
                    arguments.ServiceMode = true;
                }
            // Without -r the report folder is Output's folder. It is null when Output is also
            // null, as in a service run without -o.
            if (arguments.RaportDir == null)
            {
                arguments.RaportDir = Path.GetDirectoryName(arguments.Output);
            }
            // A client run needs -o plus -n or -m, and a service run needs -i; for example, "-s -i
            // dir" passes, while "-n 123" alone throws.
            if ((arguments.Nip == null && arguments.SeriesInput == null) || arguments.Output == null)
                if (!arguments.ServiceMode) throw new Exception();

            if (arguments.ServiceMode && arguments.Input == null)
                throw new Exception();
            
            return arguments;
        }

        /// <summary>
        /// Runs perform on one worker and onWaitForm on a second. It then blocks in ShowDialog
        /// until EndAsync closes the wait form after perform completes. onCancel is handed to the
        /// wait form, and exceptions from starting the workers or showing the dialog are swallowed.
        /// </summary>
        static void DoAsync(string title, int additionalSize, DoAsyncWorker perform, DoAsyncWorker onWaitForm = null, WaitForm.OnCancel onCancel = null)
        {
            BackgroundWorker bw = new BackgroundWorker();

            bw.DoWork += new DoWorkEventHandler(perform);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(EndAsync);
            bw.WorkerSupportsCancellation = false;

            if (onWaitForm != null)
            {
                bwWaitForm = new BackgroundWorker();
                bwWaitForm.DoWork += new DoWorkEventHandler(onWaitForm);
                // Only this worker allows cancellation, because EndAsync cancels it. CancelAsync
                // only sets CancellationPending, so the routine stops only if it checks that flag.
                bwWaitForm.WorkerSupportsCancellation = true;
            }
            else
                bwWaitForm = null;

            waitForm = new WaitForm(title, additionalSize);
            waitForm.onCancel = onCancel;
            try
            {
                if (bwWaitForm != null)
                {
                    bwWaitForm.RunWorkerAsync();
                }
                bw.RunWorkerAsync();

                // The dialog's owner is a new maximized, topmost form.
                waitForm.ShowDialog(new Form()
                {
                    WindowState = FormWindowState.Maximized,
                    TopMost = true,
                    TopLevel = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when perform finishes for any reason. It asks the wait-form worker to stop and
        /// force-closes the dialog, which lets DoAsync return.
        /// </summary>
        static void EndAsync(object sender, RunWorkerCompletedEventArgs e)
        {
            if (bwWaitForm != null)
            {
                bwWaitForm.CancelAsync();
            }

            waitForm.ForceClose();
        }
    }
}
