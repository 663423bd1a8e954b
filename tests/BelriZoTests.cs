/*
 * Tests for the BelriZo program's XML request and response types, its single-instance Service and
 * its refusal of bad command lines. The XML tests serialize with Utils.SerializeToString, check
 * the Polish element names in the text, and read the result back with Utils.DeSerialize. The
 * service test starts a Service, then asks a second Service created on another thread whether one
 * is running, before and after Stop. The usage test runs Program.Main inside a Dialogs watcher,
 * which records the text of every message box shown.
 */
using System;
using System.Threading;
using BelriZo;
using Xunit;

namespace Tests
{
    public class BelriZoTests
    {
        [Fact]
        public void RequestFilesKeepPolishNames()
        {
            // A single request is written with the root element <Żądanie>, and its Output path is
            // written as <Plik>.
            string single = Utils.SerializeToString(new Request { Nip = "5260250274", Output = "odp.xml" });
            Assert.Contains("<Żądanie>", single);
            Assert.Contains("<Plik>odp.xml</Plik>", single);
            // Reading the text back gives the same Nip, so the XML names work in both directions.
            Assert.Equal("5260250274", Utils.DeSerialize<Request>(single).Nip);

            // A series carries three paths (output, partial output and progress) besides its list
            // of elements.
            RequestSeries series = new RequestSeries { Output = "out.xml", PartialOutput = "p.partial", Progress = "p.progress" };
            series.elements.Add(new RequestSeries.Element { Nip = "7740001454" });
            string text = Utils.SerializeToString(series);
            Assert.Contains("<ŻądanieSeryjne>", text);
            Assert.Contains("<PlikCzęściowy>p.partial</PlikCzęściowy>", text);
            RequestSeries read = Utils.DeSerialize<RequestSeries>(text);
            Assert.Equal("7740001454", read.elements[0].Nip);
            Assert.Equal("p.progress", read.Progress);

            // Series XML read as a single Request must fail, because its root <ŻądanieSeryjne>
            // does not match; any exception type passes.
            Assert.ThrowsAny<Exception>(() => Utils.DeSerialize<Request>(text));
        }

        [Fact]
        public void ResponseElementIsFilledByBothCopies()
        {
            // The response goes through XML and back first, so the element copies from an instance
            // produced by deserialization.
            Response response = Utils.DeSerialize<Response>(Utils.SerializeToString(new Response { IsActive = true, Text = "czynny", Error = "brak" }));
            ResponseSeries series = new ResponseSeries();
            ResponseSeries.Element element = new ResponseSeries.Element();
            // The response gives the status, the text and the error; the request element copied
            // next gives the Nip. The output is then checked for fields from both, so the second
            // CopyFrom must leave the first one's fields in place.
            element.CopyFrom(response);
            element.CopyFrom(new RequestSeries.Element { Nip = "5260250274" });
            series.elements.Add(element);

            string text = Utils.SerializeToString(series);
            Assert.Contains("<OdpowiedźSeryjna>", text);
            Assert.Contains("<VatCzynny>true</VatCzynny>", text);
            Assert.Contains("<Błąd>brak</Błąd>", text);
            Assert.Contains("<Nip>5260250274</Nip>", text);
        }

        [Fact]
        public void StoppedServiceIsNoLongerSeenRunning()
        {
            // The using block disposes the service even when an assert fails before Stop.
            using (Service service = new Service())
            {
                Assert.True(service.Start());
                Assert.True(SeenRunningByAnotherThread());
                // After Stop, a fresh Service must no longer report the service as running.
                service.Stop();
                Assert.False(SeenRunningByAnotherThread());
            }
        }

        /// <summary>
        /// Creates and disposes a Service on a new thread and returns its IsRunning. Join makes
        /// sure the flag has been written before it is returned.
        /// </summary>
        private static bool SeenRunningByAnotherThread()
        {
            bool running = false;
            Thread client = new Thread(() =>
            {
                using (Service other = new Service())
                {
                    running = other.IsRunning;
                }
            });
            client.Start();
            client.Join();
            return running;
        }

        /// <summary>
        /// The three argument sets cover -nip with no value, -nip combined with -input, and
        /// -service alone; each must be refused.
        /// </summary>
        [Theory]
        [InlineData("-nip")]
        [InlineData("-nip", "5260250274", "-input", "dir")]
        [InlineData("-service")]
        public void WrongUsageIsRefused(params string[] argv)
        {
            using (Dialogs dialogs = new Dialogs())
            {
                Program.Main(argv);
                // Exactly one message box must appear, and only with this text.
                Assert.Equal(new[] { "Nieprawidłowe użycie" }, dialogs.Texts);
            }
        }
    }
}
