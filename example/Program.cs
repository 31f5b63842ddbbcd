using System;
using System.Linq;
using System.Text;

namespace PZP.Example
{
    /// <summary>
    /// Sends batch files to an insurer's portal as a calling program does:
    /// Example.exe &lt;insurer code&gt; &lt;batch file&gt;... [--test] (--test only signs, sends nothing).
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool onlyTest = args.Contains("--test");
            string[] soubory = args.Skip(1).Where(a => a != "--test").ToArray();

            PzpLibrary.CreateLocalDir();
            PzpLibrary.initAssecopzpLib();
            if (!CommonFce.GetPrihlasovciUdaje())
            {
                Console.WriteLine("Přihlašovací údaje nejsou nastaveny.");
                return 1;
            }

            byte[] odpoved;
            Console.WriteLine(PzpLibrary.SendDavkyToPoj(args[0], soubory, out odpoved, onlyTest));
            Console.WriteLine(Encoding.UTF8.GetString(odpoved));
            return 0;
        }
    }
}
