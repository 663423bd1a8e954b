/*
 * Runs BelriZo's MainForm service in this process with TestBelriZo.TestService set. Serve writes
 * the request to request.xml in a temporary input folder and runs the form on a message loop. A
 * 200 ms timer closes the form once the output file exists or after 60 s, and then the output is
 * read. Single requests check the status, text and error of one Response. The series test checks
 * that answers keep the request order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BelriZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BelriZo's service as MainForm runs it, with the browser engine stand-in (stubs/mono-webkit)
    /// and the VAT page of the MF stand-in; TestBelriZo.TestService stands for the main application.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Each test instance gets a folder of its own.
        /// </summary>
        private readonly string input = Path.Combine(Path.GetTempPath(), "belrizo-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs the service until output is written; onPage, when given, sees each page it loads.
        /// </summary>
        private string Serve(object request, string output, Action<HtmlDocument> onPage = null)
        {
            Directory.CreateDirectory(input);
            // A Request is serialized as one; anything else is cast to RequestSeries, and the cast
            // throws if it is some other type.
            File.WriteAllText(Path.Combine(input, "request.xml"), request is Request single ? Utils.SerializeToString(single) : Utils.SerializeToString((RequestSeries)request));
            // The flag is reset in finally even when the form throws.
            TestBelriZo.TestService = true;
            try
            {
                // The nested initializer sets Input on the form's existing SearchEngine and does
                // not create a new one.
                using (MainForm form = new MainForm { SearchEngine = { Input = input } })
                using (Timer timer = new Timer { Interval = 200 })
                {
                    if (onPage != null)
                    {
                        // Handlers run after every page load, so they also see pages loaded later
                        // in the search.
                        form.SearchEngine.WebBrowser.DocumentCompleted += delegate { onPage(form.SearchEngine.WebBrowser.Document); };
                    }
                    DateTime start = DateTime.Now;
                    timer.Tick += delegate
                    {
                        // If no output appears within 60 s, the form still closes, and ReadAllText
                        // then throws FileNotFoundException.
                        if (File.Exists(output) || (DateTime.Now - start).TotalSeconds > 60) form.Close();
                    };
                    timer.Start();
                    // Application.Run blocks until the timer closes the form.
                    Application.Run(form);
                }
            }
            finally
            {
                TestBelriZo.TestService = false;
            }
            return File.ReadAllText(output);
        }

        [Fact]
        public void SingleRequestForActiveNip()
        {
            string output = Path.Combine(input, "answer.out");
            // The NIP must come back active with the page's exact wording and no error.
            Response response = Utils.DeSerialize<Response>(Serve(new Request { Nip = "5260250274", Output = output }, output));

            Assert.True(response.IsActive);
            Assert.Equal("Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny", response.Text);
            Assert.Null(response.Error);
        }

        [Fact]
        public void SingleRequestThatThePageNeverAnswersGetsTheTimeoutError()
        {
            string output = Path.Combine(input, "answer.out");
            // the page's search button is disabled, so the search brings no answer
            Response response = Utils.DeSerialize<Response>(Serve(new Request { Nip = "5260250274", Output = output }, output,
                page => page.GetElementById("b-8")?.SetAttribute("disabled", "disabled")));

            // With the search never answered, the service writes its timeout error into the
            // response.
            Assert.Equal("Wyczerpano limit czasu", response.Error);
        }

        [Fact]
        public void SeriesIsAnsweredInRequestOrder()
        {
            string output = Path.Combine(input, "series.out");
            RequestSeries series = new RequestSeries { Output = output, Progress = Path.Combine(input, "p.progress") };
            foreach (string nip in new[] { "5260250274", "1132191233", "1234567890" })
            {
                series.elements.Add(new RequestSeries.Element { Nip = nip });
            }

            ResponseSeries answer = Utils.DeSerialize<ResponseSeries>(Serve(series, output));

            // The answers must keep the request order, with only the first NIP active.
            Assert.Equal(new[] { "5260250274", "1132191233", "1234567890" }, answer.elements.ConvertAll(e => e.Nip));
            Assert.Equal(new[] { true, false, false }, answer.elements.ConvertAll(e => e.IsActive));
            Assert.Contains("nie jest zarejestrowany", answer.elements[1].Text);
            // The third NIP gets the page's invalid-number text.
            Assert.Contains("Nieprawidłowy numer NIP", answer.elements[2].Text);
        }
    }
}
