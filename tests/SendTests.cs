/*
 * Runs JPKSend's Upload and Status methods and its Program.Main against an HTTP server whose
 * address comes from the environment. Each test gets a new instance, so the constructor creates a
 * fresh temporary folder and Dispose deletes it. Results are read back from the XML files the code
 * writes, using Element. Some tests also read the server's request log, named by MF_STUB_LOG: they
 * count stored parts, or compare its length to prove that nothing was sent. Tests that show
 * message boxes wrap the call in Dialogs, which picks the answer to give.
 */
extern alias jpk;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using jpk::XAdES;
using Xunit;
using JPKSendClass = jpk::JPKSend.JPKSend;

namespace Tests
{
    /// <summary>
    /// JPKSend's send and status jobs against the MF stand-in (stubs/mf_server.py), reached through
    /// the http_proxy setting that tests/run.sh gives.
    /// </summary>
    public class SendTests : IDisposable
    {
        /// <summary>
        /// The path ends with a separator, so file paths are built below by plain string
        /// concatenation.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "jpksend-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public SendTests()
        {
            Directory.CreateDirectory(folder);
            jpk::ExtUtils.WebRequestUtils.ReadyServicePoint();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes the embedded sample JPK to jpk.xml; each call overwrites the same file.
        /// </summary>
        private string Sample()
        {
            string file = folder + "jpk.xml";
            File.WriteAllText(file, jpk::JPKSend.Resources.ResourceLoader.Load("JPK_V7M-1-_V1-2E.xml"));
            return file;
        }

        /// <summary>
        /// Returns the first element with the tag name anywhere in the file, or null when there is
        /// none. The XmlNodeList indexer gives null for an index out of range, and the tests that
        /// assert null rely on this.
        /// </summary>
        private static XmlElement Element(string file, string name)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return (XmlElement)document.GetElementsByTagName(name)[0];
        }

        [Fact]
        public void SendWithTestCertificateThenStatus()
        {
            string output = folder + "out.xml";
            using (var send = new JPKSendClass())
            {
                // Upload writes its result to output; the UploadStatus element there is checked
                // next.
                Assert.True(send.Upload(true, Sample(), SignMethod.QualifiedCertificate, "", "", output, true, false, folder, false));
            }
            XmlElement uploadStatus = Element(output, "UploadStatus");
            Assert.Equal("ok", uploadStatus.GetAttribute("status"));
            // The reference number from the send is needed for the status request below.
            string reference = uploadStatus.GetAttribute("referenceNumber");
            Assert.NotEmpty(reference);

            using (var status = new JPKSendClass())
            {
                Assert.True(status.Status(true, reference, folder + "status.xml", "", SignMethod.QualifiedCertificate, false));
            }
            Assert.Equal("200", Element(folder + "status.xml", "Status").GetAttribute("code"));
            // The upo attribute of the answer must contain the reference number that was sent.
            Assert.Contains(reference, Element(folder + "status.xml", "Status").GetAttribute("upo"));
        }

        /// <summary>
        /// The sample with rows of random text: its zip is over 60 MiB.
        /// </summary>
        private string BigSample()
        {
            // The rows are inserted just before <SprzedazCtrl>, so the result keeps the sample's
            // header and closing part.
            string sample = jpk::JPKSend.Resources.ResourceLoader.Load("JPK_V7M-1-_V1-2E.xml");
            int rows = sample.IndexOf("<SprzedazCtrl>");
            string input = folder + "big.xml";
            Random random = new Random();
            byte[] noise = new byte[800];
            using (StreamWriter writer = new StreamWriter(input))
            {
                writer.Write(sample.Substring(0, rows));
                // The loop writes 89,998 rows (numbers 2 to 89,999). Each row holds 800 random
                // bytes as 1,068 Base64 characters. Random Base64 packs to about 6 of every 8
                // bits, roughly 800 bytes per row, so the zip comes to about 72 MB. That is above
                // 60 MiB.
                for (int row = 2; row < 90000; row++)
                {
                    // Random is unseeded, so the content differs on every run.
                    random.NextBytes(noise);
                    writer.Write("<SprzedazWiersz><LpSprzedazy>{0}</LpSprzedazy><NazwaKontrahenta>{1}</NazwaKontrahenta></SprzedazWiersz>", row, Convert.ToBase64String(noise));
                }
                writer.Write(sample.Substring(rows));
            }
            return input;
        }

        /// <summary>
        /// The send written to output succeeded, and the blob storage took exactly two parts for it.
        /// </summary>
        private static void AssertSentInTwoParts(string output)
        {
            XmlElement uploadStatus = Element(output, "UploadStatus");
            Assert.Equal("ok", uploadStatus.GetAttribute("status"));
            string stored = "\"PUT /" + uploadStatus.GetAttribute("referenceNumber") + "/";
            // A part counts as stored when its log line has a PUT under the reference number with
            // status 201. For example, a line like "PUT /<reference>/... HTTP/1.1" 201 matches.
            Assert.Equal(2, File.ReadAllLines(Environment.GetEnvironmentVariable("MF_STUB_LOG")).Count(line => line.Contains(stored) && line.Contains("\" 201 ")));
        }

        [Fact]
        public void JpkWhoseZipIsOver60MiBIsSentInTwoParts()
        {
            string input = BigSample(), output = folder + "out.xml";
            // Dialogs answers any message box the large send shows, so the send cannot stop and
            // wait.
            using (new Dialogs())
            using (var send = new JPKSendClass())
            {
                Assert.True(send.Upload(true, input, SignMethod.QualifiedCertificate, "", "", output, true, false, folder, false));
            }
            AssertSentInTwoParts(output);
        }

        [Fact]
        public void SendOver60MiBThatFoundNoGatewayIsResumedWithBothParts()
        {
            string input = BigSample(), first = folder + "first.xml", second = folder + "second.xml", request = folder + "request.xml";
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Every request goes to this unreachable proxy, so the first send fails after
            // preparing its request. The finally block restores the configured proxy for the rest
            // of the run.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                using (new Dialogs())
                using (var send = new JPKSendClass())
                {
                    Assert.False(send.Upload(true, input, SignMethod.QualifiedCertificate, "", "", first, true, false, folder, false));
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            // The first child of JPKSendRequest in the failed run's output is saved and given back
            // to Upload as its fourth argument, so the send is resumed.
            File.WriteAllText(request, Element(first, "JPKSendRequest").FirstChild.OuterXml);

            // Each question asked during the resume is answered Yes.
            using (new Dialogs(DialogResult.Yes))
            using (var send = new JPKSendClass())
            {
                // The resumed send must succeed, with both parts stored.
                Assert.True(send.Upload(true, input, SignMethod.QualifiedCertificate, request, "", second, true, false, folder, false));
            }
            AssertSentInTwoParts(second);
        }

        [Fact]
        public void CancelledExternalSigningEndsTheSendUnsigned()
        {
            string input = Sample(), output = folder + "out.xml";
            // in an application domain of its own (its own WinForms), so that a signing that never
            // ends can be given up
            AppDomain domain = AppDomain.CreateDomain("send", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            // DoCallBack accepts only a delegate without arguments, so the arguments go in, and
            // the exit code comes back, through domain data.
            domain.SetData("args", new[] { "-external", "-temp", folder, input, output });
            // A background thread does not keep the process alive if the send never returns.
            Thread send = new Thread(() => domain.DoCallBack(MainWithDialogs)) { IsBackground = true };
            send.Start();
            // The send must end within 30 s.
            Assert.True(send.Join(30000));
            // The boxed exit code must equal 1.
            Assert.Equal(1, domain.GetData("exit"));
            // Unloading the domain removes its WinForms state before the output is checked.
            AppDomain.Unload(domain);
            Assert.Equal("not signed", Element(output, "UploadStatus").GetAttribute("status"));
        }

        /// <summary>
        /// Runs inside the other domain, which has its own statics. The Dialogs created here
        /// therefore watch that domain's forms.
        /// </summary>
        private static void MainWithDialogs()
        {
            using (new Dialogs())
            {
                AppDomain.CurrentDomain.SetData("exit", jpk::JPKSend.Program.Main((string[])AppDomain.CurrentDomain.GetData("args")));
            }
        }

        [Fact]
        public void StatusFromTheCommandLineEndsWithExitCode1WhenItFails()
        {
            using (var dialogs = new Dialogs())
            {
                // Reference "0" is asked for and its status file written, giving exit code 0.
                Assert.Equal(0, jpk::JPKSend.Program.Main("-status", "0", folder + "status.xml"));
                // The target folder does not exist, so writing fails: exit code 1 and one error
                // message.
                Assert.Equal(1, jpk::JPKSend.Program.Main("-status", "0", folder + "none" + Path.DirectorySeparatorChar + "status.xml"));
                Assert.Equal(new[] { "Wystąpił problem podczas pobierania statusu JPK." }, dialogs.Texts);
            }
            // The status file from the first call holds code 300.
            Assert.Equal("300", Element(folder + "status.xml", "Status").GetAttribute("code"));
        }

        [Fact]
        public void ResumeResendsTheSignedInitUploadAsDuplicate()
        {
            string input = Sample(), first = folder + "first.xml", second = folder + "second.xml", request = folder + "request.xml";
            using (var send = new JPKSendClass())
            {
                Assert.True(send.Upload(true, input, SignMethod.QualifiedCertificate, "", "", first, true, false, folder, false));
            }
            // The request from the successful send is given back, so the already signed InitUpload
            // is sent again.
            File.WriteAllText(request, Element(first, "JPKSendRequest").FirstChild.OuterXml);

            using (var dialogs = new Dialogs(DialogResult.Yes))
            using (var send = new JPKSendClass())
            {
                // The resend returns false. It shows the message that the file was already signed
                // and the message that a duplicate was sent.
                Assert.False(send.Upload(true, input, SignMethod.QualifiedCertificate, request, "", second, true, false, folder, false));
                Assert.Contains(dialogs.Texts, text => text.StartsWith("Plik został już wcześniej podpisany"));
                Assert.Contains(dialogs.Texts, text => text.StartsWith("Przesłano duplikat"));
            }
            XmlElement uploadStatus = Element(second, "UploadStatus");
            Assert.Equal("duplicate", uploadStatus.GetAttribute("status"));
            // The duplicate keeps the first send's reference number, and its output has no
            // CreatedInitUploadMessage.
            Assert.Equal(Element(first, "UploadStatus").GetAttribute("referenceNumber"), uploadStatus.GetAttribute("referenceNumber"));
            Assert.Null(Element(second, "CreatedInitUploadMessage"));
        }

        [Fact]
        public void DiagnosticRunSendsTheSampleAndAsksItsStatus()
        {
            string current = Environment.CurrentDirectory;
            // Main without arguments writes DiagOut.xml and DiagStatusOut.xml to the current
            // directory. The folder is made current so they land there, and the old directory is
            // restored in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                using (var dialogs = new Dialogs())
                {
                    Assert.Equal(0, jpk::JPKSend.Program.Main());
                    // One message box must report both the upload and the status as completed
                    // successfully.
                    Assert.Contains(dialogs.Texts, text => text.Contains("upload:     zakończono pomyślnie") && text.Contains("status:     zakończono pomyślnie"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            Assert.Equal("ok", Element(folder + "DiagOut.xml", "UploadStatus").GetAttribute("status"));
            Assert.Equal("200", Element(folder + "DiagStatusOut.xml", "Status").GetAttribute("code"));
        }

        [Fact]
        public void MikroSendWithAuthorisationData()
        {
            string data = folder + "auth.xml";
            // The authorisation data uses the namespace that DaneAutoryzujace is read with.
            File.WriteAllText(data, "<DaneAutoryzujace xmlns=\"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/\">" +
                "<NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Kowalski</Nazwisko>" +
                "<DataUrodzenia>1980-01-01</DataUrodzenia><Kwota>1000.00</Kwota></DaneAutoryzujace>");
            string output = folder + "out.xml";
            using (var send = new JPKSendClass())
            {
                // MICRO signing takes the data file as the fifth argument instead of a
                // certificate.
                Assert.True(send.Upload(true, Sample(), SignMethod.MICRO, "", data, output, false, false, folder, false));
            }
            Assert.Equal("ok", Element(output, "UploadStatus").GetAttribute("status"));
            Assert.NotEmpty(Element(output, "AuthData").InnerText);
            // The output holds AuthData and no Signature element, so Element returns null.
            Assert.Null(Element(output, "Signature"));
        }

        [Fact]
        public void JpkWithoutHeaderIsNotSent()
        {
            string input = folder + "bad.xml";
            // The JPK has no header with a form code.
            File.WriteAllText(input, "<JPK xmlns=\"http://crd.gov.pl/wzor/2020/05/08/9393/\"><Podmiot1/></JPK>");
            string output = folder + "out.xml";
            string log = Environment.GetEnvironmentVariable("MF_STUB_LOG");
            // The log length is taken before the send and compared after it, to prove that no
            // request reached the server.
            long before = new FileInfo(log).Length;

            using (var dialogs = new Dialogs())
            using (var send = new JPKSendClass())
            {
                Assert.False(send.Upload(true, input, SignMethod.QualifiedCertificate, "", "", output, true, false, folder, false));
                Assert.Contains(dialogs.Texts, text => text.Contains("Nie znaleziono elementu opisującego kod formularza JPK."));
            }
            XmlElement uploadStatus = Element(output, "UploadStatus");
            // Upload returns false, reports the missing form code, and records the status as "not
            // signed".
            Assert.Equal("not signed", uploadStatus.GetAttribute("status"));
            Assert.Equal(before, new FileInfo(log).Length);
        }
    }
}
