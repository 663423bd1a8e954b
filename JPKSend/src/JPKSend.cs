/*
 * Sends a JPK XML document to a remote Storage API and can query its processing status afterwards.
 * Upload loads the file, hashes it, zips it, splits the archive into parts of at most 60 MiB and
 * encrypts each part with one random AES key. The RSA-encrypted key goes into an InitUpload XML
 * message, which is signed and posted; each part is then PUT to the URL from the reply, and
 * FinishUpload is posted last. Most steps read and write shared fields and return at once when
 * isOK is false, so after a failure later steps skip their work and errorMessage explains why.
 * Progress and replies collect in an Output XML document saved to the caller's file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using ExtUtils;
using Ionic.Zip;
using XAdES;
using BelriZo;

namespace JPKSend {
    /// <summary>
    /// Holds the state of one upload or status request in fields shared by all its steps, so an
    /// instance serves one run at a time. Public methods reset only some of these fields. Dispose
    /// releases the ZIP stream and the part objects.
    /// </summary>
    public class JPKSend : IDisposable {
        /// <summary>
        /// Largest plain ZIP chunk per part: 60 × 1024 × 1024 = 62,914,560 bytes. SplitZipFile cuts
        /// at this size, and EncryptSplitZipFiles and SendBlobs size their buffers and read loops
        /// by it. An encrypted part is therefore at most 16 bytes longer than this, because of
        /// PKCS7 padding.
        /// </summary>
        private const Int32 MAX_PART_SIZE = 60 * 1024 * 1024;
        /// <summary>
        /// Shown instead of the raw exception text when InitUploadSigned or FinishUpload answers
        /// with HTTP 503.
        /// </summary>
        private const string SERVICE_UNAVAILABLE = "Usługa niedostępna. Serwer jest obecnie przeciążony lub w trakcie konserwacji. Prosimy spróbować ponownie za jakiś czas. Sprawdź czy działa strona https://e-dokumenty.mf.gov.pl/ oraz czy nie ma opublikowanych komunikatów technicznych na stronie https://www.podatki.gov.pl/komunikaty-techniczne/";

        /// <summary>
        /// Endpoints by position: 0 starts the upload with the signed InitUpload, 1 is the prefix
        /// GetStatus appends the reference number to, and 2 receives the FinishUpload JSON.
        /// prodWebRequestURLs must keep the same order, since callers index both arrays with the
        /// same constant.
        /// </summary>
        private static string[] testWebRequestURLs = new string[] {
            "https://test-e-dokumenty.mf.gov.pl/api/Storage/InitUploadSigned",
            "https://test-e-dokumenty.mf.gov.pl/api/Storage/Status/",
            "https://test-e-dokumenty.mf.gov.pl/api/Storage/FinishUpload"
        };

        /// <summary>
        /// Production counterparts of testWebRequestURLs, chosen whenever useTestURLs is false.
        /// </summary>
        private static string[] prodWebRequestURLs = new string[] {
            "https://e-dokumenty.mf.gov.pl/api/Storage/InitUploadSigned/",
            "https://e-dokumenty.mf.gov.pl/api/Storage/Status/",
            "https://e-dokumenty.mf.gov.pl/api/Storage/FinishUpload"
        };

        /// <summary>
        /// Selects test or production endpoints and the test or production RSA certificate, and
        /// decides whether AskQuestion asks for confirmation. Upload and Status overwrite this
        /// default on every call.
        /// </summary>
        private bool useTestURLs = true;
        /// <summary>
        /// testCert makes the default signing branch use a certificate loaded from a local file.
        /// verifyCert only adds a query flag to the test InitUploadSigned URL.
        /// </summary>
        private bool testCert = false;
        private bool verifyCert = false;
        private SignMethod signMethod;

        private string errorMessage = null;
        /// <summary>
        /// Only matters for Mikro status queries, where it picks GetStatusMicroEsb over the page
        /// parsing in GetStatusMicro.
        /// </summary>
        private bool esb = false;
        /// <summary>
        /// A plain prefix, not a folder joined with a separator: encrypted parts and saved
        /// InitUpload files are written to tempDir + name. A directory must therefore be passed
        /// with its trailing separator.
        /// </summary>
        private string tempDir = "";

        /// <summary>
        /// Path of the text that LoadDaneAutoryzujace deserializes; only read in the MICRO path.
        /// </summary>
        private string fileNameData = "";

        /// <summary>
        /// Starts as the input path; LoadDoc replaces it with a sanitized base name. That name then
        /// labels the ZIP entry, the encrypted part files and the saved InitUpload copies.
        /// </summary>
        private string jpkDocumentFileName = null;
        private Int64 jpkDocumentFileLength = 0;
        private XmlDocument jpkDocument = null;
        private byte[] jpkDocumentRawData = null;
        private string jpkSchemaVersion = null;
        private string jpkSystemCode = null;
        private string jpkFormCode = null;
        private string jpkFormVariant = null;
        /// <summary>
        /// IV and key are fresh random values for each preparation. The same pair encrypts every
        /// part and, in the MICRO path, the auth data. Only the RSA-encrypted key and the plain IV
        /// go into the InitUpload message.
        /// </summary>
        private byte[] encryptionIV = null;
        private byte[] encryptionKey = null;
        private byte[] encryptedEncryptionKey = null;
        /// <summary>
        /// Base64 SHA-256 of the unparsed file bytes. The signed/unsigned comparisons locate this
        /// value through the SHA-256 HashValue text.
        /// </summary>
        private string jpkDocumentHashBase64 = null;
        /// <summary>
        /// Holds the whole archive. For a single-part upload it becomes that part's PartFileStream;
        /// otherwise SplitZipFile copies it into chunks and disposes it.
        /// </summary>
        private MemoryStream zipDocumentStream = null;
        /// <summary>
        /// Parts in send order. Index starts at 1 on every path that fills this list, which
        /// SendFinishUpload relies on when placing commas.
        /// </summary>
        private List<JPKDocumentPart> jpkDocumentParts = null;
        private DaneAutoryzujace daneAutoryzujace = null;

        private XmlDocument initUploadDocument = null;
        private SignedDocument initUploadSignedDocument = null;
        /// <summary>
        /// Resume flags. initUploadDocumentAlreadyCreated skips preparation and loads
        /// requestedInitUploadFile. initUploadSignedDocumentAlreadyCreated skips signing and loads
        /// requestedInitUploadSignedFile. loadInitUploadSignedDocument makes Upload ask the user
        /// for a signed file and check it against the unsigned one.
        /// </summary>
        private bool initUploadDocumentAlreadyCreated = false;
        private bool initUploadSignedDocumentAlreadyCreated = false;
        private Boolean loadInitUploadSignedDocument = false;
        private string requestedInitUploadFile = null;
        private string requestedInitUploadSignedFile = null;

        /// <summary>
        /// Set from the InitUploadSigned reply, from a duplicate-rejection message, or by the
        /// caller of Status. Reused as ReferenceNumber in FinishUpload and appended to status URLs.
        /// </summary>
        private string jpkReferenceNumber = null;

        /// <summary>
        /// True when the server rejected the InitUpload as already used. SaveOutFile then writes
        /// status duplicate even though isOK is false.
        /// </summary>
        private Boolean sentDuplicate = false;

        /// <summary>
        /// Shared success flag, written by steps on background workers and read on the calling
        /// thread after the wait dialog closes. Pipeline steps check it first, so the first failure
        /// stops the rest of the chain.
        /// </summary>
        private bool isOK = true;

        /// <summary>
        /// Its Output root collects the messages created, signed, sent and received; it is saved to
        /// the caller's output path at the end.
        /// </summary>
        private XmlDocument outputDocument = null;

        /// <summary>
        /// Modal progress dialog and the optional worker that keeps its text updated; both are
        /// replaced on each DoAsync call.
        /// </summary>
        private WaitForm waitForm = null;
        private BackgroundWorker bwWaitForm = null;

        public JPKSend() {
        }

        /// <summary>
        /// Releases the archive stream and asks each part to dispose itself. Both fields are set to
        /// null, so a second call finds nothing left to release.
        /// </summary>
        public void Dispose() {
            if (zipDocumentStream != null) {
                zipDocumentStream.Dispose();
                zipDocumentStream = null;
            }

            if (jpkDocumentParts != null) {
                foreach (JPKDocumentPart jpkDocumentPart in jpkDocumentParts) {
                    jpkDocumentPart.Dispose();
                }

                jpkDocumentParts = null;
            }
        }

        /// <summary>
        /// Queries the processing state of an earlier upload by reference number. The query runs on
        /// a worker behind a modal wait dialog, so the method returns only after it ends. The
        /// Output document is saved whether or not the query succeeded, and a warning box follows
        /// on failure.
        /// </summary>
        public Boolean Status(Boolean useTestURLs, String referenceNumber,
                              String fileNameOut, String systemCode, SignMethod signMethod, bool esb) {
            Log.Add("Status");
            this.esb = esb;
            this.useTestURLs = useTestURLs;
            this.jpkReferenceNumber = referenceNumber;
            this.jpkSystemCode = systemCode;
            this.signMethod = signMethod;

            // A fresh Output root for each call; the status branches append a Status element to
            // it.
            outputDocument = new XmlDocument();
            outputDocument.AppendChild(outputDocument.CreateElement("Output"));

            isOK = true;
            DoAsync("Pobieranie statusu...", 0, delegate(Object sender, DoWorkEventArgs e) {
                // Certificate handling is configured inside the worker before the request is made.
                SetupCertificateValidation();
                GetStatus();
            });

            // outputDocument was just created above, so the output file is written even when the
            // query failed.
            if (outputDocument != null) {
                outputDocument.Save(fileNameOut);
            }

            if (!isOK) {
                Log.Add(errorMessage);
                MessageBox.Show(errorMessage + "\n\nStatus nie mógł być pobrany.", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return isOK;
        }

        /// <summary>
        /// Entry point for sending; a non-empty FileNameToResume may restore parts and InitUpload
        /// files from an earlier run. MICRO confirms first, then runs the whole pipeline, including
        /// building the AuthData document, in one background task. Other methods prepare in the
        /// background, sign on the calling thread (which may open dialogs) and record a resume
        /// entry through PrepareSendRequest. Only then do they confirm and send. Returns the final
        /// isOK.
        /// </summary>
        public bool Upload(Boolean useTestURLs, String fileNameIn, SignMethod signMethod, String FileNameToResume, String fileNameData,
                           String FileNameOut, Boolean _testCert, Boolean _verifyCert, String _TempDir, bool esb) {
            Log.Add("Upload");
            this.esb = esb;
            this.useTestURLs = useTestURLs;
            testCert = _testCert;
            verifyCert = _verifyCert;
            tempDir = _TempDir;
            // Reset so a duplicate flagged by an earlier call on the same instance does not mark
            // this run.
            sentDuplicate = false;
            this.fileNameData = fileNameData;
            this.signMethod = signMethod;
            Log.Add("temp dir: " + tempDir);
            outputDocument = new XmlDocument();
            outputDocument.AppendChild(outputDocument.CreateElement("Output"));

            isOK = true;
            // Raw path. LoadDoc later replaces it with the sanitized base name, unless a resume
            // record supplies the name instead.
            jpkDocumentFileName = fileNameIn;

            // A null or empty resume path means a fresh upload. A resume file that cannot be read,
            // or a Cancel in its question, returns false at once, without writing the output file.
            if (FileNameToResume != null && FileNameToResume != "") {
                Log.Add("sprobuj wczytac plik do wznowienia: "+ FileNameToResume);
                LoadJPKSendRequest(FileNameToResume);
                if (!isOK) {
                    return false;
                }
            }

            if (this.signMethod == SignMethod.MICRO) {
                outputDocument.CreateElement("JPKSendRequest").SetAttribute("jpkDocumentFile", jpkDocumentFileName);

                // Confirmation comes before any file is read in this branch. Answering No leaves
                // isOK false, so every step in the worker returns immediately and only the output
                // file and the failure box result.
                if (isOK) {
                    AskQuestion();
                }

                // Each step consumes fields set by the one before: raw bytes, then hash and
                // archive, then parts, then encrypted files with MD5s, then InitUpload, then the
                // copy with AuthData, then reference number and blob URLs, and finally
                // FinishUpload.
                DoAsync("Wysyłanie dokumentu JPK...", 30, delegate(Object sender, DoWorkEventArgs e) {
                    LoadDoc();
                    CollectJPKInfo();
                    // Auth data is only needed in this branch, because SignInitUploadDocument's
                    // MICRO case encrypts it into the AuthData element.
                    LoadDaneAutoryzujace();

                    SetupCertificateValidation();
                    GenerateEncryptionKey();

                    ComputeHash();

                    CompressAsZip();
                    SplitZipFile();
                    EncryptSplitZipFiles();

                    CreateInitUploadDocument();
                    SignInitUploadDocument();

                    PrepareSendRequest();

                    SendSignedInitialUpload();
                    SendBlobs();

                    SendFinishUpload();
                }, delegate(Object sender, DoWorkEventArgs e) {
                    try {
                        waitForm.KeepUpdatingTextWithTimer("Wysyłanie dokumentu JPK...\n\nCzas trwania: {0}");
                    }
                    catch (ThreadAbortException) {
                    }
                });

                // Writes UploadStatus and saves Output in every outcome of this branch, including
                // a declined confirmation.
                SaveOutFile(FileNameOut);
            }
            else {
                // A resume record that points at an existing InitUpload file is loaded as is. If
                // loading fails, the flag is cleared and the document is rebuilt below from the
                // JPK file.
                if (initUploadDocumentAlreadyCreated) {
                    LoadInitUploadDocument();
                }
                
                if (!initUploadDocumentAlreadyCreated) {
                    // Preparation without signing. A new key and IV are drawn, so part files and
                    // InitUpload copies from an earlier run no longer match and are rewritten
                    // under the same names.
                    DoAsync("Przygotowywanie dokumentu JPK do wysłania...", 0, delegate(Object sender, DoWorkEventArgs e) {
                        SetupCertificateValidation();
                        LoadDoc();
                        CollectJPKInfo();

                        GenerateEncryptionKey();

                        ComputeHash();

                        CompressAsZip();
                        SplitZipFile();
                        EncryptSplitZipFiles();

                        CreateInitUploadDocument();
                    });
                }

                // Reached when the user said a signed copy exists. The loop runs until a file
                // passes the checks, the user gives up on that file, or cancels.
                if (initUploadDocumentAlreadyCreated && loadInitUploadSignedDocument) {
                    initUploadSignedDocumentAlreadyCreated = false;

                    bool ok;
                    do {
                        ok = false;
                        OpenFileDialog openFileDialog = new OpenFileDialog();
                        openFileDialog.Filter = "Dokument XML|*.xml|Wszystkie pliki|*.*";
                        openFileDialog.Title = "Wczytaj podpisany plik metadanych";
                        // The dialog is shown over a temporary maximized, topmost owner form that
                        // is disposed right after.
                        using (Form owner = new Form { WindowState = FormWindowState.Maximized, TopMost = true, TopLevel = true }) {
                            openFileDialog.ShowDialog(owner);
                        }
                        // An empty FileName means the dialog was closed without a choice.
                        if (openFileDialog.FileName != "") {
                            try {
                                XmlDocument signed = new XmlDocument();
                                XmlDocument unsigned = new XmlDocument();

                                Log.Add("Wczytaj " + openFileDialog.FileName);
                                using (XmlTextReader textReader = new XmlTextReader(openFileDialog.FileName)) {
                                    signed.Load(textReader);
                                }
                                // Both documents are canonicalized with C14N and reparsed, so
                                // formatting differences do not make identical content compare
                                // unequal.
                                XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
                                transform.LoadInput(signed);
                                MemoryStream memoryStreamSigned = (MemoryStream)transform.GetOutput();
                                signed.Load(memoryStreamSigned);
                                Log.Add("Wczytaj " + openFileDialog.FileName);
                                XmlDsigC14NTransform transform2 = new XmlDsigC14NTransform();
                                transform2.LoadInput(initUploadDocument);
                                using (MemoryStream memoryStreamUnSigned = (MemoryStream)transform2.GetOutput()) {
                                    unsigned.Load(memoryStreamUnSigned);

                                    string signedAsString = signed.OuterXml;
                                    string unsignedAsString = unsigned.OuterXml;

                                    // Takes the text from the SHA-256 HashValue attribute up to
                                    // the next closing Hash tag, which is the document hash with
                                    // its attributes. If a string lacks the marker, IndexOf gives
                                    // -1 and Substring throws. The catch below logs it, ok stays
                                    // false, and the dialog opens again.
                                    string signedHash = signedAsString.Substring(signedAsString.IndexOf("HashValue algorithm=\"SHA-256\""));
                                    signedHash = signedHash.Substring(0, signedHash.IndexOf("</Hash"));
                                    string unsignedHash = unsignedAsString.Substring(unsignedAsString.IndexOf("HashValue algorithm=\"SHA-256\""));
                                    unsignedHash = unsignedHash.Substring(0, unsignedHash.IndexOf("</Hash"));

                                    // A file is accepted only if it differs from the unsigned
                                    // text, carries a SignedSignatureProperties element name and
                                    // holds the same non-empty document hash. Example: reselecting
                                    // the unsigned InitUpload gives equal strings and is refused.
                                    if (signedAsString != unsignedAsString && signedAsString.Contains("SignedSignatureProperties")
                                        && signedHash != "" && unsignedHash != "" && signedHash == unsignedHash) {
                                        ok = true;
                                        initUploadSignedDocumentAlreadyCreated = true;
                                        requestedInitUploadSignedFile = openFileDialog.FileName;
                                    }
                                    else {
                                        // Answering No ends the loop with
                                        // initUploadSignedDocumentAlreadyCreated false, so the
                                        // code below signs the document again.
                                        if (MessageBox.Show("Wczytany plik nie odpowiada przygotowanemu wcześniej. Czy chcesz ponownie wskazać podpisany plik?\n\nWybranie \"nie\" oznacza ponowne podpisanie pliku JPK", "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                                            DialogResult.No) {
                                            ok = true;
                                            initUploadSignedDocumentAlreadyCreated = false;
                                        }
                                    }
                                }
                            }
                            catch (Exception e) {
                                Log.Add(e, "load");
                            }
                        }
                        else {
                            // No file chosen. Yes repeats the choice, No falls through to signing
                            // anew, and Cancel aborts with isOK false before anything is saved.
                            DialogResult result = MessageBox.Show("Podpisany plik nie został wczytany. Czy chcesz ponownie wskazać podpisany plik?\n\n" +
                                                "Wybranie \"Nie\" oznacza rozpoczęcie procesu podpisywania od początku", "Pytanie", MessageBoxButtons.YesNoCancel,
                                                MessageBoxIcon.Question);
                            if (result == DialogResult.Cancel) {
                                isOK = false;
                                return false;
                            }
                            if (result != DialogResult.Yes) {
                                initUploadSignedDocumentAlreadyCreated = false;
                                break;
                            }
                        }
                    } while (!ok);
                }

                // LoadInitUploadSignedDocument clears the flag on a read failure or non-XML
                // content, so the next check falls back to signing.
                if (initUploadSignedDocumentAlreadyCreated) {
                    LoadInitUploadSignedDocument();
                }

                if (!initUploadSignedDocumentAlreadyCreated) {
                    SignInitUploadDocument();
                }

                // Runs even when isOK is false, so Output records where the parts and InitUpload
                // files are, whatever happens next.
                PrepareSendRequest();

                // Failure here means preparation or signing failed or was cancelled. The status is
                // recorded as not signed and nothing is sent.
                if (!isOK) {
                    if (outputDocument != null) {
                        XmlElement uploadStatus = outputDocument.CreateElement("UploadStatus");
                        uploadStatus.SetAttribute("status", "not signed");
                        outputDocument.FirstChild.AppendChild(uploadStatus);
                        outputDocument.Save(FileNameOut);
                    }

                    Log.Add(errorMessage);
                    String msg = errorMessage ?? "";
                    if (!String.IsNullOrEmpty(errorMessage)) {
                        msg += "\n\n";
                    }
                    msg += "Dokument nie został podpisany i nie zostanie wysłany.";
                    MessageBox.Show(msg, "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else {
                    if (isOK) {
                        AskQuestion();
                    }

                    // Send-only worker. SendBlobs needs the reference number and URLs that
                    // SendSignedInitialUpload stores, and FinishUpload needs the blob names both
                    // of them set.
                    DoAsync("Wysyłanie dokumentu JPK...", 30, delegate(Object sender, DoWorkEventArgs e) {
                        SendSignedInitialUpload();
                        SendBlobs();
                        SendFinishUpload();
                    }, delegate(Object sender, DoWorkEventArgs e) {
                        try {
                            waitForm.KeepUpdatingTextWithTimer("Wysyłanie dokumentu JPK...\n\nCzas trwania: {0}");
                        }
                        catch (ThreadAbortException) {
                        }
                    });

                    // Reached only after PrepareSendRequest, so Output holds both the resume
                    // record and the final status.
                    SaveOutFile(FileNameOut);
                }
            }

            return isOK;
        }

        /// <summary>
        /// Adds an outer JPKSendRequest element wrapping an inner one. The inner element's
        /// attributes and jpkDocumentPart children use the names LoadJPKSendRequest reads back.
        /// Saving the InitUpload and signed copies here is what makes them available to a later
        /// resume.
        /// </summary>
        private void PrepareSendRequest() {
            if (outputDocument != null) {
                XmlElement sendRequest = outputDocument.CreateElement("JPKSendRequest");
                XmlElement innerSendRequest = outputDocument.CreateElement("JPKSendRequest");
                innerSendRequest.SetAttribute("jpkDocumentFile", jpkDocumentFileName);

                if (initUploadDocument != null) {
                    // Example: tempDir "out/" and name "JPK.xml" give out/JPK.xml_InitUpload.xml.
                    string initUploadFileName = tempDir + jpkDocumentFileName + "_InitUpload.xml";
                    initUploadDocument.Save(initUploadFileName);
                    innerSendRequest.SetAttribute("initUploadFile", initUploadFileName);
                }
                if (initUploadSignedDocument != null) {
                    string initUploadSignedFileName = tempDir + jpkDocumentFileName + "_InitUploadSigned.xml";
                    initUploadSignedDocument.Save(initUploadSignedFileName);
                    innerSendRequest.SetAttribute("initUploadSignedFile", initUploadSignedFileName);
                }

                if (jpkDocumentParts != null) {
                    for (Int32 i = 0; i < jpkDocumentParts.Count; i++) {
                        XmlElement documentPart = outputDocument.CreateElement("jpkDocumentPart");
                        documentPart.SetAttribute("encryptedFileName", jpkDocumentParts[i].EncryptedFileName);
                        documentPart.SetAttribute("encryptedFilePath", jpkDocumentParts[i].EncryptedFilePath);
                        documentPart.SetAttribute("encryptedContentLength", string.Format("{0}", jpkDocumentParts[i].EncryptedContentLength));
                        documentPart.SetAttribute("encryptedMd5ChecksumBase64", jpkDocumentParts[i].EncryptedMd5ChecksumBase64);
                        innerSendRequest.AppendChild(documentPart);
                    }
                }

                sendRequest.AppendChild(innerSendRequest);
                outputDocument.FirstChild.AppendChild(sendRequest);
            }
        }

        /// <summary>
        /// Records the final UploadStatus. A duplicate wins over error even though a duplicate
        /// leaves isOK false; otherwise the status is ok or error. The reference number is written
        /// whenever one is known, including one parsed from a duplicate message.
        /// </summary>
        private void SaveOutFile(String fileNameOut) {
            if (outputDocument != null) {
                XmlElement uploadStatus = outputDocument.CreateElement("UploadStatus");
                uploadStatus.SetAttribute("status", sentDuplicate ? "duplicate" : isOK ? "ok" : "error");
                if (jpkReferenceNumber != null) {
                    uploadStatus.SetAttribute("referenceNumber", jpkReferenceNumber);
                }
                if (!isOK) {
                    uploadStatus.SetAttribute("error", errorMessage);
                }
                outputDocument.FirstChild.AppendChild(uploadStatus);
                outputDocument.Save(fileNameOut);
            }

            // When errorMessage is empty, as after declining in AskQuestion, the box shows only
            // the closing sentence.
            if (!isOK) {
                Log.Add(errorMessage);
                String msg = errorMessage ?? "";
                if (!String.IsNullOrEmpty(errorMessage)) {
                    msg += "\n\n";
                }
                msg += "Dokument nie zostanie wysłany.";
                MessageBox.Show(msg, "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reference number from the last InitUpload reply or duplicate message, or the one given
        /// to Status; null if none was obtained.
        /// </summary>
        public String GetReferenceNumber() {
            return jpkReferenceNumber;
        }

        public Boolean GetIsOk() {
            return isOK;
        }

        /// <summary>
        /// Reads a resume record: a root named JPKSendRequest with jpkDocumentFile, initUploadFile
        /// and initUploadSignedFile attributes and jpkDocumentPart children. A part is kept only if
        /// all four of its attributes exist and its encrypted file is still on disk. Resuming needs
        /// the JPK name, at least one part and an existing InitUpload file. The user then chooses
        /// whether to reuse what was found.
        /// </summary>
        private void LoadJPKSendRequest(String FileNameToResume) {
            if (!isOK) {
                return;
            }

            Log.Add("Wczytaj (jpksendrequest) "+ FileNameToResume);
            jpkDocument = new XmlDocument();
            try {
                using (XmlTextReader textReader = new XmlTextReader(FileNameToResume)) {
                    jpkDocument.Load(textReader);
                }
            } catch (Exception e) {
                Log.Add(e, "jpk send request");
                errorMessage = "Problem w czasie wczytywania dokumentu JPK.";
                isOK = false;
            }

            Log.Add("Wczytano " + FileNameToResume);
            // After a failed load the document is empty, root is null and nothing below runs; isOK
            // is already false.
            var root = jpkDocument.DocumentElement;
            if (root != null && root.Name == "JPKSendRequest") {
                var jpkDocumentFileAttr = root.Attributes["jpkDocumentFile"];
                var initUploadFileAttr = root.Attributes["initUploadFile"];
                var initUploadSignedFileAttr = root.Attributes["initUploadSignedFile"];
                var documentPartAttrList = new List<JPKDocumentPart>();
                var brakujacaCzesc = false;

                for (XmlNode x = root.FirstChild; x != null; x = x.NextSibling) {
                    if (x.Name == "jpkDocumentPart") {
                        if (x.Attributes["encryptedFileName"] != null && x.Attributes["encryptedFilePath"] != null &&
                            x.Attributes["encryptedContentLength"] != null && x.Attributes["encryptedMd5ChecksumBase64"] != null) {
                            var encryptedFilePath = x.Attributes["encryptedFilePath"].InnerText;
                            if (File.Exists(encryptedFilePath)) {
                                // This Index is temporary and 0-based. The list copied into
                                // jpkDocumentParts below renumbers from 1.
                                documentPartAttrList.Add(new JPKDocumentPart {
                                    Index = documentPartAttrList.Count,
                                    EncryptedFileName = x.Attributes["encryptedFileName"].InnerText,
                                    EncryptedFilePath = encryptedFilePath,
                                    EncryptedContentLength = Convert.ToInt64(x.Attributes["encryptedContentLength"].InnerText),
                                    EncryptedMd5ChecksumBase64 = x.Attributes["encryptedMd5ChecksumBase64"].InnerText
                                });
                            }
                            else {
                                Log.Add("brak czesci");
                                brakujacaCzesc = true;
                            }
                        }
                        else {
                            brakujacaCzesc = true;
                        }
                    }
                }

                // Parts are kept only as a complete set, since the InitUpload lists every part
                // with its MD5.
                if (brakujacaCzesc) {
                    documentPartAttrList.Clear();
                }

                if (initUploadFileAttr != null && !File.Exists(initUploadFileAttr.InnerText)) {
                    Log.Add("brak init upload");
                    initUploadFileAttr = null;
                }

                if (initUploadSignedFileAttr != null && !File.Exists(initUploadSignedFileAttr.InnerText)) {
                    Log.Add("brak init upload signed");
                    initUploadSignedFileAttr = null;
                }

                if (jpkDocumentFileAttr != null && documentPartAttrList.Count > 0 && initUploadFileAttr != null) {
                    var wczytaj = false;
                    // A signed copy exists on disk. Yes reuses it without signing. No leaves every
                    // flag unset, so Upload prepares everything from the JPK file again.
                    if (initUploadSignedFileAttr != null) {
                        var statusWyboru =
                            MessageBox.Show(
                                "Plik został już wcześniej podpisany i przygotowany do wysyłki. Czy chcesz ponowić wysyłkę korzystając z tego pliku?",
                                "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (statusWyboru == DialogResult.Yes) {
                            wczytaj = true;
                            requestedInitUploadSignedFile = initUploadSignedFileAttr.InnerText;
                            initUploadSignedDocumentAlreadyCreated = true;
                        }
                    }
                    else {
                        DialogResult result;
                        // Only an unsigned InitUpload exists. Yes reuses it and makes Upload ask
                        // for the signed file; No prepares everything again; Cancel ends the
                        // upload.
                        switch (result = MessageBox.Show("Plik został już wcześniej przygotowany do podpisu. Jeśli podpisałeś plik, to czy chciałbyś go wczytać?\n\n" +
                                                         "Wybranie \"Nie\" oznacza ponowne podpisanie pliku JPK", "Pytanie", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question)) {
                            case DialogResult.No:
                                break;
                            case DialogResult.Yes:
                                wczytaj = true;
                                loadInitUploadSignedDocument = true;
                                break;
                            case DialogResult.Cancel:
                                isOK = false;
                                return;
                        }
                    }

                    // When restoring, the JPK name comes from the record, not from the caller's
                    // input path.
                    if (wczytaj) {
                        jpkDocumentFileName = jpkDocumentFileAttr.InnerText;
                        requestedInitUploadFile = initUploadFileAttr.InnerText;
                        initUploadDocumentAlreadyCreated = true;

                        jpkDocumentParts = new List<JPKDocumentPart>();
                        for (int i = 0; i < documentPartAttrList.Count; i++) {
                            jpkDocumentParts.Add(new JPKDocumentPart {
                                Index = i + 1,
                                EncryptedFileName = documentPartAttrList[i].EncryptedFileName,
                                EncryptedFilePath = documentPartAttrList[i].EncryptedFilePath,
                                EncryptedContentLength = documentPartAttrList[i].EncryptedContentLength,
                                EncryptedMd5ChecksumBase64 = documentPartAttrList[i].EncryptedMd5ChecksumBase64,
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the JPK for CollectJPKInfo, then keeps the unparsed bytes for hashing and
        /// zipping, so hash, length and ZIP entry all describe the file exactly as stored. The raw
        /// bytes are read even after a parse failure; later steps then skip because isOK is false.
        /// </summary>
        private void LoadDoc() {
            if (!isOK) {
                return;
            }

            Log.Add("Wczytaj " + jpkDocumentFileName);
            jpkDocument = new XmlDocument();
            try {
                using (XmlTextReader textReader = new XmlTextReader(jpkDocumentFileName)) {
                    jpkDocument.Load(textReader);
                }
            }
            catch (Exception e) {
                Log.Add(e, "load doc");
                errorMessage = "Problem w czasie wczytywania dokumentu JPK. Plik JPK może zawierać nieprawidłowe dane.";
                isOK = false;
            }

            Log.Add("Wczytano " + jpkDocumentFileName);
            jpkDocumentRawData = File.ReadAllBytes(jpkDocumentFileName);
            Log.Add("o dlugosci " + jpkDocumentRawData.Length);
            jpkDocumentFileLength = jpkDocumentRawData.Length;

            // Keeps only the last path segment and replaces every character other than ASCII
            // letters, digits, '.', '-' and '_' with '_'. Example: a path ending in /JPK ąę.xml
            // becomes JPK___.xml.
            string s = "";
            for (int i = 0; i < jpkDocumentFileName.Length; i++) {
                char c = jpkDocumentFileName[i];
                if (c == '\\' || c == '/') {
                    s = "";
                }
                else {
                    if (!((c >= 'a' && c <= 'z') ||
                          (c >= 'A' && c <= 'Z') ||
                          (c >= '0' && c <= '9') ||
                          (c == '.' || c == '-' || c == '_'))) {
                        c = '_';
                    }
                    s += c;
                }
            }

            jpkDocumentFileName = s;
        }

        /// <summary>
        /// Deserializes DaneAutoryzujace from the text in fileNameData. A null result is turned
        /// into an exception, so both cases set the same error.
        /// </summary>
        private void LoadDaneAutoryzujace() {
            if (!isOK) {
                return;
            }

            Log.Add("Wczytaj " + fileNameData);
            try {
                daneAutoryzujace = Serializer.Deserialize<DaneAutoryzujace>(File.ReadAllText(fileNameData));
                if (daneAutoryzujace == null) {
                    throw new Exception("Brak danych autoryzacyjnych");
                }
            } catch (Exception e) {
                Log.Add(e, "load daneautoryzujace");
                errorMessage = "Wystąpił problem w trakcie wczytywania danych autoryzacyjnych.";
                isOK = false;
            }

            Log.Add("Wczytano " + fileNameData);
        }

        /// <summary>
        /// Only test endpoints call SslBehavior.AcceptInvalidSsl; production leaves the handling
        /// unchanged here.
        /// </summary>
        private void SetupCertificateValidation() {
            if (useTestURLs) {
                Log.Add("Ignoruj certyfikaty testowe");
                SslBehavior.AcceptInvalidSsl();
            }
        }

        /// <summary>
        /// Looks for the header among the root's direct children, matching on qualified or local
        /// name so any prefix works. It reads the form code with its wersjaSchemy and kodSystemowy
        /// attributes, plus WariantFormularza. isOK doubles as the loop's found flag: it is set
        /// false first and true once both values are seen.
        /// </summary>
        private void CollectJPKInfo() {
            if (!isOK) {
                return;
            }

            try {
                XmlNode node = jpkDocument.DocumentElement.FirstChild;
                // From here on, isOK means found; if it is still false at the end, that becomes
                // the not-found error.
                isOK = false;

                while (!isOK && node != null) {
                    // JPK
                    if (node.Name == "Naglowek" || node.LocalName == "Naglowek" || node.Name == "tns:Naglowek") {
                        XmlNode node2 = node.FirstChild;

                        var formCodeFound = false;
                        var formVariantFound = false;

                        while (!isOK && node2 != null) {
                            if (node2.Name == "KodFormularza" || node2.LocalName == "KodFormularza" || node2.Name == "tns:KodFormularza") {
                                jpkFormCode = node2.InnerText;
                                jpkSchemaVersion = ((XmlElement)node2).GetAttribute("wersjaSchemy");
                                jpkSystemCode = ((XmlElement)node2).GetAttribute("kodSystemowy");

                                Log.Add(" jpkFormCode = " + jpkFormCode);
                                Log.Add(" jpkSchemaVersion = " + jpkSchemaVersion);
                                Log.Add(" jpkSystemCode = " + jpkSystemCode);
                                formCodeFound = true;
                            }

                            if (node2.Name == "WariantFormularza" || node2.LocalName == "WariantFormularza" || node2.Name == "tns:WariantFormularza") {
                                jpkFormVariant = node2.InnerText;
                                Log.Add(" jpkFormVariant = " + jpkFormVariant);
                                formVariantFound = true;
                            }
                            if (formCodeFound & formVariantFound) {
                                Log.Add("Wystarczy.");
                                isOK = true;
                            }

                            node2 = node2.NextSibling;
                        }

                        // GetAttribute returns an empty string for a missing attribute, so a
                        // header without kodSystemowy gets a composed code. Example: KodFormularza
                        // JPK_VAT with variant 3 gives "JPK_VAT (3)".
                        if (jpkSystemCode == "") {
                            jpkSystemCode = jpkFormCode + " (" + jpkFormVariant + ")";
                        }

                        // A missing wersjaSchemy or form code clears isOK again. The outer loop
                        // then keeps scanning later siblings and, finding nothing, reports the
                        // not-found error.
                        if (jpkFormCode == "" || jpkSchemaVersion == "" || jpkSystemCode == "") {  // lub kodsystemowy == ""
                            Log.Add("Brakujące elementy opisujące kod formularza JPK.");
                            isOK = false;
                        }
                    }

                    node = node.NextSibling;
                }

                if (!isOK) {
                    Log.Add("Nie znaleziono elementu opisującego kod formularza JPK.");
                    errorMessage = "Nie znaleziono elementu opisującego kod formularza JPK.";
                    isOK = false;
                }
            }
            catch (Exception e) {
                Log.Add(e, "collect jpk info");
                isOK = false;
            }
        }

        /// <summary>
        /// Draws a 16-byte IV and a 32-byte key from the cryptographic RNG. The key is encrypted
        /// with the RSA public key of the certificate that JpkCertificateSelector picks for the
        /// environment and current time. The false argument selects PKCS#1 v1.5 padding, matching
        /// the padding declared in the EncryptionKey element.
        /// </summary>
        private void GenerateEncryptionKey() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Stwórz klucz szyfrujący");
                RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();

                Log.Add("Stwórz IV");
                encryptionIV = new byte[16];
                rnd.GetBytes(encryptionIV);

                Log.Add("Stwórz klucz");
                encryptionKey = new byte[32];
                rnd.GetBytes(encryptionKey);

                Log.Add("Zaszyfruj klucz przy pomocy klucza MF");
                if (useTestURLs) {
                    Log.Add(" - korzystaj z testowego");
                } else {
                    Log.Add(" - korzystaj z produkcyjnego");
                }
                X509Certificate2 certificate = JpkCertificateSelector.GetCertificate(useTestURLs, DateTime.Now);
                // The cast requires the certificate key to come back as RSACryptoServiceProvider;
                // any other key type throws and lands in the catch.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
                encryptedEncryptionKey = rsa.Encrypt(encryptionKey, false);

                Log.Add("Stworzono klucz szyfrujący");
            }
            catch (Exception e) {
                Log.Add(e,"encryption key");
                errorMessage = "Problem podczas tworzenia klucza szyfrującego.";
                isOK = false;
            }
        }

        /// <summary>
        /// Hashes the raw bytes rather than the parsed XML. A SHA-256 digest is 32 bytes, which
        /// gives a 44-character Base64 string.
        /// </summary>
        private void ComputeHash() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Policz hash dla dokumentu JPK");
                SHA256 sha256 = SHA256.Create();
                byte[] hash = sha256.ComputeHash(jpkDocumentRawData);
                jpkDocumentHashBase64 = Convert.ToBase64String(hash);

                Log.Add("Policzono hash dla dokumentu JPK i zapamiętano w postaci B64");
            }
            catch (Exception e) {
                Log.Add(e,"compute hash");
                errorMessage = "Nie udało się przygotować dokumentu JPK.";
                isOK = false;
            }
        }

        /// <summary>
        /// Builds a single-entry archive in memory with the DotNetZip ZipFile, naming the entry
        /// with the sanitized file name. Later readers seek the stream to 0 before using it.
        /// </summary>
        private void CompressAsZip() {
            if (!isOK) {
                return;
            }

            isOK = true;
            try {
                Log.Add("Skompresuj plik JPK");
                zipDocumentStream = new MemoryStream();

                using (ZipFile ionicZip = new ZipFile()) {
                    ionicZip.AddEntry(jpkDocumentFileName, jpkDocumentRawData);
                    ionicZip.Save(zipDocumentStream);
                }

                Log.Add("Skompresowano JPK");
            }
            catch (Exception e) {
                isOK = false;
                Log.Add(e, "compress");
                errorMessage = "Problem podczas kompresji dokumentu JPK do zip";
            }
        }

        /// <summary>
        /// A small archive becomes one part that reuses zipDocumentStream itself. Larger archives
        /// are cut into consecutive MAX_PART_SIZE chunks, the last one shorter. Example: a 150 MiB
        /// archive gives parts 1, 2 and 3 of 60, 60 and 30 MiB.
        /// </summary>
        private void SplitZipFile() {
            if (!isOK) {
                return;
            }

            try {
                jpkDocumentParts = new List<JPKDocumentPart>();

                Log.Add("Sprawdź rozmiar dokumentu");
                if (zipDocumentStream.Length <= MAX_PART_SIZE) {
                    Log.Add("Nie ma potrzeby dzielenia");
                    jpkDocumentParts.Add(new JPKDocumentPart {
                        Index = 1,
                        PartFileStream = zipDocumentStream,
                    });
                }
                else {
                    Log.Add("Konieczne jest dzielenie");
                    Byte[] buffer = new byte[MAX_PART_SIZE];
                    zipDocumentStream.Seek(0, SeekOrigin.Begin);
                    // The archive stream is disposed once copied. The field keeps the disposed
                    // reference, and Dispose later disposes it again.
                    using (Stream stream = zipDocumentStream) {
                        int n = 1;
                        while (stream.Position < stream.Length) {
                            int r = 0;
                            // Read may return fewer bytes than requested, so this loop fills the
                            // buffer until it is full or the stream ends.
                            while (r < MAX_PART_SIZE) {
                                int read = stream.Read(buffer, r, MAX_PART_SIZE - r);
                                if (read == 0) {
                                    break;
                                }
                                r += read;
                            }

                            MemoryStream memoryStream = new MemoryStream(r);
                            memoryStream.Write(buffer, 0, r);

                            jpkDocumentParts.Add(new JPKDocumentPart {
                                Index = n,
                                PartFileStream = memoryStream,
                            });

                            n++;
                        }

                        Log.Add(string.Format("Podzielono na {0} części", n - 1));
                    }
                }

                Log.Add("Podział zakończony");
            }
            catch (Exception e) {
                Log.Add(e,"split");
                errorMessage = "Problem podczas podziału dokumentu zip.";
                isOK = false;
            }
        }

        /// <summary>
        /// Encrypts each part with AES-256 in CBC mode with PKCS7 padding, using the shared key and
        /// IV. Each result is written to tempDir + name + ".zip.AES." + index, and its length and
        /// Base64 MD5 are recorded for InitUpload and the upload headers. Each part's plain stream
        /// is disposed after use.
        /// </summary>
        private void EncryptSplitZipFiles() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Przygotuj szyfrowanie");
                RijndaelManaged aes = new RijndaelManaged();

                aes.BlockSize = 128;
                aes.KeySize = 256;
                aes.IV = encryptionIV;
                aes.Key = encryptionKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // One buffer sized for the largest part is reused for every part; only its first r
                // bytes are encrypted.
                Byte[] buffer = new byte[MAX_PART_SIZE];

                Log.Add("Wczytaj pliki i zaszyfruj");
                foreach (JPKDocumentPart part in jpkDocumentParts) {
                    Log.Add("Wczytuję część"+part.Index);
                    part.PartFileStream.Seek(0, SeekOrigin.Begin);
                    using (Stream stream = part.PartFileStream) {
                        // read into buffer
                        Log.Add("Wczytaj do bufora");
                        int r = 0;
                        while (r < MAX_PART_SIZE) {
                            int read = stream.Read(buffer, r, MAX_PART_SIZE - r);
                            if (read == 0) {
                                break;
                            }
                            r += read;
                        }

                        // encrypt
                        Log.Add("Zaszyfruj");
                        Byte[] encryptedBuffer;
                        using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                            // PKCS7 always adds 1 to 16 bytes, rounding up to the next multiple of
                            // 16. Example: a full part of 62,914,560 bytes encrypts to 62,914,576.
                            encryptedBuffer = encryptor.TransformFinalBlock(buffer, 0, r);
                        }

                        // save out
                        Log.Add("Zapisz rezultat");
                        // Example: JPK.xml as part 2 becomes JPK.xml.zip.AES.2.
                        // ProcessSendSignedInitialUploadResponse matches reply entries to parts by
                        // this name.
                        string encryptedFileName = jpkDocumentFileName + ".zip.AES." + part.Index;
                        Log.Add(string.Format("Zapisz jako {0} (rozmiar: {1})", encryptedFileName, encryptedBuffer.Length));

                        part.EncryptedFileName = encryptedFileName;
                        part.EncryptedFilePath = tempDir + encryptedFileName;

                        using (Stream encryptedStream = File.Create(part.EncryptedFilePath)) {
                            encryptedStream.Write(encryptedBuffer, 0, encryptedBuffer.Length);
                        }

                        part.EncryptedContentLength = encryptedBuffer.Length;
                        // The MD5 covers the encrypted bytes, because those are what SendBlobs
                        // uploads with the Content-MD5 header.
                        using (MD5 md5 = MD5.Create()) {
                            part.EncryptedMd5ChecksumBase64 = Convert.ToBase64String(md5.ComputeHash(encryptedBuffer));
                        }
                    }
                }
            }
            catch (Exception e) {
                Log.Add(e, "encrypt");
                errorMessage = "Nie udało się zaszyfrować dokumentu JPK.";
                isOK = false;
            }
        }

        /// <summary>
        /// Encrypts the UTF-8 XML form of DaneAutoryzujace with the same AES key and IV as the
        /// parts and returns Base64. GenerateEncryptionKey must have run first. On failure it
        /// returns null and clears isOK.
        /// </summary>
        private string EncryptAuthData(DaneAutoryzujace daneAutoryzujace) {
            if (!isOK) {
                return null;
            }

            try {
                Log.Add("Przygotuj szyfrowanie");
                RijndaelManaged aes = new RijndaelManaged();

                aes.BlockSize = 128;
                aes.KeySize = 256;
                aes.IV = encryptionIV;
                aes.Key = encryptionKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // read into buffer
                String xmlAuthData = daneAutoryzujace.ToXml();
                Byte[] buffer = Encoding.UTF8.GetBytes(xmlAuthData);

                // encrypt
                Log.Add("Zaszyfruj");
                Byte[] encryptedBuffer;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    encryptedBuffer = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                }

                return Convert.ToBase64String(encryptedBuffer);
            }
            catch (Exception e) {
                Log.Add(e, "encryptAuthData");
                errorMessage = "Nie udało się zaszyfrować danych autoryzujących.";
                isOK = false;
                return null;
            }
        }

        /// <summary>
        /// Loads requestedInitUploadFile. The flag is cleared first and set again only on success,
        /// so Upload rebuilds the document when the file cannot be read. isOK is left untouched on
        /// failure.
        /// </summary>
        private void LoadInitUploadDocument() {
            if (!isOK) {
                return;
            }

            try {
                initUploadDocumentAlreadyCreated = false;
                initUploadDocument = new XmlDocument();
                using (XmlTextReader textReader = new XmlTextReader(requestedInitUploadFile)) {
                    initUploadDocument.Load(textReader);
                }

                initUploadDocumentAlreadyCreated = true;
            }
            catch (Exception e) {
                Log.Add(e, "load init upload");
            }
        }

        /// <summary>
        /// Builds the InitUpload message: document type, version, encrypted key, and one Document
        /// with form code, sanitized file name, raw length and SHA-256. It then adds the packaging
        /// and AES settings with the IV, and a FileSignature per encrypted part. It relies on
        /// CollectJPKInfo, GenerateEncryptionKey, ComputeHash and EncryptSplitZipFiles having
        /// filled their fields.
        /// </summary>
        private void CreateInitUploadDocument() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Stworz InitUpload");
                initUploadDocument = new XmlDocument();
                XmlElement root = initUploadDocument.CreateElement("InitUpload");
                initUploadDocument.AppendChild(root);
                // Set as a plain attribute. The elements, created without a namespace, only take
                // it on after the serialize-and-reparse step at the end.
                root.SetAttribute("xmlns", "http://e-dokumenty.mf.gov.pl");

                XmlElement documentType = initUploadDocument.CreateElement("DocumentType");
                // Only the exact form code "JPK_VAT" gives document type JPK; every other code
                // gives JPKAH.
                if (jpkFormCode == "JPK_VAT")
                    documentType.InnerText = "JPK";
                else
                    documentType.InnerText = "JPKAH";
                root.AppendChild(documentType);

                XmlElement version = initUploadDocument.CreateElement("Version");
                version.InnerText = "01.02.01.20160617";
                root.AppendChild(version);

                XmlElement encryptionKey = initUploadDocument.CreateElement("EncryptionKey");
                encryptionKey.SetAttribute("algorithm", "RSA");
                encryptionKey.SetAttribute("encoding", "Base64");
                encryptionKey.SetAttribute("mode", "ECB");
                encryptionKey.SetAttribute("padding", "PKCS#1");
                encryptionKey.InnerText = Convert.ToBase64String(encryptedEncryptionKey);
                root.AppendChild(encryptionKey);

                XmlElement documentList = initUploadDocument.CreateElement("DocumentList");
                root.AppendChild(documentList);

                XmlElement document = initUploadDocument.CreateElement("Document");
                documentList.AppendChild(document);

                XmlElement formCode = initUploadDocument.CreateElement("FormCode");
                formCode.SetAttribute("schemaVersion", jpkSchemaVersion);
                formCode.SetAttribute("systemCode", jpkSystemCode);
                formCode.InnerText = jpkFormCode;             
                document.AppendChild(formCode);

                XmlElement fileName = initUploadDocument.CreateElement("FileName");
                fileName.InnerText = jpkDocumentFileName;
                document.AppendChild(fileName);

                XmlElement contentLength = initUploadDocument.CreateElement("ContentLength");
                // Length of the raw JPK file, not of the archive or the encrypted parts.
                contentLength.InnerText = "" + jpkDocumentFileLength;
                document.AppendChild(contentLength);

                XmlElement hashValue = initUploadDocument.CreateElement("HashValue");
                hashValue.SetAttribute("algorithm", "SHA-256");
                hashValue.SetAttribute("encoding", "Base64");
                hashValue.InnerText = jpkDocumentHashBase64;
                document.AppendChild(hashValue);

                XmlElement fileSignatureList = initUploadDocument.CreateElement("FileSignatureList");
                // Number of encrypted parts. Each part gets a FileSignature below whose
                // OrdinalNumber is its Index.
                fileSignatureList.SetAttribute("filesNumber", "" + jpkDocumentParts.Count);
                document.AppendChild(fileSignatureList);

                XmlElement packaging = initUploadDocument.CreateElement("Packaging");
                fileSignatureList.AppendChild(packaging);

                XmlElement splitZip = initUploadDocument.CreateElement("SplitZip");
                splitZip.SetAttribute("mode", "zip");
                splitZip.SetAttribute("type", "split");
                packaging.AppendChild(splitZip);

                XmlElement encryption = initUploadDocument.CreateElement("Encryption");
                fileSignatureList.AppendChild(encryption);

                XmlElement aes = initUploadDocument.CreateElement("AES");
                aes.SetAttribute("block", "16");
                aes.SetAttribute("mode", "CBC");
                aes.SetAttribute("padding", "PKCS#7");
                aes.SetAttribute("size", "256");
                encryption.AppendChild(aes);

                XmlElement iv = initUploadDocument.CreateElement("IV");
                iv.SetAttribute("bytes", "16");
                iv.SetAttribute("encoding", "Base64");
                iv.InnerText = Convert.ToBase64String(encryptionIV);
                aes.AppendChild(iv);
                
                foreach (JPKDocumentPart part in jpkDocumentParts) {
                    XmlElement fileSignature = initUploadDocument.CreateElement("FileSignature");
                    fileSignatureList.AppendChild(fileSignature);

                    XmlElement ordinalNumber = initUploadDocument.CreateElement("OrdinalNumber");
                    ordinalNumber.InnerText = "" + part.Index;
                    fileSignature.AppendChild(ordinalNumber);

                    XmlElement partFileName = initUploadDocument.CreateElement("FileName");
                    partFileName.InnerText = part.EncryptedFileName;
                    fileSignature.AppendChild(partFileName);

                    XmlElement partContentLength = initUploadDocument.CreateElement("ContentLength");
                    partContentLength.InnerText = "" + part.EncryptedContentLength;
                    fileSignature.AppendChild(partContentLength);

                    XmlElement partHashValue = initUploadDocument.CreateElement("HashValue");
                    partHashValue.SetAttribute("algorithm", "MD5");
                    partHashValue.SetAttribute("encoding", "Base64");
                    partHashValue.InnerText = part.EncryptedMd5ChecksumBase64 ?? "";
                    fileSignature.AppendChild(partHashValue);
                }
                
                // Reparsing the text turns the xmlns attribute into the real namespace of every
                // element, which the MICRO branch's tns:InitUpload lookup needs.
                string xmlStr = initUploadDocument.OuterXml;

                initUploadDocument = new XmlDocument();
                initUploadDocument.LoadXml(xmlStr);

                if (outputDocument != null) {
                    // FirstChild is the InitUpload root, since the reparsed text has no
                    // declaration.
                    XmlElement createdInitUpload = (XmlElement)outputDocument.ImportNode(initUploadDocument.FirstChild, true);
                    XmlElement createdInitUploadMessage = outputDocument.CreateElement("CreatedInitUploadMessage");
                    createdInitUploadMessage.AppendChild(createdInitUpload);
                    outputDocument.FirstChild.AppendChild(createdInitUploadMessage);
                }
            }
            catch (Exception e) {
                Log.Add(e,"create init upload");
                errorMessage = "Problem podczas tworzenia wiadomości inicjującej transmisję.";
                isOK = false;
            }
        }

        /// <summary>
        /// Wraps the chosen signed file's bytes in a SignedDocument and requires them to be XML.
        /// Any failure only clears the flag and leaves isOK set, so Upload signs again.
        /// </summary>
        private void LoadInitUploadSignedDocument() {
            if (!isOK) {
                return;
            }

            try {
                initUploadSignedDocumentAlreadyCreated = false;
                initUploadSignedDocument = new SignedDocument(File.ReadAllBytes(requestedInitUploadSignedFile));
                initUploadSignedDocument.MustBeXml();
                initUploadSignedDocumentAlreadyCreated = true;
            }
            catch (Exception e) {
                Log.Add(e, "load init upload signed");
            }
        }

        /// <summary>
        /// Produces initUploadSignedDocument by the chosen method, repeating while powtarzaj is
        /// set. That happens only when a result fails the checks and the user chooses again.
        /// EXTERNAL takes the bytes from ExternalSignData, MICRO builds the document without
        /// calling the signer, and other methods call Sign.SignDocument. On success the signed root
        /// is copied into Output.
        /// </summary>
        private void SignInitUploadDocument() {
            if (!isOK) {
                return;
            }

            Log.Add("Podpisz InitUpload");
            Sign signJpk = new Sign();

            // SHA-256 is forced whenever IsWindows7Max reports false for the running system.
            if (!ExtUtils.Extensions.IsWindows7Max(Environment.OSVersion)) {
                signJpk.ForceSigningWithSHA256 = true;
            }

            Boolean powtarzaj;
            do {
                try {
                    signJpk.SetContent(initUploadDocument);

                    // The bytes that LoadDocumentSignedWithExternal places in externalSignData are
                    // wrapped in a SignedDocument before externalSignData is disposed.
                    if (signMethod == SignMethod.EXTERNAL) {
                        using (ExternalSignData externalSignData = new ExternalSignData()) {
                            signJpk.LoadDocumentSignedWithExternal(externalSignData);
                            initUploadSignedDocument = new SignedDocument(externalSignData.SignedDocumentRaw);
                        }
                    }
                    else if (signMethod == SignMethod.MICRO) {
                        // Works on a copy, so initUploadDocument stays as created. The copy gets
                        // an AuthData element in the same namespace, holding the Base64 output of
                        // EncryptAuthData.
                        XmlDocument doc = new XmlDocument();
                        doc.InnerXml = initUploadDocument.InnerXml;

                        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                        ns.AddNamespace("tns", "http://e-dokumenty.mf.gov.pl");

                        // The //tns:InitUpload lookup depends on the reparsed namespace. If it
                        // finds nothing, break leaves the do-while with isOK false.
                        var initUpload = doc.SelectSingleNode("//tns:InitUpload", ns);
                        if (initUpload == null) {
                            errorMessage = "Nie udało się podpisać wiadomości inicjującej transmisję danymi - brak InitUpload.";
                            isOK = false;
                            break;
                        }

                        XmlElement authData = doc.CreateElement("AuthData", "http://e-dokumenty.mf.gov.pl");
                        authData.InnerText = EncryptAuthData(daneAutoryzujace);
                        initUpload.AppendChild(authData);

                        initUploadSignedDocument = new SignedDocument(doc);
                    }
                    else {
                        // A test certificate is loaded only when testCert is set. Loading errors
                        // are logged and null is passed to SignDocument.
                        X509Certificate2 x509Certificate2 = null;
                        try {
                            if (testCert) {
                                Log.Add("Korzystam z podpisu testowego");
                                x509Certificate2 = new JpkCertificate("test_certificate.cer.txt");
                                Utils.LogSerialNumbers(x509Certificate2);
                            }
                        }
                        catch (Exception e) {
                            Log.Add(e);
                        }

                        // One random suffix ties together the ids passed to SignDocument (id-,
                        // xades-id-, value-id-), so they differ per signature.
                        string fieldRandomPart = RandomStringGenerator.GenerateRandomString();

                        // A null or empty form code becomes JPK_VAT for the file name, and
                        // jpkFormCode keeps that value afterwards.
                        if (String.IsNullOrEmpty(jpkFormCode)) {
                            jpkFormCode = "JPK_VAT"; // na wszelki wypadek
                        }

                        // Builds the name passed to SignDocument from the form code, the word
                        // metadane and the local time, with spaces turned into underscores.
                        // Example: JPK_VAT gives JPK_VAT_metadane_yyyy-MM-dd_HH-mm-ss.xml with the
                        // actual digits.
                        initUploadSignedDocument = signJpk.SignDocument((jpkFormCode + " metadane " +
                                                                         DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")
                                                                                 .Replace(".", "-")
                                                                                 .Replace(":", "-")
                                                                                 .Replace(".", "-")).Replace(" ", "_") +
                                                                        ".xml",
                            "o-id-1", "id-" + fieldRandomPart, "xades-id-" + fieldRandomPart,
                            "value-id-" + fieldRandomPart, signMethod, x509Certificate2);
                    }
                    powtarzaj = false;

                    // A null result stops signing with isOK false; errorMessage keeps whatever it
                    // held before.
                    if (initUploadSignedDocument == null) {
                        isOK = false;
                    } else {
                        // For XML_DSIG and PLUGIN the result is canonicalized and compared with
                        // the unsigned InitUpload, as in Upload. Here a missing marker leaves the
                        // hash string empty instead of throwing.
                        if ((signMethod == SignMethod.XML_DSIG) || (signMethod == SignMethod.PLUGIN)) {
                            Log.Add("sprawdz czy nie identyczny!");
                            try {
                                XmlDocument doc = new XmlDocument();
                                XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
                                transform.LoadInput(initUploadSignedDocument.MustBeXml());
                                using (MemoryStream memoryStream = (MemoryStream)transform.GetOutput()) {
                                    doc.Load(memoryStream);
                                }
                                XmlDocument unsigned = new XmlDocument();
                                XmlDsigC14NTransform transform2 = new XmlDsigC14NTransform();
                                transform2.LoadInput(initUploadDocument);
                                using (MemoryStream memoryStreamUnSigned = (MemoryStream)transform2.GetOutput()) {
                                    unsigned.Load(memoryStreamUnSigned);
                                    string signedAsString = doc.OuterXml;
                                    string unsignedAsString = unsigned.OuterXml;
                                    string signedHash = "";
                                    if (signedAsString.IndexOf("HashValue algorithm=\"SHA-256\"") != -1) {
                                        signedHash = signedAsString.Substring(signedAsString.IndexOf("HashValue algorithm=\"SHA-256\""));
                                        if (signedHash.IndexOf("</Hash") != -1) {
                                            signedHash = signedHash.Substring(0, signedHash.IndexOf("</Hash"));
                                        }
                                    }
                                    string unsignedHash = "";
                                    if (unsignedAsString.IndexOf("HashValue algorithm=\"SHA-256\"") != -1) {
                                        unsignedHash = unsignedAsString.Substring(unsignedAsString.IndexOf("HashValue algorithm=\"SHA-256\""));
                                        if (unsignedHash.IndexOf("</Hash") != -1) {
                                            unsignedHash = unsignedHash.Substring(0, unsignedHash.IndexOf("</Hash"));
                                        }
                                    }

                                    Log.Add("signedAsString: " + signedAsString);
                                    Log.Add("signedHash: " + signedHash);
                                    Log.Add("inputAsString: " + unsignedAsString);
                                    Log.Add("inputHash: " + unsignedHash);

                                    // Identical text means the unsigned content came back, so the
                                    // loop repeats. Missing SignedSignatureProperties, or a
                                    // differing document hash, asks the user: No repeats, Yes
                                    // accepts.
                                    if (signedAsString == unsignedAsString) {
                                        MessageBox.Show("Wczytano plik do podpisu. Poproszę wybrać plik podpisany.", "Niepowodzenie", MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                                        powtarzaj = true;
                                    } else if (!signedAsString.Contains("SignedSignatureProperties")) {
                                        if (MessageBox.Show("Wczytano plik, który nie zawiera informacji o podpisie. " +
                                                            "Czy jesteś pewien, że chcesz spróbować wysłać?", "Pytanie", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question) == DialogResult.No) {
                                            powtarzaj = true;
                                        }
                                    } else if (unsignedHash != "" && signedHash != "" && unsignedHash != signedHash) {
                                        if (MessageBox.Show("Wczytano plik, który może nie być podpisanym plikiem, który miał być podpisany. " +
                                                            "Czy jesteś pewien, że chcesz spróbować wysłać?", "Pytanie", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question) == DialogResult.No) {
                                            powtarzaj = true;
                                        }
                                    }
                                }
                            } catch (Exception e) {
                                Log.Add(e, "sign");
                                // Yes repeats signing. No aborts with errorMessage set and leaves
                                // the loop through break.
                                if (MessageBox.Show("Wystąpił problem z przeczytaniem pliku. Czy chcesz spróbować ponownie?", "Pytanie", MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question) == DialogResult.Yes) {
                                    powtarzaj = true;
                                }
                                else {
                                    Log.Add("Przerwano!");
                                    errorMessage = "Przerwano";
                                    isOK = false;
                                    break;
                                }
                            }
                        }

                        if (!powtarzaj) {
                            Log.Add("Podpisany!");
                            if (outputDocument != null) {
                                XmlElement signedInitUpload;
                                // The signed XML may begin with a non-element node such as a
                                // declaration; in that case the root is taken as the next sibling.
                                if (initUploadSignedDocument.MustBeXml().FirstChild
                                        .GetType() == typeof(XmlElement)) {
                                    signedInitUpload = (XmlElement)outputDocument.ImportNode(
                                        initUploadSignedDocument.MustBeXml().FirstChild, true);
                                } else {
                                    signedInitUpload = (XmlElement)outputDocument.ImportNode(
                                        initUploadSignedDocument.MustBeXml().FirstChild
                                                                .NextSibling, true);
                                }

                                XmlElement signedInitUploadMessage =
                                    outputDocument.CreateElement("SignedInitUploadMessage");
                                signedInitUploadMessage.AppendChild(signedInitUpload);
                                outputDocument.FirstChild.AppendChild(signedInitUploadMessage);
                            }
                        }
                    }
                } catch (Exception e) {
                    Log.Add(e, "sign");
                    errorMessage = "Nie udało się podpisać wiadomości inicjującej transmisję.";
                    isOK = false;
                    powtarzaj = false;
                }
            } while (powtarzaj);
        }

        /// <summary>
        /// Posts the signed InitUpload XML. A reply is stored in Output and parsed for the
        /// reference number and upload URLs. Any failure leaves isOK false; for a WebException, the
        /// response body is examined for the service's JSON error message.
        /// </summary>
        private void SendSignedInitialUpload() {
            if (!isOK) {
                return;
            }

            string zwrotka = null;
            try {
                Log.Add("Wyślij podpisaną InitUpload");
                Log.Add("initUploadSignedDocument: " + initUploadSignedDocument.MustBeXml().OuterXml);
                // The qualified-signature validation flag is appended only for test endpoints when
                // verifyCert is set; production uses the plain URL.
                zwrotka = WebRequestUtils.PostXML(useTestURLs ? testWebRequestURLs[0] + (verifyCert?"?enableValidateQualifiedSignature=true":"") : prodWebRequestURLs[0], initUploadSignedDocument.MustBeXml());
                if (zwrotka != null) {
                    Log.Add("Kod 200, otrzymano odpowiedź");
                    // The raw reply text goes into Output before parsing, so it is kept even if
                    // parsing fails later.
                    if (outputDocument != null) {
                        XmlElement receivedResponseToInitUpload = outputDocument.CreateElement("ReceivedResponseToInitUpload");
                        receivedResponseToInitUpload.InnerText = zwrotka;
                        outputDocument.FirstChild.AppendChild(receivedResponseToInitUpload);
                    }
                } else {
                    errorMessage = "Problem z komunikacją podczas wysyłania wiadomości inicjującej transmisję.";
                    isOK = false;
                }
            }
            catch (WebException e) {
                Log.Add("błąd (web)");
                Log.Add("Niepowodzenie, wyjątek: " + e.Message);
                Log.Add("Klasa: " + e.GetType().Name);
                Log.Add("Status: " + e.Status);
                errorMessage = "Nie udało się wysłać wiadomości inicjującej transmisję:\n\n" + e.Message;
                if (e.Response != null) {
                    HttpWebResponse httpWebResponse = e.Response as HttpWebResponse;
                    if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.ServiceUnavailable) {
                        errorMessage = SERVICE_UNAVAILABLE;
                    }
                    else {
                        Log.Add("response: " + (e.Response != null ? "+" : "-"));
                        Stream receiveStream = e.Response.GetResponseStream();
                        Log.Add("stream: " + (receiveStream != null ? "+" : "-"));
                        StreamReader readStream = new StreamReader(receiveStream);
                        string txt = readStream.ReadToEnd();
                        Log.Add("content: " + txt);
                        // JsonReaderWriterFactory maps the JSON body to an XML tree, so fields are
                        // found by element name with XPath.
                        XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(txt), new XmlDictionaryReaderQuotas());
                        if (reader != null) {
                            // Parse errors from a body that is not JSON are swallowed, keeping the
                            // message built from e.Message above.
                            try {
                                XElement jsonXmlResponse = XElement.Load(reader);
                                if (jsonXmlResponse != null && jsonXmlResponse.XPathSelectElement("//Message") != null) {
                                    // Code 170 marks a duplicate; the reference number is the last
                                    // space-separated word of Message. Example: a Message ending
                                    // in "... ABC123" yields ABC123. isOK still ends false below,
                                    // but SaveOutFile reports duplicate.
                                    if (jsonXmlResponse.XPathSelectElement("//Code") != null && jsonXmlResponse.XPathSelectElement("//Code").Value == "170") {
                                        /* reference number already used */
                                        sentDuplicate = true;
                                        String msg = jsonXmlResponse.XPathSelectElement("//Message").Value;
                                        jpkReferenceNumber = msg.Substring(msg.LastIndexOf(" ") + 1);
                                        errorMessage = "Przesłano duplikat:\n\n" + jsonXmlResponse.XPathSelectElement("//Message").Value + "\n\nNr ref: " + jpkReferenceNumber;
                                    }
                                    else {
                                        errorMessage = "Błędna wiadomość inicjująca transmisję:\n\n" + jsonXmlResponse.XPathSelectElement("//Message").Value;
                                    }
                                }
                            }
                            catch (XmlException) {
                            }
                        }
                    }
                } else {
                    Log.Add(e);
                }

                // Every WebException ends with isOK false, including the duplicate case.
                Log.Add(errorMessage);
                isOK = false;
            }
            catch (Exception e) {
                Log.Add(e, "og");
                errorMessage = "Nie udało się wysłać wiadomości inicjującej transmisję:\n\n" + e.Message;
                isOK = false;
            }

            if (isOK) {
                if (zwrotka != null) {
                    ProcessSendSignedInitialUploadResponse(zwrotka);
                }
                else {
                    errorMessage = "Nie udało się otrzymać odpowiedzi na wiadomość inicjującą transmisję.";
                    isOK = false;
                }
            }
        }

        /// <summary>
        /// Expects a ReferenceNumber and a RequestToUploadFileList whose items carry FileName,
        /// BlobName, Url and HeaderList. Items are matched to parts by encrypted file name. The
        /// only headers allowed are Content-MD5, which must equal the part's own MD5, and
        /// x-ms-blob-type, which must be BlockBlob. Finally, every part must have received a URL.
        /// </summary>
        private void ProcessSendSignedInitialUploadResponse(string response) {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Przetwarzanie odpowiedzi");
                Log.Add(response);

                XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(response), new XmlDictionaryReaderQuotas());

                XElement jsonXmlResponse = XElement.Load(reader);

                if (jsonXmlResponse.XPathSelectElement("//ReferenceNumber") == null) {
                    errorMessage = "Błędna odpowiedź na wiadomość inicjującą transmisję.";
                    isOK = false;
                }
                else {
                    jpkReferenceNumber = jsonXmlResponse.XPathSelectElement("//ReferenceNumber").Value;

                    // If an expected element is missing, XPathSelectElement returns null and the
                    // member access throws; the catch turns that into the processing error.
                    foreach (XElement jsonFile in jsonXmlResponse.XPathSelectElement("//RequestToUploadFileList").Elements()) {
                        string jsonFileName = jsonFile.XPathSelectElement("FileName").Value;

                        foreach (JPKDocumentPart part in jpkDocumentParts) {
                            if (part.EncryptedFileName == jsonFileName) {
                                part.BlobName = jsonFile.XPathSelectElement("BlobName").Value;
                                part.UrlToSend = jsonFile.XPathSelectElement("Url").Value;

                                //HTTP HEADERS
                                foreach (XElement jsonFileHeader in jsonFile.XPathSelectElement("HeaderList").Elements()) {
                                    // Errors here set isOK false but the loops continue, so
                                    // errorMessage ends up holding the last mismatch found.
                                    if (jsonFileHeader.XPathSelectElement("Key").Value == "Content-MD5") {
                                        if (jsonFileHeader.XPathSelectElement("Value").Value != part.EncryptedMd5ChecksumBase64) {
                                            errorMessage = "Błędna suma MD5 w odpowiedzi wiadomość inicjujacą transmisję";
                                            isOK = false;
                                        }
                                    }
                                    else if (jsonFileHeader.XPathSelectElement("Key").Value == "x-ms-blob-type") {
                                        if (jsonFileHeader.XPathSelectElement("Value").Value != "BlockBlob") {
                                            errorMessage = "Błędny typ bloba w odpowiedzi na wiadomość inicjujacą transmisję.";
                                            isOK = false;
                                        }
                                    }
                                    else {
                                        errorMessage = "Błędna odpowiedź na inicjację transmisji.";
                                        isOK = false;
                                    }
                                }
                            }
                        }
                    }

                    // A part the reply did not name keeps UrlToSend null, which fails the whole
                    // upload.
                    foreach (JPKDocumentPart part in jpkDocumentParts) {
                        if (part.UrlToSend == null) {
                            errorMessage = "Błędna odpowiedź na wiadomość inicjującą transmisję. Brak informacji o URL do wysłania dokumentu JPK.";
                            isOK = false;
                            break;
                        }
                    }
                }

                Log.Add("Odpowiedź przetworzona");
            }
            catch (Exception e) {
                Log.Add(e);
                errorMessage = "Nie udało się przetworzyć odpowiedzi na wiadomość inicjującą transmisję.";
                isOK = false;
            }
        }

        /// <summary>
        /// Tries up to five times to upload every part, waiting two seconds after each failure;
        /// each attempt starts again from the first part. The first attempt uses the proxy settings
        /// as found; later attempts attach the current user's default network credentials. After
        /// five failures isOK stays false with the last error.
        /// </summary>
        private void SendBlobs() {
            if (!isOK) {
                return;
            }

            for (int x = 0; x < 5; x++) {
                // Reset for each attempt, so an earlier failure does not block the next try.
                isOK = true;

                try {
                    if (x >= 0) {
                        // GetDefaultProxy reads the system's default proxy configuration; an
                        // Address of null means no proxy is set.
                        var defaultProxy = WebProxy.GetDefaultProxy();

                        if (defaultProxy.Address != null) {
                            Log.Add("Proxy at " + defaultProxy.Address.ToString());

                            // From the second attempt on, the detected proxy is rebuilt with
                            // default network credentials and installed as
                            // WebRequest.DefaultWebProxy for every later request.
                            if (x >= 1) {
                                defaultProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                                WebRequest.DefaultWebProxy = new WebProxy(defaultProxy.Address, defaultProxy.BypassProxyOnLocal,
                                    defaultProxy.BypassList, defaultProxy.Credentials);
                                Log.Add("Wymuszono korzystanie z " + defaultProxy.Address.ToString() + " z domyślnymi ustawieniami logowania");
                            }
                        } else {
                            Log.Add("No proxy");

                            // With no proxy address found, default credentials are set on the
                            // current DefaultWebProxy instead.
                            if (x >= 1) {
                                WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                                Log.Add("Wymuszono domyślne ustawienia logowania");
                            }
                        }
                    }
                }
                catch (Exception e) {
                    Log.Add(e, "proxy");
                }

                try {
                    Log.Add("Wysyłanie bloba");

                    foreach (JPKDocumentPart part in jpkDocumentParts) {
                        if (part.UrlToSend != null) {
                            Log.Add("Wysyłanie " + part.EncryptedFileName);

                            FileInfo info = new FileInfo(part.EncryptedFilePath);
                            // The int cast holds because an encrypted part is at most
                            // MAX_PART_SIZE plus 16 bytes.
                            int contentLength = (int)info.Length;

                            // The address and query are logged separately; joined again they give
                            // the request URL.
                            string querystring = new System.Uri(part.UrlToSend).Query;
                            var blobContainerUri = part.UrlToSend.Substring(0, part.UrlToSend.Length - querystring.Length);
                            var requestUri = string.Format(CultureInfo.InvariantCulture, "{0}{1}", blobContainerUri, querystring);

                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                            request.Method = "PUT";
                            // The headers match those the InitUpload reply listed: BlockBlob type
                            // and the part's Content-MD5, which lets the receiver check the body.
                            request.Headers.Add("x-ms-blob-type", "BlockBlob");
                            request.Headers.Add("Content-MD5", part.EncryptedMd5ChecksumBase64);
                            request.ContentLength = contentLength;
                            request.ContentType = "application/octet-stream";
                            Log.Add("Przygotowano web request");
                            Log.Add("  urlToSend: " + part.UrlToSend);
                            Log.Add("  queryString: " + querystring);
                            Log.Add("  blobContainerUri: " + blobContainerUri);
                            Log.Add("  requestUri: " + requestUri);
                            Log.Add("  contentLength: " + contentLength);
                            Log.Add("  Content-MD5: " + part.EncryptedMd5ChecksumBase64);
                            using (Stream stream = request.GetRequestStream()) {
                                using (var filestream = File.Open(part.EncryptedFilePath, FileMode.Open, FileAccess.Read)) {
                                    // The whole encrypted file is read into one buffer of its own
                                    // length before writing. The loop ends when Read returns 0,
                                    // which happens once r reaches contentLength and the requested
                                    // count drops to 0.
                                    Byte[] buffer = new Byte[contentLength];
                                    int r = 0;
                                    while (r < MAX_PART_SIZE) {
                                        int read = filestream.Read(buffer, r, contentLength - r);
                                        if (read == 0) {
                                            break;
                                        }

                                        r += read;
                                    }

                                    Log.Add("  read: " + r + " v " + contentLength);
                                    stream.Write(buffer, 0, r);
                                }
                            }
                            Log.Add("Wysłano!");

                            // GetResponse throws a WebException on an error status, which ends
                            // this attempt through the general catch. The body of a good response
                            // is only logged.
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                                Log.Add("Otrzymano odpowiedź");
                                
                                string responseFromServer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                                Log.Add("  response: " + responseFromServer);
                            }
                        }
                    }
                }
                catch (SocketException e) {
                    Log.Add("Connection Error (socket): " + e.Message);
                    errorMessage = "Nie udało się wysłać danych do usługi Azure (błąd połączenia):\n\n" + e.Message;
                    isOK = false;
                }
                catch (Exception e) {
                    Log.Add(e);
                    errorMessage = "Nie udało się wysłać danych do usługi Azure:\n\n" + e.Message;
                    isOK = false;
                }

                // Success ends the retry loop. Otherwise the two-second pause blocks this worker
                // thread while the wait dialog stays open.
                if (isOK) {
                    break;
                }
                else {
                    Log.Add("Poczekaj 2s i spróbuj jeszcze raz");
                    Thread.Sleep(2000);
                }
            }
        }
        
        /// <summary>
        /// Builds the FinishUpload JSON by string concatenation and posts it to endpoint 2. Example
        /// with two parts: {"ReferenceNumber": "R","AzureBlobNameList": ["b1","b2"]}. Values are
        /// inserted unescaped, so they must not contain quotes or backslashes.
        /// </summary>
        private void SendFinishUpload() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Wysyłanie wiadomości kończącej transmisję");

                string msg = "";
                msg += "{";
                msg += "\"ReferenceNumber\": \"" + jpkReferenceNumber + "\",";
                msg += "\"AzureBlobNameList\": [";

                foreach (JPKDocumentPart part in jpkDocumentParts) {
                    // The comma is keyed on Index, not on loop position. It comes out right only
                    // while the first part has Index 1, which every path that fills
                    // jpkDocumentParts ensures.
                    if (part.Index > 1) {
                        msg += ",";
                    }

                    msg += "\"" + part.BlobName + "\"";
                }

                msg += "]";
                msg += "}";
                // A non-null reply counts as success and is kept in Output.
                string zwrotka = WebRequestUtils.PostJson(useTestURLs ? testWebRequestURLs[2] : prodWebRequestURLs[2], msg);
                if (zwrotka != null) {
                    Log.Add("Kod 200, otrzymano odpowiedź");
                    if (outputDocument != null) {
                        XmlElement receivedResponseToFinishUpload = outputDocument.CreateElement("ReceivedResponseToFinishUpload");
                        receivedResponseToFinishUpload.InnerText = zwrotka;
                        outputDocument.FirstChild.AppendChild(receivedResponseToFinishUpload);
                    }
                }
                else {
                    errorMessage = "Problem z komunikacją podczas wysyłania wiadomości kończącej transmisję.";
                    isOK = false;
                }
            }
            catch (WebException e) {
                // No HTTP response gives the transport message, and a 503 gives
                // SERVICE_UNAVAILABLE. Other statuses are parsed as JSON, and their Message is
                // shown if present. An exception while parsing that body escapes this method, and
                // EndAsync then records it as the worker's error.
                HttpWebResponse errorResponse = e.Response as HttpWebResponse;

                if (errorResponse == null) {
                    errorMessage = "Nie udało się wysłać wiadomości kończącej transmisję:\n\n" + e.Message;
                }
                else if (errorResponse.StatusCode == HttpStatusCode.ServiceUnavailable) {
                    errorMessage = SERVICE_UNAVAILABLE;
                }
                else {
                    Stream receiveStream = errorResponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    string txt = readStream.ReadToEnd();

                    XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(txt), new XmlDictionaryReaderQuotas());

                    XElement jsonXmlResponse = XElement.Load(reader);

                    if (jsonXmlResponse.XPathSelectElement("//Message") == null) {
                        errorMessage = "Nie udało się wysłać wiadomości kończącej transmisję.";
                    }
                    else {
                        errorMessage = "Błędna wiadomość kończąca transmisję:\n\n"
                                       + jsonXmlResponse.XPathSelectElement("//Message").Value;
                    }
                }

                Log.Add(errorMessage);
                isOK = false;
            }
            catch (Exception e) {
                Log.Add(e);
                errorMessage = "Nie udało się wysłać wiadomości kończącej transmisję:\n\n" + e.Message;
                isOK = false;
            }
        }

        /// <summary>
        /// Dispatches by method: MICRO asks either the esb status endpoint or the Mikro page, and
        /// other methods GET the Storage status prefix plus the reference number. The Mikro helpers
        /// do not catch their own exceptions, so those become the generic status error here.
        /// </summary>
        private void GetStatus() {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Pobieranie statusu");
                if (signMethod == SignMethod.MICRO) {
                    if (esb) {
                        GetStatusMicroEsb();
                    }
                    else {
                        GetStatusMicro();
                    }
                }
                else {
                    string zwrotka = WebRequestUtils.Get((useTestURLs ? testWebRequestURLs[1] : prodWebRequestURLs[1]) + jpkReferenceNumber);
                    if (zwrotka != null) {
                        Log.Add("Otrzymano odpowiedź");
                        Log.Add(zwrotka);
                        if (outputDocument != null) {
                            XmlElement receivedResponseToGetStatus = outputDocument.CreateElement("ReceivedResponseToGetStatus");
                            receivedResponseToGetStatus.InnerText = zwrotka;
                            outputDocument.FirstChild.AppendChild(receivedResponseToGetStatus);
                        }

                        ProcessGetStatusResponse(zwrotka);
                    }
                    else {
                        errorMessage = "Problem z komunikacją podczas pobierania statusu.";
                        isOK = false;
                    }
                }
            }
            catch (Exception e) {
                Log.Add(e);
                errorMessage = "Nie udało się pobrać statusu.";
                isOK = false;
            }
        }

        /// <summary>
        /// Fetches the Mikro status from the host chosen by the environment. It reads Code,
        /// Description, Details, Upo and Timestamp from the JSON, where any of them may be absent
        /// thanks to the null-conditional access. The values are stored as attributes of a new
        /// Status element.
        /// </summary>
        private void GetStatusMicroEsb() {
            var client = WebRequest.Create(
                            (useTestURLs ? "https://esb-te.mf.gov.pl:5064" : "https://esb2.mf.gov.pl:5064") +
                            "/jpkmicro/Status/" + jpkReferenceNumber) as HttpWebRequest;
            client.InjectProxy();
            using (WebResponse response = client.GetResponse()) {
                Stream receiveStream = response.GetResponseStream();
                string resp = string.Empty;
                using (StreamReader readStream = new StreamReader(receiveStream)) {
                    resp = readStream.ReadToEnd();
                }

                if (response != null) {
                    Log.Add("Otrzymano odpowiedź (Micro JPK ESB)");
                    Log.Add(resp);
                }

                XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(resp), new XmlDictionaryReaderQuotas());

                XElement jsonXmlResponse = XElement.Load(reader);

                string code = jsonXmlResponse.XPathSelectElement("//Code")?.Value;
                string description = jsonXmlResponse.XPathSelectElement("//Description")?.Value;
                string details = jsonXmlResponse.XPathSelectElement("//Details")?.Value;
                string upo = jsonXmlResponse.XPathSelectElement("//Upo")?.Value;
                string timestamp = jsonXmlResponse.XPathSelectElement("//Timestamp")?.Value;

                if (!string.IsNullOrEmpty(description)) {
                    description = description.Replace("–", "-"); // en dash on hyphen-minus
                }

                XmlElement status = outputDocument.CreateElement("Status");
                outputDocument.FirstChild.AppendChild(status);

                status.SetAttribute("code", code);
                status.SetAttribute("description", description);
                status.SetAttribute("upo", upo);
                status.SetAttribute("details", details);
                status.SetAttribute("timestamp", timestamp);
            }
        }

        /// <summary>
        /// Mikro status is only read in production; test mode fails at once. Tabs and line breaks
        /// are removed first, so one regex can capture the status span and the paragraph after it.
        /// Status 200 also fetches the UPO. A page with the invalid-reference message becomes code
        /// 300, and anything else is an error that quotes the page.
        /// </summary>
        private void GetStatusMicro() {
            if (useTestURLs) {
                errorMessage = "Nie można pobrać statusu dla Mikro JPK do środowiska testowego";
                isOK = false;
                return;
            }

            var client = WebRequest.Create("https://mikro-jpk.mf.gov.pl/?action=GetSendFileInfo&refno=" + jpkReferenceNumber) as HttpWebRequest;
            client.InjectProxy();
            using (WebResponse response = client.GetResponse()) {
                Stream receiveStream = response.GetResponseStream();
                var resp = string.Empty;
                using (StreamReader readStream = new StreamReader(receiveStream)) {
                    resp = readStream.ReadToEnd();
                }

                Log.Add("Otrzymano odpowiedź (Micro JPK)");
                Log.Add(resp);

                if (!string.IsNullOrEmpty(resp)) {
                    resp = Regex.Replace(resp, @"\t|\n|\r", "");
                }
                // The status group takes the span text; the description group takes the next
                // paragraph's text up to the first '<'.
                var regex = new Regex("<p[^>]*>Twój JPK_VAT ma status: <span[^>]*>(?<status>.*)</span></p><p[^>]*>(?<description>[^<]*)</p>", RegexOptions.Compiled);
                var match = regex.Match(resp);
                if (match.Success) {
                    if (outputDocument != null) {
                        XmlElement status = outputDocument.CreateElement("Status");
                        outputDocument.FirstChild.AppendChild(status);

                        var code = match.Groups["status"].Value;
                        var description = match.Groups["description"].Value;
                        if (!string.IsNullOrEmpty(description)) {
                            description = description.Replace("–", "-"); // en dash on hyphen-minus
                        }
                        string upo = string.Empty;
                        // Only for code 200 is the UPO requested, with a second GET; its raw body
                        // is stored in the upo attribute as is.
                        if (code == "200") {
                            upo = GetUpoMicro();
                        }
                        status.SetAttribute("code", code);
                        status.SetAttribute("description", description);
                        status.SetAttribute("upo", upo);
                        status.SetAttribute("details", string.Empty);
                        status.SetAttribute("timestamp", string.Empty);
                    }
                }
                else {
                    var regex2 = new Regex("Nieprawidłowy numer referencyjny", RegexOptions.Compiled);
                    if (regex2.Match(resp).Success) {
                        XmlElement status = outputDocument.CreateElement("Status");
                        outputDocument.FirstChild.AppendChild(status);

                        status.SetAttribute("code", "300");
                        status.SetAttribute("description", "Nieprawidłowy numer referencyjny");
                        status.SetAttribute("upo", string.Empty);
                        status.SetAttribute("details", string.Empty);
                        status.SetAttribute("timestamp", string.Empty);
                    }
                    else {
                        errorMessage = "Problem z odczytem statusu z " + resp;
                        isOK = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the body of the Mikro GetUpo request for jpkReferenceNumber unchanged; errors
        /// propagate to GetStatus.
        /// </summary>
        private string GetUpoMicro() {
            var client = WebRequest.Create("https://mikro-jpk.mf.gov.pl/?action=GetUpo&refno=" + jpkReferenceNumber) as HttpWebRequest;
            client.InjectProxy();
            using (var response = client.GetResponse()) {
                using (var readStream = new StreamReader(response.GetResponseStream())) {
                    return readStream.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Unlike the esb variant, every field is required here. A missing Code, Description, Upo,
        /// Details or Timestamp makes .Value throw, and the catch reports a processing error.
        /// </summary>
        private void ProcessGetStatusResponse(string response) {
            if (!isOK) {
                return;
            }

            try {
                Log.Add("Przetwarzanie odpowiedzi");
                Log.Add(response);

                XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(response), new XmlDictionaryReaderQuotas());

                XElement jsonXmlResponse = XElement.Load(reader);

                string code = jsonXmlResponse.XPathSelectElement("//Code").Value;
                string description = jsonXmlResponse.XPathSelectElement("//Description").Value;
                string upo = jsonXmlResponse.XPathSelectElement("//Upo").Value;
                string details = jsonXmlResponse.XPathSelectElement("//Details").Value;
                string timestamp = jsonXmlResponse.XPathSelectElement("//Timestamp").Value;

                if (!String.IsNullOrEmpty(description)) {
                    description = description.Replace("–", "-"); // en dash on hyphen-minus
                }

                if (outputDocument != null) {
                    XmlElement status = outputDocument.CreateElement("Status");
                    outputDocument.FirstChild.AppendChild(status);

                    status.SetAttribute("code", code);
                    status.SetAttribute("description", description);
                    status.SetAttribute("upo", upo);
                    status.SetAttribute("details", details);
                    status.SetAttribute("timestamp", timestamp);
                }

                Log.Add("Odpowiedź przetworzona");
            }
            catch (Exception e) {
                Log.Add(e);
                errorMessage = "Nie udało się przetworzyć odpowiedzi żądania statusu.";
                isOK = false;
            }
        }

        /// <summary>
        /// Asks for confirmation only against production; test uploads proceed without a question.
        /// Answering No clears isOK without setting errorMessage.
        /// </summary>
        private void AskQuestion() {
            if (!isOK) {
                return;
            }

            if (useTestURLs) {
                return;
            }

            try {
                if (MessageBox.Show("Chcesz wysłać plik JPK na adres systemu JPK.\n\n" +
                                    "Czy jesteś pewien, że chcesz wysłać teraz?", "Pytanie", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.No) {
                    isOK = false;
                }
            }
            catch (Exception e) {
                Log.Add(e);
                errorMessage = "Nie udało się pobrać statusu.";
                isOK = false;
            }
        }

        /// <summary>
        /// Same shape as DoWorkEventHandler, so anonymous delegates can be passed in and wrapped.
        /// </summary>
        private delegate void DoAsyncWorker(Object sender, DoWorkEventArgs e);

        /// <summary>
        /// Runs perform on a BackgroundWorker while a modal WaitForm blocks the calling thread.
        /// EndAsync closes the form when the worker finishes, so DoAsync returns only after the
        /// work is done and the shared fields are final. onWaitForm, if given, runs on a second
        /// worker for the dialog's own updates and is only asked to cancel at the end.
        /// additionalSize is passed to WaitForm unchanged.
        /// </summary>
        private void DoAsync(string title, Int32 additionalSize, DoAsyncWorker perform, DoAsyncWorker onWaitForm = null) {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(perform.Invoke);
            bw.RunWorkerCompleted += EndAsync;
            bw.WorkerSupportsCancellation = false;

            if (onWaitForm != null) {
                bwWaitForm = new BackgroundWorker();
                bwWaitForm.DoWork += new DoWorkEventHandler(onWaitForm.Invoke);
                bwWaitForm.WorkerSupportsCancellation = true;
            }
            else {
                bwWaitForm = null;
            }

            // Created before either worker starts, because the display worker calls into it and
            // EndAsync closes it.
            waitForm = new WaitForm(title, additionalSize);
            
            try {
                if (bwWaitForm != null) {
                    bwWaitForm.RunWorkerAsync();
                }

                bw.RunWorkerAsync();
                
                using (Form owner = new Form { WindowState = FormWindowState.Maximized, TopMost = true, TopLevel = true }) {
                    waitForm.ShowDialog(owner);
                }
            }
            catch (Exception e) {
                Log.Add(e);
                isOK = false;
            }
        }

        /// <summary>
        /// Runs when the main worker completes. It asks the display worker to cancel, turns an
        /// exception thrown inside the work into errorMessage with isOK false, and closes the
        /// dialog, which lets ShowDialog in DoAsync return.
        /// </summary>
        private void EndAsync(object sender, RunWorkerCompletedEventArgs e) {
            if (bwWaitForm != null) {
                bwWaitForm.CancelAsync();
            }

            if (e.Error != null) {
                Log.Add(e.Error, "async");
                errorMessage = e.Error.Message;
                isOK = false;
            }

            waitForm.ForceClose();
        }
    }
}
