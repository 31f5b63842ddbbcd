// Stand-in for an insurer's portal, which no machine here reaches: answers the POST that
// PzpLibrary.SendDavkyToPoj sends to /kom_brana.phtml, checks the detached PKCS#7 signature of the
// Data element against the given certificate, and replies with what the library reads.
// Usage: mono PzpPortal.exe <port> <certificate file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace PzpPortal
{
    class Program
    {
        static void Main(string[] args)
        {
            X509Certificate2Collection certificate = new X509Certificate2Collection(new X509Certificate2(args[1]));
            string url = "http://127.0.0.1:" + args[0] + "/kom_brana.phtml";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Console.WriteLine("Portal listening on " + url);
            int lastId = 0;

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string form = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
                string request = HttpUtility.ParseQueryString(form, Encoding.UTF8)["request"];
                string idPodani = "";
                string receipt;

                try
                {
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.LoadXml(request);

                    // The signature covers the exact text of the Data element as it was sent.
                    int start = request.IndexOf("<Data");
                    string data = request.Substring(start, request.IndexOf("</Data>") + "</Data>".Length - start);
                    string pkcs7 = xml.SelectSingleNode("Komunikace/Podpis").InnerText
                        .Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
                    SignedCms cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(data)), true);
                    cms.Decode(Convert.FromBase64String(pkcs7));
                    cms.CheckSignature(certificate, true);

                    XmlNodeList soubory = xml.SelectNodes("Komunikace/Data/Soubor");
                    if (soubory.Count == 0)
                        throw new InvalidDataException("Podání neobsahuje žádný soubor.");

                    receipt = string.Concat(soubory.Cast<XmlElement>().Select(s => new XElement("Soubor",
                        new XAttribute("Jmeno", s.GetAttribute("Jmeno")),
                        new XAttribute("Velikost", Convert.FromBase64String(s.InnerText).Length))));
                    idPodani = " PZP_IdPodani=\"" + ++lastId + "\"";
                }
                catch (Exception e)
                {
                    receipt = new XElement("Chyba", "Podání nebylo přijato: " + e.Message).ToString();
                }

                byte[] reply = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Komunikace><Data" + idPodani
                    + "><Soubor Jmeno=\"odpoved.xml\" Format=\"BASE64\">" + Convert.ToBase64String(Encoding.UTF8.GetBytes(receipt))
                    + "</Soubor></Data></Komunikace>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
