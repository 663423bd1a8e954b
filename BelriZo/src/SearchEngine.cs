/*
 * Runs searches for nip values on a page hosted in a WebBrowser, taking requests from XML files
 * and writing XML results. Paths of request files come from the FileSystemWatcher and from a scan
 * every second into requestsToLoad. The 200 ms timer_Tick acts according to state. In
 * ReadyToSearch it moves the first queued path to requestsHandled and loads it as a single Request
 * or as a RequestSeries. A search fills the page's nip input, clicks b-8 and enters SearchIssued.
 * The browser's ResponseReady event, or a 10 s timeout, records the result and goes to
 * ReadyToClearForm, from which the tick clicks b-9 or returns straight to ReadyToSearch. A series
 * advances one element per such cycle through seriesIdx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms.Design;

namespace BelriZo
{
    #region SearchEngine
    /// <summary>
    /// A Component so the two Windows Forms timers belong to its container; both tick on the UI
    /// thread, so the state machine and the request lists are only touched from that thread.
    /// </summary>
    public class SearchEngine : System.ComponentModel.Component
    {
        #region properties
        /// <summary>
        /// Result file path, replaced by the Output of each loaded request. ReturnResponseSeries
        /// skips writing when it is empty, while ReturnResponse always passes it to
        /// File.CreateText.
        /// </summary>
        public string Output { get; set; }
        /// <summary>
        /// Folder scanned for *.xml requests. The constructor sets it to the current directory, and
        /// webBrowser_BrowserReady later makes it the watcher's Path.
        /// </summary>
        public string Input { get; set; }

        /// <summary>
        /// Returns the instance made by StartWebBrowser; its type supplies the Nip input,
        /// IsPageOpened and the BrowserReady and ResponseReady events used below.
        /// </summary>
        public WebBrowser WebBrowser
        {
            get { return this.webBrowser; }
        }

        /// <summary>
        /// Reports whether the main application is running. Any other result makes timer_Tick raise
        /// TerminationRequired. If the process query throws once, the timer slows to 10 s and the
        /// check answers true. If it throws again while the interval is already 10 s, it answers
        /// false. Once the main application is found again, the interval goes back to 200 ms.
        /// </summary>
        private bool IsMainProcessRunning
        {
            get
            {
                try
                {
                    // Only the first process with this name is examined, and disposing it releases
                    // the Process handle after the check.
                    using (Process process = Process.GetProcessesByName("Mk").FirstOrDefault())
                    {
                        // Both the process name and the module file name must match;
                        // TestBelriZo.TestService keeps the engine alive without it.
                        if ( process != null && process.MainModule.ModuleName.ToLower() == "mk.exe")
                        {
                            this.timer.Interval = 200;
                            return true;
                        }
                        else if ( TestBelriZo.TestService )
                        {
                            return true;
                        }
                        else return false;
                    }
                }
                catch
                {
                    if (this.timer.Interval != 10000)
                    {
                        this.timer.Stop();
                        this.timer.Interval = 10 * 1000;
                        this.timer.Start();
                        return true;
                    }
                    else return false;
                }
            }
        }
        #endregion

        #region public API
        /// <summary>
        /// Allowed only in ReadyToSearch; otherwise it throws before touching the page. If filling
        /// the input or clicking fails, the error is written to Output and reported through
        /// ResponseGenerated, and the request is ended, so this call never leaves the engine in
        /// SearchIssued.
        /// </summary>
        public void SearchOne(string nip)
        {
            Log.Add("search one " + nip);

            // sprawdzanie zgodności stanu
            if (this.state != State.ReadyToSearch)
            {
                Log.Add("Usługa nie przygotowana do szukania");
                throw new Exception("Usługa nie przygotowana do szukania");
            }

            // szukaj
            try
            {
                HtmlElement inputNIP = this.webBrowser.Nip;
                // Kept in the field so the timeout and page-error branches can label their result
                // with the number that was searched.
                this.nip = nip;
                inputNIP.SetAttribute("value", this.nip);
                // The result does not come back from this call; it arrives later through
                // webBrowser_ResponseReady, or else OnStateSearchIssued times it out.
                this.webBrowser.Document.GetElementById("b-8").InvokeMember("click");
                Log.Add("> search issued");
                this.state = State.SearchIssued;
                // Starting point for the 10 s limit checked in OnStateSearchIssued.
                this.searchIssuedTime = DateTime.Now;
            }
            catch (Exception e)
            {
                Log.Add("search one failed");
                this.ExceptionRaised(this, new ExceptionEventArgs(e));

                Response response = new Response()
                {
                    Error = e.Message
                };

                // zwróć odpowiedź
                ReturnResponse(response);

                // zawołaj zdarzenie
                ResponseGenerated(this, new ResponseEventArgs(response));

                // zakończ
                this.EndSearch();

                Log.Add("> ready to clear form");
                this.state = State.ReadyToClearForm;

                return;
            }
        }

        /// <summary>
        /// rozpocznij przeszukiwanie serii
        /// </summary>
        /// <param name="ProgressFile"></param>
        public void BeginSearchSeries(string ProgressFile)
        {
            // przygotuj plik progresu
            this.responseSeries = new ResponseSeries();
            // With -1, the first step of NextSearchSeries searches index 0 (-1 + 1), and an empty
            // series finishes at once because -1 >= 0 - 1.
            this.seriesIdx = -1;
            this.seriesProgressFile = ProgressFile;
            // Resetting this delays the first progress write until more than 2 s after the series
            // begins.
            this.lastProgressUpdate = DateTime.Now;
        }

        /// <summary>
        /// OnStateReadyToSearch loads another file only while requestSeries is null, so clearing it
        /// here is what lets the next queued file load. Clearing currentRequestLoaded stops
        /// timer_Tick from watching the finished file.
        /// </summary>
        public void EndSearch()
        {
            Log.Add("end search");
            this.currentRequestLoaded = null;
            this.request = null;
            this.responseSeries = null;
            this.requestSeries = null;
        }

        /// <summary>
        /// szukaj paczki
        /// </summary>
        /// <param name="idx"></param>
        public void SearchSeries(int idx)
        {
            // The nip is read before the state check, so an idx outside requestSeries.elements
            // throws here, and seriesIdx is not yet changed.
            string nip = this.requestSeries.elements[idx].Nip;
            // Set before the state check, so seriesIdx names this index even when the check
            // throws.
            this.seriesIdx = idx;

            Log.Add("search series " + idx.ToString() + " : " + nip);

            // sprawdzanie zgodności stanu
            if (this.state != State.ReadyToSearch)
            {
                Log.Add("Usługa nie przygotowana do szukania");
                throw new Exception("Usługa nie przygotowana do szukania");
            }

            // szukaj
            try
            {
                HtmlElement inputNIP = this.webBrowser.Nip;
                this.nip = nip;
                inputNIP.SetAttribute("value", this.nip);
                this.webBrowser.Document.GetElementById("b-8").InvokeMember("click");
                Log.Add("> search issued");
                this.state = State.SearchIssued;
                this.searchIssuedTime = DateTime.Now;
            }
            catch (Exception e)
            {
                Log.Add("search series failed");
                this.ExceptionRaised(this, new ExceptionEventArgs(e));

                // dodaj odpowiedź do paczki odpowiedzi
                ResponseSeries.Element element = new ResponseSeries.Element()
                {
                    Nip = nip,
                    Error = e.Message
                };

                // Appending the error keeps one element per searched index, which is the count
                // webBrowser_ResponseReady compares with seriesIdx to detect a second response.
                responseSeries.elements.Add(element);

                // next state
                Log.Add("> ready to clear form");
                // The series is not ended here; once the form clears, NextSearchSeries moves on to
                // the next index.
                this.state = State.ReadyToClearForm;
            }
        }

        #endregion

        #region helpers
        /// <summary>
        /// Writes seriesIdx plus a newline to the progress file, for example "7\n" after index 7
        /// was searched. It writes only when more than 2 s have passed, the path is non-empty and
        /// the file does not already exist, so a reader must delete the file to receive the next
        /// value.
        /// </summary>
        private void ProgressUpdate()
        {
            if ((DateTime.Now - this.lastProgressUpdate).TotalSeconds > 2.0)
            {
                Log.Add("time since last progress " + (DateTime.Now - this.lastProgressUpdate).TotalSeconds);
                Log.Add("update progress \"" + this.seriesProgressFile + "\"");
                try
                {
                    if (this.seriesProgressFile != "" && !File.Exists(this.seriesProgressFile))
                    {
                        Log.Add("  with " + this.seriesIdx);
                        using (StreamWriter file = File.CreateText(this.seriesProgressFile))
                        {
                            file.Write(this.seriesIdx + "\n");
                        }
                    }
                }
                catch
                {
                    Log.Add("  no progress update");
                    ;
                }
                // Advanced whether the write happened, was skipped or failed, so the next attempt
                // again waits more than 2 s.
                this.lastProgressUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Overwrites Output with the serialized response. There is no catch, so a failed write
        /// propagates to the caller.
        /// </summary>
        private void ReturnResponse(Response response)
        {
            Log.Add("return response");
            // zapisz do pliku wynikowego
            using (StreamWriter file = File.CreateText(this.Output))
            {
                file.Write(Utils.SerializeToString(response));
            }
        }

        /// <summary>
        /// Write errors are swallowed and the series XML is logged either way, so a run with an
        /// empty or unwritable Output still leaves its results in the log.
        /// </summary>
        private void ReturnResponseSeries()
        {
            Log.Add("return response series to \"" + this.Output + "\"");

            if (this.Output != "")
            {
                Log.Add("  write");
                try
                {
                    using (StreamWriter file = File.CreateText(this.Output))
                    {
                        file.Write(Utils.SerializeToString(responseSeries));
                    }
                }
                catch
                {
                }
            }
            // na wszelki wypadek
            Log.Add(Utils.SerializeToString(responseSeries));
            Log.Add("  done");
        }
        #endregion

        #region events
        /// <summary>
        /// Both result events fire after the result has already been written to Output.
        /// </summary>
        public event EventHandler<ResponseEventArgs> ResponseGenerated;
        public event EventHandler<ResponseSeriesEventArgs> ResponseSeriesGenerated;
        public event EventHandler<ExceptionEventArgs> ExceptionRaised;
        /// <summary>
        /// Raised on every tick while IsMainProcessRunning is false.
        /// </summary>
        public event EventHandler TerminationRequired;
        #endregion

        #region private fields
        /// <summary>
        /// Last value searched; it labels the timeout and page-error elements.
        /// </summary>
        private string nip;
        #endregion

        #region methods
        /// <summary>
        /// The watcher's Path is not set here; webBrowser_BrowserReady sets it once the page has
        /// loaded. StartWebBrowser must run before SynchronizingObject is assigned, because it
        /// creates the browser. Both timers start enabled, so timer_Tick runs in Initializing until
        /// the page opens.
        /// </summary>
        void InitializeComponent()
        {
            Log.Add("InitializeComponent");

            this.components = new System.ComponentModel.Container();
            this.fileSystemWatcher = new System.IO.FileSystemWatcher();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.checkFilesTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();

            // fileSystemWatcher
            this.fileSystemWatcher.EnableRaisingEvents = true;
            this.fileSystemWatcher.Filter = "*.xml";
            this.fileSystemWatcher.Created += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Created);

            // webBrowser
            this.StartWebBrowser();
            // the watcher's events come on the browser's thread, which owns the request lists
            this.fileSystemWatcher.SynchronizingObject = this.webBrowser;

            // timer
            this.timer.Enabled = true;
            this.timer.Interval = 200;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);

            //
            // checkFilesTimer
            //
            this.checkFilesTimer.Enabled = true;
            this.checkFilesTimer.Interval = 1000;
            this.checkFilesTimer.Tick += new System.EventHandler(this.checkFilesTimer_Tick);

            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();
        }

        /// <summary>
        /// Creates a new browser and subscribes both handlers. OnStateReadyToSearch calls it again
        /// when the field is null, and then ResetSearchEngine must give the new instance its Url.
        /// </summary>
        private void StartWebBrowser()
        {
            // webBrowser
            this.webBrowser = new WebBrowser();
            this.webBrowser.AllowNavigation = false;
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.Dock = DockStyle.Fill;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point(0, 44);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScrollBarsEnabled = false;
            this.webBrowser.Size = new System.Drawing.Size(515, 302);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            // BrowserReady is what points the watcher at Input, so watcher events start only after
            // a page load.
            this.webBrowser.BrowserReady += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser_BrowserReady);
            this.webBrowser.ResponseReady += new EventHandler<ResponseEventArgs>(webBrowser_ResponseReady);
        }

        /// <summary>
        /// Setting Url starts a new page load; callers then wait in Initializing or Reinitializing
        /// until the browser reports IsPageOpened.
        /// </summary>
        private void ResetSearchEngine()
        {
            // addresses
            this.WebBrowser.Url = new Uri("https://belrizo.mf.gov.pl/");
        }
        /// <summary>
        /// Queues a new path unless it is already queued or already handled; the watcher and the
        /// one-second scan can both report the same file.
        /// </summary>
        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Log.Add("new file " + e.FullPath);


            // The last four characters are compared in lower case, so a name ending in .XML is
            // accepted too.
            if (e.FullPath.Substring(e.FullPath.Length - 4).ToLower() == ".xml")
            {
                if (requestsToLoad.Contains(e.FullPath))
                {
                    Log.Add(" -> [NF] " + e.FullPath + " (already on the list)");
                }
                else if (requestsHandled.Contains(e.FullPath))
                {
                    Log.Add(" -> [NF] " + e.FullPath + " (already handled)");
                }
                else
                {
                    Log.Add(" -> [NF] " + e.FullPath + " (ADD)");
                    requestsToLoad.Add(e.FullPath);
                }
            }
        }

        /// <summary>
        /// Returns quietly if the file is missing. Otherwise it requires ReadyToSearch, parses the
        /// file and either starts a single search or prepares a series.
        /// </summary>
        private void LoadRequestFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Log.Add("ignore" + path);
                    return;
                }
            }
            catch
            {
                Log.Add("could not load " + path);
                return;
            }

            Log.Add("load " + path);

            // jakaś przerwa?
            Thread.Sleep(300);

            // sprawdzanie zgodności stanu
            if (this.state != State.ReadyToSearch)
            {
                Log.Add("Żądanie wczytywane w niewłaściwym stanie");
                throw new Exception("Żądanie wczytywane w niewłaściwym stanie");
            }

            // Both are cleared so that only the type that parses below is non-null afterwards.
            request = null;
            requestSeries = null;
            // Each attempt tries Request first, then RequestSeries, and stops at the first
            // success, so a file that parses as a Request is never treated as a series.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (StreamReader file = File.OpenText(path))
                    {
                        request = Utils.DeSerialize<Request>(file.ReadToEnd());
                    }
                    Log.Add("request");
                    break;
                }
                catch
                {
                    ;
                }
                try
                {
                    using (StreamReader file = File.OpenText(path))
                    {
                        requestSeries = Utils.DeSerialize<RequestSeries>(file.ReadToEnd());
                    }
                    Log.Add("request series");
                    break;
                }
                catch
                {
                    // Only the series error at i == 4 is rethrown, so at most five attempts are
                    // made, 500 ms apart. The error then leaves LoadRequestFile and timer_Tick,
                    // for example when a file is still being written two seconds after loading
                    // began.
                    if (i == 4) throw;
                }

                // backoff
                Thread.Sleep(500);
            }

            // Marks the file as active; if it is deleted before the search ends, timer_Tick aborts
            // the search.
            this.currentRequestLoaded = path;

            if (request != null) // serie lub pojedynek
            {
                Output = request.Output;

                // The caller is already on the browser's thread, so Invoke runs SearchOne
                // synchronously before LoadRequestFile returns.
                this.WebBrowser.Invoke(new MethodInvoker(delegate
                {
                    Log.Add("search one");
                    SearchOne(request.Nip);
                }));
            }
            else if (requestSeries != null) // serie lub pojedynek
            {
                Output = requestSeries.Output;

                // Only prepares the series; the first search starts in the same tick when
                // OnStateReadyToSearch calls NextSearchSeries.
                this.BeginSearchSeries(requestSeries.Progress);
            }
        }

        /// <summary>
        /// Finishes when seriesIdx is at the last index and otherwise searches the next one. For
        /// three elements, the indexes searched are 0, 1 and 2, and the step after index 2 finishes
        /// because 2 &gt;= 3 - 1.
        /// </summary>
        private void NextSearchSeries()
        {
            Log.Add("next search series");
            if (this.seriesIdx >= this.requestSeries.elements.Count - 1)
            {
                Log.Add("ending, return response");
                // zwróc serię wyników
                ReturnResponseSeries();

                // zawołaj zdarzenie
                Log.Add("response series generated");
                if (ResponseSeriesGenerated != null)
                {
                    ResponseSeriesGenerated(this, new ResponseSeriesEventArgs(this.responseSeries));
                }

                // zakończ
                Log.Add("end search");
                this.EndSearch();
            }
            else
            {
                // Runs before the next search, so the progress file holds the index that was
                // searched last.
                this.ProgressUpdate();
                Log.Add("invoke web browser");
                this.WebBrowser.Invoke(new MethodInvoker(delegate
                {
                    this.SearchSeries(seriesIdx + 1);
                }));
            }
        }

        /// <summary>
        /// Runs every second and once when the page first opens. The duplicate checks compare path
        /// strings exactly, so a file is recognised only if this scan and the watcher spell its
        /// path the same way.
        /// </summary>
        private void StoreRequestFilesToLoad()
        {
            Log.Add("store request files to load from " + this.Input);
            string[] fileNames = Directory.GetFiles(this.Input, "*.xml");

            foreach (string fileName in fileNames)
            {
                if (requestsToLoad.Contains(fileName))
                {
                    Log.Add(" -> [SRFTL] " + fileName + " (already on the list)");
                }
                else if (requestsHandled.Contains(fileName))
                {
                    Log.Add(" -> [SRFTL] " + fileName + " (already handled)");
                }
                else
                {
                    Log.Add(" -> [SRFTL] " + fileName + " (ADD)");
                    requestsToLoad.Add(fileName);
                }
            }
        }

        /// <summary>
        /// Raised after a page load; it only points the watcher at Input.
        /// </summary>
        private void webBrowser_BrowserReady(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            this.fileSystemWatcher.EnableRaisingEvents = true;
            this.fileSystemWatcher.Filter = "*.xml";
            this.fileSystemWatcher.Path = this.Input;
        }

        /// <summary>
        /// Ignored unless a search is in progress, so a response that arrives after the 10 s
        /// timeout is dropped.
        /// </summary>
        private void webBrowser_ResponseReady(object sender, ResponseEventArgs e)
        {
            // sprawdzanie zgodności stanu
            if (this.state == State.SearchIssued)
            {

                if (this.request != null)
                {
                    Log.Add("response ready");

                    // Zwróć wyniki
                    ReturnResponse(e.Response);

                    // zawołaj zdarzenie
                    ResponseGenerated(sender, e);

                    // zakończ
                    this.EndSearch();

                }
                else if (this.requestSeries != null)
                {
                    Log.Add("series response ready");

                    // An element already stored at seriesIdx means this response is a second one
                    // for the same index. For example, with seriesIdx 2 and three elements stored,
                    // it throws.
                    if (responseSeries.elements.Count > seriesIdx)
                    {
                        Log.Add("Odpowiedź otrzymana podwójnie");
                        throw new Exception("Odpowiedź otrzymana podwójnie");
                    }

                    int timeout = 5; // 1.5 waiting
                    // This loop blocks the UI thread with Thread.Sleep while it waits for the page
                    // to report itself open.
                    while ( !this.webBrowser.IsPageOpened && timeout > 0 )
                    {
                        timeout--;
                        Thread.Sleep(300);
                    }

                    if (this.webBrowser.IsPageOpened)
                    {
                        // The stored nip is read from the page's input, not from the request; the
                        // log below shows both values so they can be compared.
                        string nip = this.webBrowser.Nip.GetAttribute("value");
                        ResponseSeries.Element element = new ResponseSeries.Element();
                        element.CopyFrom(e.Response);
                        Log.Add("result for " + nip + " expecting " + requestSeries.elements[seriesIdx].Nip);
                        Log.Add(" vat " + ( element.IsActive ? "YES" : "NO" ));
                        Log.Add(" txt " + element.Text);
                        Log.Add(" err " + element.Error);

                        // Set after CopyFrom so the number read from the page replaces anything
                        // the response carried.
                        element.Nip = nip;
                        responseSeries.elements.Add(element);
                    }
                    else
                    {
                        ResponseSeries.Element element = new ResponseSeries.Element()
                        {
                            Nip = nip,
                            Error = "Problem z stroną"
                        };

                        responseSeries.elements.Add(element);
                    }
                }

                // next state
                Log.Add("> ready to clear form");
                // Reached for both single requests and series, so every accepted response leads to
                // a form clear before the next search.
                this.state = State.ReadyToClearForm;
            }
        }

        /// <summary>
        /// The rescan catches files that the watcher missed or that existed before its Path was
        /// set.
        /// </summary>
        private void checkFilesTimer_Tick(object sender, EventArgs e)
        {
            Log.Add("checkFilesTimer_Tick");
            StoreRequestFilesToLoad();
        }

        /// <summary>
        /// The checks run in sequence, and each later one sees any state set by an earlier one in
        /// the same tick. For example, Initializing can become ReadyToSearch, and a file is loaded
        /// at once. Exceptions thrown by the handlers propagate out of the Tick event.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // aktualny stan
            if (this.state == State.Initializing)
            {
                OnStateInitializing();
            }

            // reinitializacja
            if (this.state == State.Reinitializing)
            {
                OnStateReinitializing();
            }

            // A deleted request file aborts the current work: the results collected so far are
            // written and the search is ended.
            if (this.currentRequestLoaded != null && !File.Exists(this.currentRequestLoaded))
            {
                OnGoToStateReadyToClearForm();
            }

            // przerwa gotowe do szukania
            if (this.state == State.ReadyToSearch)
            {
                OnStateReadyToSearch();
            }

            // czyszczenie formularza
            if (this.state == State.ReadyToClearForm || this.state == State.ClearFormIssued)
            {
                OnStateReadyToClearFormOrClearFormIssued();
            }

            // trwa szukanie
            if (this.state == State.SearchIssued)
            {
                OnStateSearchIssued();
            }

            // sprawdzanie czy działa mk.exe
            if ( this.IsMainProcessRunning == false && TerminationRequired != null )
            {
                TerminationRequired(this, new EventArgs());
            }
        }

        private void OnStateSearchIssued()
        {
            // After 10 s without a response, a series records a timeout error for the current
            // number; a single request is answered with that error and ended.
            if ((DateTime.Now - this.searchIssuedTime).TotalSeconds > 10)
            {
                Log.Add("wyczerpano limit czasu");

                // A series is checked first. It does not end; it continues with the next index
                // once the form is clear.
                if (this.responseSeries != null)
                {
                    ResponseSeries.Element element = new ResponseSeries.Element()
                    {
                        Nip = nip,
                        Error = "Wyczerpano limit czasu"
                    };

                    responseSeries.elements.Add(element);
                    Log.Add("> ready to clear form");
                }
                else if (this.request != null)
                {
                    Response response = new Response()
                    {
                        Error = "Wyczerpano limit czasu"
                    };

                    ReturnResponse(response);
                    ResponseGenerated(this, new ResponseEventArgs(response));
                    this.EndSearch();
                }
                // Set on every timeout, including when neither a request nor a series is active.
                this.state = State.ReadyToClearForm;
            }

        }

        /// <summary>
        /// Becomes ReadyToSearch as soon as b-8 is enabled. If the state is ReadyToClearForm, b-8
        /// is disabled and b-9 exists, it clicks b-9 and waits in ClearFormIssued. On the next tick
        /// in ClearFormIssued with b-8 still disabled, the else branch goes to ReadyToSearch
        /// anyway, so the wait lasts one tick.
        /// </summary>
        private void OnStateReadyToClearFormOrClearFormIssued()
        {
            HtmlElement searchButton = webBrowser.Document.GetElementById("b-8");
            HtmlElement clearButton = webBrowser.Document.GetElementById("b-9");

            if (searchButton != null && searchButton.Enabled)
            {
                // stan
                Log.Add("> ready to search (clear form)");
                // Both failure counters restart after a successful return to searching.
                this.state = State.ReadyToSearch;
                this.notReadyTryNo = 0;
                this.notReadyTryBigNo = 0;
            }
            else if (this.state == State.ReadyToClearForm && searchButton != null && !searchButton.Enabled && clearButton != null)
            {
                Log.Add("najpierw wyczysc");
                clearButton.InvokeMember("click");
                Log.Add("> clear form issued");
                this.state = State.ClearFormIssued;
            }
            else
            {
                Log.Add("> ready to search (no way to clear form)");
                this.state = State.ReadyToSearch;
                this.notReadyTryNo = 0;
                this.notReadyTryBigNo = 0;
            }
        }

        /// <summary>
        /// Checks that the page is usable, counts failures and triggers reloads, then loads the
        /// next queued file, or advances the active series.
        /// </summary>
        private void OnStateReadyToSearch()
        {
            // sprawdż czy webbrowser nie zdechł
            if (this.webBrowser == null)
            {
                Log.Add("? no web browser");
                this.StartWebBrowser();
                this.ResetSearchEngine();
                // The method carries on after this, so the checks below still run in the same
                // tick.
                this.state = State.Reinitializing;
            }

            // sprawdzanie czy strona jeszcze tam jest i czy wszytko jest ok
            if (this.webBrowser.Document == null)
            {
                Log.Add("? no document");
                // More than 10 failing ticks (11, about 2.2 s at 200 ms) cause a reload. Each
                // reload raises notReadyTryBigNo, and the sixth overflow throws, so five reloads
                // are tried before the exception.
                this.notReadyTryNo++;
            }
            else
            {
                HtmlElement searchButton = this.webBrowser.Document.GetElementById("b-8");
                if (searchButton == null || !searchButton.Enabled)
                {
                    Log.Add("? no button");
                    this.notReadyTryNo++;
                }
            }
            // reinicjalizacja
            if (this.notReadyTryNo > 10)
            {
                Log.Add("? notReady =" + this.notReadyTryBigNo + "." + this.notReadyTryNo);
                this.notReadyTryNo = 0;
                this.notReadyTryBigNo++;
                if (this.notReadyTryBigNo > 5)
                {
                    Log.Add("? strona nie jest gotowa do szukania");
                    throw new Exception("Strona nie jest gotowa do szukania");
                }

                Log.Add("? reload");
                this.ResetSearchEngine();
                this.state = State.Reinitializing;
                return;
            }

            // The first queued file moves to requestsHandled before it is loaded, so a file whose
            // load fails is not tried again.
            if (this.requestSeries == null && this.requestsToLoad.Count > 0)
            {
                Log.Add("choose next file to load from the list");
                for (int i = 0; i < this.requestsToLoad.Count; i++)
                {
                    Log.Add("  - " + requestsToLoad[i]);
                }
                string fileToLoad = requestsToLoad[0];
                requestsHandled.Add(fileToLoad);
                requestsToLoad.RemoveAt(0);

                Log.Add("try to load " + fileToLoad);
                LoadRequestFile(fileToLoad);
            }

            // After a series has loaded in this tick, this starts its first search at once.
            if (this.requestSeries != null)
            {
                Log.Add("nastepne szukanie");
                NextSearchSeries();
            }
        }

        /// <summary>
        /// Reached when the active request file disappears; it reports the series collected so far
        /// and sends the form to be cleared.
        /// </summary>
        private void OnGoToStateReadyToClearForm()
        {
            Log.Add("przerwij!");
            // zwróc serię wyników
            ReturnResponseSeries();

            // zawołaj zdarzenie
            ResponseSeriesGenerated(this, new ResponseSeriesEventArgs(this.responseSeries));

            // zakończ
            this.EndSearch();

            Log.Add("> ready to clear form");
            this.state = State.ReadyToClearForm;

        }

        /// <summary>
        /// Resets only notReadyTryNo, so notReadyTryBigNo keeps counting across reloads and can
        /// still reach its limit.
        /// </summary>
        private void OnStateReinitializing()
        {
            Log.Add("reinitializing...");


            if (webBrowser.IsPageOpened)
            {
                Log.Add("page open!");
                this.state = State.ReadyToSearch;
                this.notReadyTryNo = 0;
            }
        }

        /// <summary>
        /// The first time the page opens, it scans Input before searching begins.
        /// </summary>
        private void OnStateInitializing()
        {
            Log.Add("initializing...");

            if (webBrowser.IsPageOpened)
            {
                Log.Add("page open!");

                // teraz można załadować pliki
                StoreRequestFilesToLoad();

                // stan
                Log.Add("> ready to search");
                this.state = State.ReadyToSearch;
                this.notReadyTryNo = 0;
                this.notReadyTryBigNo = 0;

            }
        }
        #endregion

        #region enums
        /// <summary>
        /// Normal cycle: ReadyToSearch, SearchIssued, ReadyToClearForm, optionally ClearFormIssued,
        /// then ReadyToSearch again; Initializing and Reinitializing wait for the page.
        /// </summary>
        public enum State
        {
            Initializing,
            Reinitializing,
            ReadyToSearch,
            SearchIssued,
            ReadyToClearForm,
            ClearFormIssued,
        }
        #endregion

        #region private fields
        // internal state
        private State state = State.Initializing;
        /// <summary>
        /// Ticks in ReadyToSearch without a usable page since the last reset.
        /// </summary>
        private int notReadyTryNo = 0;
        /// <summary>
        /// Reloads since the form last cleared or the page first opened.
        /// </summary>
        private int notReadyTryBigNo = 0;

        // request to search
        private Request request;

        // ...alternative: a series of requests
        private RequestSeries requestSeries;
        private ResponseSeries responseSeries;
        /// <summary>
        /// Index last searched in the active series; -1 means none yet.
        /// </summary>
        private int seriesIdx;
        /// <summary>
        /// Progress file path from the series request; an empty string disables progress writes.
        /// </summary>
        private string seriesProgressFile;

        // loading request/response
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Events are marshalled to webBrowser through SynchronizingObject.
        /// </summary>
        private System.IO.FileSystemWatcher fileSystemWatcher;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Timer checkFilesTimer;

        // web browser
        private WebBrowser webBrowser;

        // request to load 
        private List<string> requestsToLoad = new List<string>();
        /// <summary>
        /// Paths are never removed, so a new file created under a handled path is not loaded again.
        /// </summary>
        private List<string> requestsHandled = new List<string>();
        /// <summary>
        /// Path of the file being worked on; null when idle.
        /// </summary>
        private string currentRequestLoaded;
        /// <summary>
        /// Start of the current search, compared against the 10 s limit.
        /// </summary>
        private DateTime searchIssuedTime = DateTime.Now;
        /// <summary>
        /// Time of the last progress check; writes are at least 2 s apart.
        /// </summary>
        private DateTime lastProgressUpdate = DateTime.Now;
        #endregion

        /// <summary>
        /// InitializeComponent creates the browser, and ResetSearchEngine then gives it the page
        /// address. Input is set before the page can load, so BrowserReady and the first scan use
        /// it.
        /// </summary>
        public SearchEngine()
        {
            InitializeComponent();
            this.Input = Directory.GetCurrentDirectory();
            ResetSearchEngine();
        }
    }
    #endregion
}
