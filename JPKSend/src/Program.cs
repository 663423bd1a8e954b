/*
 * Command-line entry point that parses switches and then either queries the status of a sent
 * submission or uploads a document. Each run is logged, and Main returns 0 on success or 1 on
 * failure. Switches are read left to right until the first unrecognized argument, which, together
 * with the argument after it, supplies file names. With no arguments the run becomes a diagnostic
 * test: a bundled sample is written to disk and uploaded to the test gateway, its status is
 * queried, and a summary is shown in a message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ExtUtils;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Cryptography.X509Certificates;
using JPKSend.Resources;
using BelriZo;

namespace JPKSend
{
	public static class Program
	{

		#region Static methods

    [STAThread]
    public static int Main( params string[] args )
    {
      bool tDiag = false;
      bool tUseTestCertificate = false;
      bool tVerifyCertificate = false;
      // Test URLs are the default, and only -prod selects production.
      bool tUseTestURLs = true;
      bool tUseStatus = false;
			bool tUseEsb = false;
      string ReferenceNumber = "";
      string tInFile = "";
      string tResumeFile = "";
      string tData = "";
      string tStatusOutFile = "";
      string tTempPath = "";
      string tSystemCode = "";
			XAdES.SignMethod tSigning = XAdES.SignMethod.QualifiedCertificate;
      int argIndex = 0;


      if ( args.Length >= 1 )
      {
        // A switch that takes a value consumes the next argument by advancing argIndex; if it is
        // the last argument, indexing past the end throws before any try block.
        for ( ; argIndex < args.Length; argIndex++ )
        {
          if ( args[argIndex] == "-diag" || args[argIndex] == "-d" )
          {
            tDiag = true;
          }
          else if ( args[argIndex] == "-forceproxy" )
          {
            ExtUtils.Extensions.ForceProxy();
          }
          else if ( args[argIndex] == "-testCert" )
          {
            tVerifyCertificate = false;
            tUseTestCertificate = true;
          }
          else if ( args[argIndex] == "-test" )
          {
            tUseTestURLs = true;
          }
          else if ( args[argIndex] == "-prod" )
          {
            tUseTestURLs = false;
          }
          else if ( args[argIndex] == "-status" )
          {
            tUseStatus = true;
						argIndex++;
						ReferenceNumber = args[argIndex];
          }
					else if ( args[argIndex] == "-temp" )
					{
						argIndex++;
						tTempPath = args[argIndex];
					}
					else if ( args[argIndex] == "-resume" )
					{
						argIndex++;
						tResumeFile = args[argIndex];
					}
					else if ( args[argIndex] == "-data" )
					{
						// The last signing switch given wins, so a later -qualified, -external or
						// -pureexternal replaces the MICRO method chosen here.
						tSigning = XAdES.SignMethod.MICRO;
						argIndex++;
						tData = args[argIndex];
					}
          else if ( args[argIndex] == "-esb" )
          {
            tUseEsb = true;
          }
          else if ( args[argIndex] == "-qualified" )
          {
						tSigning = XAdES.SignMethod.QualifiedCertificate;
          }
          else if ( args[argIndex] == "-external" )
          {
						tSigning = XAdES.SignMethod.EXTERNAL;
          }
          else if ( args[argIndex] == "-pureexternal" )
          {
						tSigning = XAdES.SignMethod.XML_DSIG;
          }
          else if ( args[argIndex] == "-systemcode" )
          {
            argIndex++;
            tSystemCode = args[argIndex];
          }
          else
          {
            // Parsing stops at the first unrecognized argument, and argIndex is left pointing at
            // it so it becomes the first positional argument.
            break;
          }
        }
      }

      int ret = 0;

			if ( tUseStatus )
			{
				// A missing reference number only shows a warning; the status call still runs with
				// an empty number.
				if ( ReferenceNumber == "" )
				{
					MessageBox.Show("Brak numeru referencyjnego.", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				// Example: for "-status 123 out.xml", parsing stops with argIndex at 2, so
				// "out.xml" becomes the status output file.
				if ( args.Length >= argIndex + 1 )
				{
					tStatusOutFile = args[argIndex];
				}
				// Without an output file, status runs in diagnostic mode against the test gateway.
				if ( args.Length == 0 || tStatusOutFile == "" )
				{
					tDiag = true;
					tUseTestURLs = true;
				}
				if ( tDiag && tStatusOutFile == "" )
				{
					tStatusOutFile = "DiagStatusOut.xml";
				}

				// Logs go into a "raporty" subfolder when it exists in the working directory, and
				// otherwise into the working directory itself.
				string logFolder = Directory.Exists( "raporty" ) ? "raporty\\" : "";
				Log.Prepare( tDiag, $"{logFolder}jpkStatusDiag.log" );
				Log.Add( "v4.6" );
				ExtUtils.Extensions.Log();
				Log.Add($"ESB: {tUseEsb}");
				WebRequestUtils.ReadyServicePoint();

				try
				{
						using ( var jpkSend = new JPKSend() )
						{
							jpkSend.Status( tUseTestURLs, ReferenceNumber, tStatusOutFile, tSystemCode, tSigning, tUseEsb );
							// A false GetIsOk gives exit code 1, and so does an exception, which
							// is also logged and reported in a message box.
							if ( ! jpkSend.GetIsOk() )
							{
								ret = 1;
							}
						}
				}
				catch ( Exception e )
				{
					Log.Add( e );
					MessageBox.Show( "Wystąpił problem podczas pobierania statusu JPK.", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning );
					ret = 1;
				}
			}
			else
			{
				// In upload mode the first positional argument is the input file and the second is
				// the output file. Example: "-prod jpk.xml" sends jpk.xml and writes out_jpk.xml.
				if ( args.Length >= argIndex + 1 )
				{
					tInFile = args[argIndex];
				}
				if ( args.Length >= argIndex + 2 )
				{
					tStatusOutFile = args[argIndex + 1];
				}

				// Without an input file the run is diagnostic and forced onto test URLs, even if
				// -prod was given.
				if ( args.Length == 0 || tInFile == "" )
				{
					tDiag = true;
					tUseTestURLs = true;
				}

				if ( tInFile != "" && tStatusOutFile == "" )
				{
					tStatusOutFile = "out_" + tInFile;
				}

				if ( tDiag && tInFile == "" )
				{
					// Diagnostics use the test certificate unless verification was requested, and
					// they turn on the follow-up status query. The bundled sample is saved to
					// DiagIn.xml so Upload reads it from disk like a real input.
					tUseTestCertificate = ! tVerifyCertificate;
					tUseStatus = true;
					tInFile = "DiagIn.xml";
					tStatusOutFile = "DiagOut.xml";
					string sData = ResourceLoader.Load( "JPK_V7M-1-_V1-2E.xml" );
					XmlDocument sampleDocument = new XmlDocument();
					sampleDocument.LoadXml( sData );
					sampleDocument.Save( tInFile );
				}

				string logFolder = Directory.Exists( "raporty" ) ? "raporty\\" : "";
				Log.Prepare( tDiag, $"{logFolder}jpkSendDiag.log" );
				Log.Add( "v4.6" );
				ExtUtils.Extensions.Log();
				Log.Add( "In: " + tInFile );
				Log.Add( "Out: " + tStatusOutFile );
				Log.Add( "Resume: " + tResumeFile );
				Log.Add( "Data: " + ( tData.Length > 0 ? tData : "--" ) );
				Log.Add($"ESB: {tUseEsb}");
				WebRequestUtils.ReadyServicePoint();

				try
				{
						using ( var jpkSend = new JPKSend() )
						{
							var uploadOk = jpkSend.Upload( tUseTestURLs, tInFile, tSigning, tResumeFile, tData, tStatusOutFile, tUseTestCertificate, tVerifyCertificate, tTempPath, tUseEsb );
							// tUseStatus can only be true here when the diagnostic setup above set
							// it, because the -status switch leads to the other branch.
							if ( tUseStatus )
							{
								// A MICRO choice from -data is replaced by XML_DSIG for the status
								// query.
								if ( tSigning == XAdES.SignMethod.MICRO )
								{
									tSigning = XAdES.SignMethod.XML_DSIG;
								}
								Log.Add( "status in diagnostic mode" );
								// Short-circuit && skips the status call when the upload failed;
								// otherwise the call uses the reference number held by the same
								// instance after Upload.
								bool statusOk = uploadOk && jpkSend.Status( tUseTestURLs, jpkSend.GetReferenceNumber(), "DiagStatusOut.xml", tSystemCode, tSigning, tUseEsb );
								MessageBox.Show(
									"Diagnostyka wysyłki dokumentu JPK.\n" +
									"\n" +
									"upload:     " + ( uploadOk ? "zakończono pomyślnie" : "nie udało się" ) + "\n" +
									"status:     " + ( ! uploadOk ? "nie podjęto próby" : statusOk ? "zakończono pomyślnie" : "nie udało się" ),
									"Powiadomienie",
									MessageBoxButtons.OK,
									MessageBoxIcon.Information );
							}
							if ( ! jpkSend.GetIsOk() )
							{
								ret = 1;
							}
						}
				}
				catch ( Exception e )
				{
					Log.Add( e );
					MessageBox.Show( "Wystąpił problem podczas wysyłania dokumentu JPK.\n\nDokument nie został wysłany.", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning );
					ret = 1;
				}
			}
			Log.Add( "Koniec" );
			// When this flag is true the process ends through Environment.FailFast, so ret is
			// never returned and pending finally blocks and finalizers are skipped.
			if ( Misc.RequiresFailFast )
			{
				Log.Add( "Wyjscie awaryjne" );
				Environment.FailFast( "Fail fast" );
			}
			return ret;
		}
		#endregion

	}

}
