using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

// The library keeps static state (lastRequest, token) and the tests change the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PZP.Tests
{
    public class PzpTests : IDisposable
    {
        /// <summary>
        /// Directory of the test assembly, where test.pfx, test.cer, other.cer and PzpPortal.exe
        /// are looked up.
        /// </summary>
        static readonly string Data = AppDomain.CurrentDomain.BaseDirectory;
        readonly string startDir = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random, empty
        /// directory under the temp path.
        /// </summary>
        readonly string workDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// Sets the default certificate, clears any portal URL left by an earlier test, and writes
        /// two batch files of 11 and 3 bytes, sizes that the portal receipt test checks.
        /// </summary>
        public PzpTests()
        {
            // c:\fensalor\pzp becomes a name in the working directory under Mono.
            Environment.CurrentDirectory = workDir;
            UseCertificate("test.pfx");
            Environment.SetEnvironmentVariable("PZP_PORTAL_URL", null);
            File.WriteAllText("KDAVKA.001", "davka jedna");
            File.WriteAllBytes("KDAVKA.002", new byte[] { 1, 2, 3 });
        }

        public void Dispose()
        {
            // Leaving the temporary directory first keeps it from being the current directory
            // while it is deleted.
            Environment.CurrentDirectory = startDir;
            Directory.Delete(workDir, true);
        }

        static void UseCertificate(string pfx)
        {
            Environment.SetEnvironmentVariable("SIGNER_PFX", pfx == null ? null : Path.Combine(Data, pfx));
            Environment.SetEnvironmentVariable("SIGNER_PFX_PASSWORD", "test");
        }

        // Runs the call while a timer on this thread closes each message box, and hands the settings
        // dialog to fill when one is given.
        static T CloseDialogs<T>(Func<T> call, Action<Nastaveni> fill = null)
        {
            // A WinForms timer ticks on this thread only while a message loop runs, which a modal
            // message box or dialog inside the call provides; a call that shows nothing returns
            // before the first tick.
            using (Timer timer = new Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    // The forms are copied to an array because closing one changes
                    // Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // Fill runs on every tick while the dialog stays open, so it must close
                        // the dialog itself; without fill, the dialog is closed like a message
                        // box, which cancels it.
                        if (form is Nastaveni && fill != null) fill((Nastaveni)form);
                        else form.Close();
                    }
                };
                timer.Start();
                return call();
            }
        }

        static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port, whose number is read back and
            // then released for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void PointAtPort(int port)
        {
            Environment.SetEnvironmentVariable("PZP_PORTAL_URL", "http://127.0.0.1:" + port + "/kom_brana.phtml");
        }

        // Sends both batch files to the portal stand-in, started with the certificate it verifies
        // signatures with.
        static string SendToPortal(string cer, out byte[] odpoved)
        {
            int port = FreePort();
            Process portal = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Data, "PzpPortal.exe") + "\" " + port + " \"" + Path.Combine(Data, cer) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                // The portal prints its listening line only after its listener has started, so
                // waiting for that line keeps the send from coming too early.
                portal.StandardOutput.ReadLine();
                PointAtPort(port);
                byte[] reply = null;
                // A lambda cannot assign an out parameter, so the reply goes through a local that
                // is copied out afterwards.
                string id = CloseDialogs(() => PzpLibrary.SendDavkyToPoj("VZP", new[] { "KDAVKA.001", "KDAVKA.002" }, out reply));
                odpoved = reply;
                return id;
            }
            finally
            {
                // The portal loops forever, so it is killed here even when the send throws.
                portal.Kill();
            }
        }

        [Fact]
        public void Md5OfStringAndBytes()
        {
            // The string overload and the byte overload must give the same lowercase hex digest
            // for the same ASCII text.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CommonFce.CalculateMD5Hash("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CommonFce.CalculateMD5HashBytes(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            // The expected result lacks the spaces around the input, so the round trip trims them;
            // the č checks that non-ASCII text survives.
            string encrypted = CommonFce.encrypt(" heslo č ");
            Assert.DoesNotContain("heslo", encrypted);
            Assert.Equal("heslo č", CommonFce.decrypt(encrypted));
        }

        [Fact]
        public void ExportToPemWrapsTheCertificate()
        {
            X509Certificate2 cert = new X509Certificate2(Path.Combine(Data, "test.cer"));
            string[] lines = PzpLibrary.ExportToPEM(cert).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal("-----BEGIN CERTIFICATE-----", lines.First());
            Assert.Equal("-----END CERTIFICATE-----", lines.Last());
            // Each Base64 line is at most 76 characters, and the joined lines must decode to the
            // certificate's raw bytes.
            Assert.All(lines, line => Assert.True(line.Length <= 76));
            Assert.Equal(cert.RawData, Convert.FromBase64String(string.Concat(lines.Skip(1).Take(lines.Length - 2))));
        }

        [Fact]
        public void DecodeOutputJoinsFilesInTheDeclaredEncoding()
        {
            // Files of both formats are joined in order.
            string reply = "<?xml version=\"1.0\" encoding=\"windows-1250\"?><Komunikace><Data>"
                + "<Soubor Format=\"BASE64\">" + Convert.ToBase64String(Encoding.UTF8.GetBytes("<A/>")) + "</Soubor>"
                + "<Soubor Format=\"TEXT\">&lt;Text&gt;čau&lt;/Text&gt;</Soubor>"
                + "<Soubor Format=\"BASE64\">" + Convert.ToBase64String(Encoding.UTF8.GetBytes("<B/>")) + "</Soubor>"
                + "</Data></Komunikace>";
            // The reply's XML declaration decides the output encoding, windows-1250 here. The
            // output drops the Komunikace wrapper, decodes BASE64 files, unescapes TEXT files and
            // joins them in order inside one Data element.
            Assert.Equal(Encoding.GetEncoding(1250).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1250\"?><Data><A/><Text>čau</Text><B/></Data>"),
                PzpLibrary.DecodeOutput(reply));

            // A reply without a declaration gives UTF-8 output whose declaration names utf-8.
            Assert.Equal(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><Data>čau</Data>"),
                PzpLibrary.DecodeOutput("<Komunikace><Data><Soubor Format=\"TEXT\">čau</Soubor></Data></Komunikace>"));
        }

        [Fact]
        public void TestSigningReportsSha256WithACertificateAndFailureWithout()
        {
            byte[] odpoved = null;
            string[] davky = { "KDAVKA.001" };

            // The last argument asks for signing only; the result names the hash algorithm and
            // says nothing was sent.
            Assert.Equal("Sestavení a podepsání dat bylo úspěšné (algoritmus SHA-256)\r\n Byl proveden pouze test podepsání, data nebyla odeslána do pojišťovny !",
                CloseDialogs(() => PzpLibrary.SendDavkyToPoj("111", davky, out odpoved, true)));

            UseCertificate(null);
            Assert.StartsWith("Sestavení a podepsání dat se nezdařilo!",
                CloseDialogs(() => PzpLibrary.SendDavkyToPoj("111", davky, out odpoved, true)));
        }

        [Fact]
        public void SettingsDialogSavesEncryptedLoginThatLoadsBack()
        {
            // With no token and no settings file in the fresh directory, the call opens the
            // settings dialog; the timer cancels it, so the call returns false.
            CommonFce.token = null;
            Assert.False(CloseDialogs(() => CommonFce.GetPrihlasovciUdaje()));

            Assert.True(CloseDialogs(() => CommonFce.GetPrihlasovciUdaje(), dialog =>
            {
                // The controls are found by the Name values set in the designer.
                dialog.Controls["textBoxLogin"].Text = "lekar";
                dialog.Controls["textBoxHeslo"].Text = "tajne heslo";
                dialog.Controls["textBoxEmail"].Text = "lekar@example.cz";
                dialog.AcceptButton.PerformClick();
            }));

            string saved = File.ReadAllText(@"c:\fensalor\pzp\settings.bin");
            // The saved file holds the password only in its encrypted form.
            Assert.DoesNotContain("tajne heslo", saved);
            Assert.Contains(CommonFce.encrypt("tajne heslo"), saved);

            CommonFce.token = null;
            // The settings file now exists, so the call loads and decrypts it without opening any
            // dialog.
            Assert.True(CommonFce.GetPrihlasovciUdaje());
            Assert.Equal(new[] { "lekar", "tajne heslo", "lekar@example.cz" },
                new[] { CommonFce.token.login_name, CommonFce.token.login_pwd, CommonFce.token.login_email });
        }

        [Fact]
        public void SendDavkyToPojPostsSignedBatchesAndReturnsTheFilingId()
        {
            byte[] odpoved;
            Assert.NotEqual("", SendToPortal("test.cer", out odpoved));

            XmlDocument receipt = new XmlDocument();
            receipt.LoadXml(Encoding.UTF8.GetString(odpoved));
            // 11 and 3 are the byte counts of the two files the constructor wrote, as the portal
            // measured them after decoding.
            Assert.Equal(new[] { "KDAVKA.001:11", "KDAVKA.002:3" }, receipt.SelectNodes("Data/Soubor").Cast<XmlElement>()
                .Select(s => s.GetAttribute("Jmeno") + ":" + s.GetAttribute("Velikost")));
            // lastRequest holds the posted XML; AQID is the Base64 form of the bytes 1, 2, 3.
            Assert.Contains("<Soubor Jmeno=\"KDAVKA.002\" Format=\"BASE64\">AQID</Soubor>", PzpLibrary.lastRequest);
            Assert.Contains("-----BEGIN PKCS7-----", PzpLibrary.lastRequest);

            // A reply whose Content-Type names no charset is read in the encoding its XML declares.
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/kom_brana.phtml/");
            listener.Start();
            // Answers a single request with a windows-1250 body and a Content-Type that has no
            // charset.
            listener.BeginGetContext(result =>
            {
                HttpListenerContext context = listener.EndGetContext(result);
                byte[] reply = Encoding.GetEncoding(1250).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1250\"?>"
                    + "<Komunikace><Data PZP_IdPodani=\"7\"><Soubor Format=\"TEXT\">čau</Soubor></Data></Komunikace>");
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }, null);
            PointAtPort(port);
            // The returned id is the PZP_IdPodani value of the Data element.
            Assert.Equal("7", CloseDialogs(() => PzpLibrary.SendDavkyToPoj("VZP", new[] { "KDAVKA.001" }, out odpoved)));
            Assert.Equal(Encoding.GetEncoding(1250).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1250\"?><Data>čau</Data>"), odpoved);
            listener.Close();
        }

        [Fact]
        public void SendToAnUnknownInsurerSendsNothing()
        {
            // Nothing listens on the port, so a send would throw.
            PointAtPort(FreePort());
            byte[] odpoved;
            // Insurer code 112 is refused before anything is sent, with an empty id and an ASCII
            // message in odpoved.
            Assert.Equal("", PzpLibrary.SendDavkyToPoj("112", new[] { "KDAVKA.001" }, out odpoved));
            Assert.Equal("Nepodporovana pojistovna.", Encoding.ASCII.GetString(odpoved));
        }

        [Fact]
        public void ReplyWithoutFilingIdReturnsEmpty()
        {
            // The stand-in verifies with another certificate than the one that signs.
            byte[] odpoved;
            Assert.Equal("", SendToPortal("other.cer", out odpoved));
            Assert.Contains("<Chyba>", Encoding.UTF8.GetString(odpoved));
        }
    }
}
