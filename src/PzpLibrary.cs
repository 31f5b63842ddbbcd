/*
 * Assembles health-care billing batch files into one XML request, signs it, posts it to an
 * insurer's portal over HTTP and turns the portal's reply back into bytes that can be displayed.
 * SendDavkyToPoj drives the whole path: buildXML_UTF_852_BASE64 wraps the files and calls
 * PodepisData_UTF for a detached signature, HttpPostRequest sends the form-encoded request, and
 * DecodeOutput joins the returned files into one XML document. The static fields carry state
 * between calls: chyba1 records whether the SHA-256 attempt failed, and lastRequest holds the text
 * of the last request that was built. CreateLocalDir and initAssecopzpLib prepare the fixed local
 * folder and the COM component that is loaded from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Windows.Forms;
using SIGNERLib;

namespace PZP
{
    public class PzpLibrary
    {

        /// <summary>
        /// UTF-8 text of the most recently built request. It is cleared when building fails and
        /// left unchanged by a signing-only test run.
        /// </summary>
        public  static string lastRequest;
        /// <summary>
        /// Error message from the last failed SHA-256 signing attempt. PodepisData_UTF resets it to
        /// "" at the start of each call, so after a build an empty value means SHA-256 succeeded.
        /// </summary>
        static string chyba1;


        /// <summary>
        /// The folder is the same one initAssecopzpLib passes to regsvr32, so that registration
        /// depends on it existing. CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void CreateLocalDir()
        {

            if (!Directory.Exists("c:\\fensalor\\pzp"))
            {
                Directory.CreateDirectory("c:\\fensalor\\pzp");
            }
        }

        public static void initAssecopzpLib()
        {
         

            try
            {
                // If creating or initialising the COM object throws for any reason, the catch
                // block falls back to registering the DLL from the local folder.
                ASSECOPZP_Library.PZPDLL OBJ = new ASSECOPZP_Library.PZPDLL();

                OBJ.Init();

            }
            catch
            {

                // The process is started without waiting for it, and Init is not called again
                // here, so the component only becomes usable on a later call.
                System.Diagnostics.Process proc = new System.Diagnostics.Process();



                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                // Nastavení jména Windows příkazu/souboru, který se má provést,
                // vč přesného umístění souboru
                proc.StartInfo.FileName = "regsvr32";
                // parametry příkazové řádky pro příkaz regsvr32
                proc.StartInfo.Arguments = "/s c:\\fensalor\\pzp\\ASSECOPZP.dll";

                // Major version 6 and above has the elevation prompt, and the "runas" verb
                // requests it.
                if (System.Environment.OSVersion.Version.Major >= 6)
                {
                    // verb "runas" zajistí běh procesu s právy administrátora
                    proc.StartInfo.Verb = "runas";
                }

                // Spuštění externího procesu
                proc.Start();
            }
        }

        /// <summary>
        /// Returns the submission ID read from the portal reply, or "" on build failure, on an
        /// unsupported insurer or when the ID is missing. odpoved receives the decoded reply, or a
        /// short error text. With OnlyTestPodpisu set, the request is built and signed but not
        /// sent, and a status text is returned instead.
        /// </summary>
        public static string SendDavkyToPoj(string poj, string[] soubory,out byte[] odpoved, bool OnlyTestPodpisu=false)
        {
            // Placeholder of a single space, replaced on every return path except the signing-only
            // test.
            odpoved = Encoding.ASCII.GetBytes(" ");
         
            
            // Returns null when signing fails in both attempts, and this is checked below on both
            // paths.
            byte[] XMLdata = buildXML_UTF_852_BASE64(poj, soubory);


            if (OnlyTestPodpisu)
            {
                string vystup="";

                if (XMLdata == null)
                {
                    MessageBox.Show(vystup="Sestavení a podepsání dat se nezdařilo!");
                }
                else
                {

                    // Reading chyba1 here depends on buildXML having just run PodepisData_UTF,
                    // which set it for this build.
                    if (chyba1 == "")
                        MessageBox.Show(vystup="Sestavení a podepsání dat bylo úspěšné (algoritmus SHA-256)");
                    else
                     
                        MessageBox.Show(vystup="Sestavení a podepsání dat bylo úspěšné (algoritmus SHA-1).");
                        

                }

                return vystup + "\r\n Byl proveden pouze test podepsání, data nebyla odeslána do pojišťovny !";

            }


            if (XMLdata == null)
            {
                lastRequest = "";
                odpoved = Encoding.Default.GetBytes("Nepodařilo se sestavit datovou zprávu.");
                MessageBox.Show("Data nebyla odeslána !");
                return "";
            }

           
            // Set before the insurer is checked, so an unsupported code still leaves this request
            // in lastRequest.
            lastRequest = Encoding.UTF8.GetString(XMLdata);
          
            String url="";
            // Both the numeric insurer code and its abbreviation are accepted, with the letters
            // matched case-insensitively. For example "vzp" becomes "VZP" and selects the same
            // portal as "111".
            switch(poj.ToUpper())
            {
                case "111":
                case "VZP":
                     url = "https://point.vzp.cz/kom_brana.phtml";//produkce
                  
                   break;

                case "201":
                case "VOZP":
                    url = "https://portal.vozp.cz/kom_brana.phtml";
                    
                  break;

                 case "205":
                case "CPZP":
                    url = "https://portal.cpzp.cz/kom_brana.phtml";
                    
                   break;
                   
                 case "213":
                case "RBP":
                    url = "https://portal.rbp-zp.cz/kom_brana.phtml";
                    
                  break;

                    case "209":
                case "ZPS":
                     url = "https://portal.zpskoda.cz/kom_brana.phtml";
                    
                  break;


                    case "207":
                case "OZP":
                    url = "https://portal.ozp.cz/kom_brana.phtml";
                  
                    
                   break;

                
                 case "999":
                case "PILOT":
                    url = "https://pilot-pzp.asseco.cz/kom_brana.phtml";

                  break;


                // Unknown codes return before anything is sent.
                default:
                    odpoved=Encoding.ASCII.GetBytes("Nepodporovana pojistovna.");
                    return "";

            }

            // PZP_PORTAL_URL, when set, sends every supported insurer's batches to that address instead.
            url = Environment.GetEnvironmentVariable("PZP_PORTAL_URL") ?? url;

            string postData = "";

     
            // The portal expects the whole signed XML as a single form field named "request".
            Dictionary<string, byte[]> dict = new Dictionary<string, byte[]>();
            dict.Add("request",XMLdata);
            postData = HttpPostRequest(url, dict);
            


            // DecodeOutput parses the reply on its own, so a reply that is not well-formed XML
            // throws out of this method here or at LoadXml below.
            odpoved=DecodeOutput(postData);

            XmlDocument odpovedXml = new XmlDocument();
            odpovedXml.XmlResolver = null;
            odpovedXml.LoadXml(postData);
            string idPodani = "";

            // The ID is taken from the first Data element's PZP_IdPodani attribute. A missing
            // element or attribute lands in the catch block, and "" is returned.
            try
            {
                idPodani = odpovedXml.GetElementsByTagName("Data")[0].Attributes["PZP_IdPodani"].Value;
            }
            catch (Exception ep) 
            {

                MessageBox.Show("ID podání se nepodařilo načíst. \r\n" + ep.Message);  
            }


            return idPodani;

        }

        /// <summary>
        /// Wraps the bytes, for example the output of DecodeOutput, in a memory stream that the
        /// browser control renders as its document.
        /// </summary>
        public static void LoadDocToWebbrowser(System.Windows.Forms.WebBrowser wb, byte[] doc)
        {
           MemoryStream ms=new MemoryStream(doc);
           wb.DocumentStream = ms;
           
        }
        


        /// <summary>
        /// Text variant of the builder: each file is decoded from code page 852 and embedded as
        /// characters, so it ends up UTF-8 encoded in the output.
        /// </summary>
        private static byte[] buildXML_UTF(string p_poj, string[] p_soub) // utf-8 predpoklad
        {
            string header = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\r\n";



            header += @"<!DOCTYPE Komunikace>" + "\r\n";
            header += @"<Komunikace>" + "\r\n";

            string data = "";

            data += @"<Data Typ=""POZADAVEK"" Ucel=""VYU"">" + "\r\n";


            // The timestamp has one-second resolution, so two requests built within the same
            // second carry the same value.
            data += @"<Prihlaseni UnikatniInfo=""" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + @""">" + "\r\n";
            
            string prihl = "" ;
            prihl = prihl + "Tímto se přihlašuji k Portálu " + p_poj + ".\r\n";
            prihl += "Současně předávám podání pro vyúčtování zdravotní péče v definovaném datovém rozhraní.\r\n";
            prihl = prihl + "Po předání tohoto podání a příjmu odpovědi Portálu " + p_poj + " se z Portálu " + p_poj + " odhlašuji.\r\n";
            
           prihl += @"</Prihlaseni>" + "\r\n";
            

            data += prihl;



            // Only the file name is kept in Jmeno, so "c:\\x\\a.txt" is written as "a.txt".
            foreach (string s in p_soub)
            {

                string soub = System.IO.File.ReadAllText(s, Encoding.GetEncoding(852));
                data += @"<Soubor Jmeno=""" + System.IO.Path.GetFileName(s) + @""" Format=""TEXT"">" + soub;
                data += @"</Soubor>" + "\r\n";

            }

            


            data += @"</Data>";

            
            string podpis = "<Podpis>\r\n";

            podpis += "-----BEGIN PKCS7-----\r\n";
            // Only the text from the Data start tag to its end tag is signed. The header, the line
            // break after it and the Podpis element lie outside the signed content.
            string spodpis = PodepisData_UTF(Encoding.UTF8.GetBytes(data));
            if (spodpis == null || spodpis.Trim() == "")
                return null;
            podpis += spodpis;
            podpis += "-----END PKCS7-----\r\n";
            podpis += "</Podpis>\r\n";

            header = header + data + "\r\n" + podpis + "</Komunikace>";

            return Encoding.UTF8.GetBytes(header);

        }

        /// <summary>
        /// Unlike buildXML_UTF, files are read as raw bytes and Base64-encoded, so their code page
        /// passes through unchanged. Returns null when no signature can be produced.
        /// </summary>
        private static byte[] buildXML_UTF_852_BASE64(string p_poj, string[] p_soub) // utf-8 predpoklad
        {
            string header = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\r\n";



            header += @"<!DOCTYPE Komunikace>" + "\r\n";
            header += @"<Komunikace>" + "\r\n";

            string data = "";

            data += @"<Data Typ=""POZADAVEK"" Ucel=""VYU"">" + "\r\n";


            data += @"<Prihlaseni UnikatniInfo=""" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + @""">" + "\r\n";

            string prihl = "";
            prihl = prihl + "Tímto se přihlašuji k Portálu " + p_poj + ".\r\n";
            prihl += "Současně předávám podání pro vyúčtování zdravotní péče v definovaném datovém rozhraní.\r\n";
            prihl = prihl + "Po předání tohoto podání a příjmu odpovědi Portálu " + p_poj + " se z Portálu " + p_poj + " odhlašuji.\r\n";

            prihl += @"</Prihlaseni>" + "\r\n";


            data += prihl;



            foreach (string s in p_soub)
            {

                // A 3-byte file becomes 4 Base64 characters, so embedded content grows by about a
                // third.
                string soub = Convert.ToBase64String(File.ReadAllBytes(s));
                data += @"<Soubor Jmeno=""" + System.IO.Path.GetFileName(s) + @""" Format=""BASE64"">" + soub;
                data += @"</Soubor>" + "\r\n";

            }




            data += @"</Data>";


            string podpis = "<Podpis>\r\n";

            podpis += "-----BEGIN PKCS7-----\r\n";
            // The signature is made over the exact data string that is then embedded below, so the
            // Data element text matches the signed content.
            string spodpis = PodepisData_UTF(Encoding.UTF8.GetBytes(data));
            if (spodpis == null || spodpis.Trim() == "")
                return null;
            podpis += spodpis;
            podpis += "-----END PKCS7-----\r\n";
            podpis += "</Podpis>\r\n";

            // Final layout: the XML declaration, the DOCTYPE, the Komunikace start tag, the signed
            // Data element, a line break, the Podpis element and the closing tag.
            header = header + data + "\r\n" + podpis + "</Komunikace>";

            return Encoding.UTF8.GetBytes(header);

        }


        /// <summary>
        /// Podepise platny cert UTF-8
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string PodepisData_UTF(byte[] data) // utf-8 predpoklad
        {
            string signed = "";
            // Reset so that a leftover message from an earlier build is not mistaken for a failure
            // in this one.
            chyba1 = "";

            SigVer signobj = new SigVer();

            signobj.CfgSigningCertificateHashAlgorithmStr = "SHA-256"; // alg vhodny pre UTF-8

            signobj.CfgSignatureHashAlgorithmStr = "SHA-256"; // alg vhodny pre UTF-8?

            signobj.CfgCodePageStr = "UTF-8";

            try
            {
              
                // Any exception is caught and triggers a second attempt with SHA-1 settings on the
                // same signer object.
                signed = signobj.SignDetached(Encoding.UTF8.GetString(data), SgAddSenderCertOptions.sgAddCertNone); //tady se bude offline podepisovat

            }


            catch (Exception exp)
            {

                chyba1 = exp.Message;
                MessageBox.Show("Podepsání algoritmem SHA-256 se nezdařilo, bude proveden druhý pokus SHA-1");

                signed = "";

            }


            // A SHA-256 call that returns "" without throwing also falls through to the SHA-1
            // attempt.
            if (signed == "") // kdyby SHA-256 nejla zkus SHA-1
            {
                signobj.CfgSigningCertificateHashAlgorithmStr = "SHA-1"; // alg vhodny pre UTF-8

                signobj.CfgSignatureHashAlgorithmStr = "SHA-1"; // alg vhodny pre UTF-8?

                signobj.CfgCodePageStr = "UTF-8";


                try
                {
                    signed = signobj.SignDetached(Encoding.UTF8.GetString(data), SgAddSenderCertOptions.sgAddCertNone); //tady se bude offline podepisovat
                    

                }

                catch (Exception exp)
                {

                    // When both attempts fail, null is returned and the builders treat this as a
                    // failed build.
                    MessageBox.Show("Opakovaný pokus o podpis s SHA-1 selhal: \r\n" +exp.Message +  "\r\n předchozí chyba:\r\n" + chyba1);
                    signed = "";
                    return null;
                }
                    
            }
             return signed;

        }


        /// <summary>
        /// Collects every Soubor element of the reply into one byte array and wraps it as a minimal
        /// XML document with a Data root in the reply's own encoding.
        /// </summary>
        public static byte[] DecodeOutput (string zprava)
        {
            byte[] vysledek =Encoding.Default.GetBytes("");

           
            XmlDocument odp = new XmlDocument();
            odp.XmlResolver = null;

            odp.LoadXml (zprava);

            

            var declaration =
 odp.ChildNodes.OfType<XmlDeclaration>().FirstOrDefault();
            

            // With no XML declaration, declaration is null, the access throws and the catch leaves
            // enc empty, so utf-8 is used.
            string enc = "";
            try
            {
                enc = declaration.Encoding;
            }
            catch
            {

            }

            if (enc.Trim() == "")
                enc = "utf-8";

           

            // The path is relative to the document node, so only Soubor elements under a
            // Komunikace/Data root are read.
            foreach (XmlNode soubornode in  odp.SelectNodes("Komunikace/Data/Soubor"))
            {

                if (soubornode != null)
                {
                    // TEXT and BASE64 files are appended in the order they come. A missing Format
                    // attribute throws.
                    if (soubornode.Attributes["Format"].Value == "TEXT")
                    {
                        vysledek = vysledek.Concat(Encoding.GetEncoding(enc).GetBytes(soubornode.InnerText)).ToArray();
                    }

                    if (soubornode.Attributes["Format"].Value == "BASE64")
                    {
                        byte[] dek = Convert.FromBase64String(soubornode.InnerText);

                        vysledek = vysledek.Concat(dek).ToArray();
                    }
                }

            }


           
                // For example, TEXT content "ab" followed by a BASE64 file holding "cd" gives the
                // declaration, then "<Data>abcd</Data>". With no Soubor elements, the result is
                // just the empty Data wrapper.
                vysledek = Encoding.GetEncoding(enc).GetBytes(@"<?xml version=""1.0"" encoding=""" + enc + @"""?>" + "<Data>").Concat(vysledek).Concat(Encoding.GetEncoding(enc).GetBytes("</Data>")).ToArray();


            return vysledek;

        }

        /// <summary>
        /// Vyklepne zaslanou zpravu pojistovne
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postParameters"></param>
        /// <returns></returns>
        private static string HttpPostRequest_test(string url, Dictionary<string, byte[]> postParameters)
        {
            // Builds the same form body as HttpPostRequest but sends it with WebClient and lets
            // WebClient decode the reply.
            string postDataAsString = "";
            foreach (string key in postParameters.Keys)
            {
                postDataAsString += HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(postParameters[key]) + "&";
            }

            string s = "";

            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                s = client.UploadString(url, postDataAsString);             
            }

            return s;

            
        }

        private static string HttpPostRequest(string url, Dictionary<string, byte[]> postParameters)
        {
            // Each pair becomes key=value&, so one parameter gives "request=...&" with a trailing
            // ampersand. UrlEncode on bytes escapes everything outside ASCII, so the ASCII
            // conversion below loses nothing.
            string postDataAsString = "";
            foreach (string key in postParameters.Keys)
            {
                postDataAsString += HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(postParameters[key]) + "&";
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            byte[] postData = System.Text.Encoding.ASCII.GetBytes(postDataAsString);

            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = postData.Length;
            // ContentLength must equal the number of bytes written, and it is set before the
            // request stream is opened.
            request.KeepAlive = false;

            // The request stream is closed before GetResponse, which completes the upload.
            Stream stream = request.GetRequestStream();
            stream.Write(postData, 0, postData.Length);
            stream.Close();

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            {
                // Decodes using the response's declared charset; without one, the reply's XML
                // declaration decides (utf-8 when it names none).
                MemoryStream body = new MemoryStream();
                // The body is buffered so it can be read twice: once to sniff the XML declaration
                // and again for the full text.
                responseStream.CopyTo(body);
                body.Position = 0;
                Encoding encoding;
                if ((response.ContentType ?? "").ToLower().Contains("charset="))
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                else
                {
                    XmlTextReader declaration = new XmlTextReader(body);
                    declaration.XmlResolver = null;
                    declaration.Read();
                    encoding = declaration.Encoding;
                    body.Position = 0;
                }
                using (StreamReader reader = new StreamReader(body, encoding))
                    return reader.ReadToEnd();
            }
        }
        
        
        /// <summary>
        /// Export X509Certificate to PEM
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string ExportToPEM(X509Certificate cert)
        {
       
             // Produces a PEM block from the certificate's DER bytes.
             StringBuilder builder = new StringBuilder();

     
            builder.AppendLine("-----BEGIN CERTIFICATE-----");

            // InsertLineBreaks wraps the Base64 text every 76 characters, as PEM readers expect.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert),Base64FormattingOptions.InsertLineBreaks));

           builder.AppendLine("-----END CERTIFICATE-----");

            return builder.ToString();

        }

    }
}
