// Stand-in for the ApacheFop library (a renderer, not served): Engine.Run turns XSL-FO into PDF bytes
// by handing the FO on to Debian's Apache FOP (the `fop` command).
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace ApacheFop
{
    public class Engine
    {
        public sbyte[] Run(string fo)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "fop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            try
            {
                string entrada = Path.Combine(carpeta, "documento.fo");
                string salida = Path.Combine(carpeta, "documento.pdf");
                // Saved in the encoding that the FO's declaration names (utf-16 when it comes from a StringWriter).
                var documento = new XmlDocument();
                documento.LoadXml(fo);
                documento.Save(entrada);
                var inicio = new ProcessStartInfo("fop", "-q -fo \"" + entrada + "\" -pdf \"" + salida + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                using (Process fop = Process.Start(inicio))
                {
                    string errores = fop.StandardError.ReadToEnd();
                    fop.WaitForExit();
                    if (fop.ExitCode != 0 || !File.Exists(salida))
                    {
                        throw new InvalidOperationException("fop no generó el PDF: " + errores);
                    }
                }
                byte[] pdf = File.ReadAllBytes(salida);
                return Array.ConvertAll(pdf, b => unchecked((sbyte)b));
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }
    }
}
