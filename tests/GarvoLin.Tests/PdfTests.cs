/*
 * Builds the PDF of a stamped invoice and of a credit note through PrintPdf, then reads the PDF's
 * text back with pdftotext to check what it shows. It also checks that the QR builders return
 * null, not an earlier image, when the target folder is missing. Each test works in a fresh
 * temporary folder named with a GUID and ending in a slash, since the paths are built by
 * concatenation, and deletes it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GarvoLin.Tests
{
    // The PDF of a stamped CFDI, as Program makes it when the series' CFDIFormatoPDF is 1: the QR, the filled
    // template and Apache FOP. The licence refuses signing, so PrintPdf is called directly.
    [Collection("GARDELIX")]
    public class PdfTests
    {
        [Fact]
        public void ConstruirPdfDaLaFacturaYLaNotaDeCredito()
        {
            // The XSL templates and their Temp copies are found by relative path, so the working
            // directory is moved to the test binaries' folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string carpeta = Path.Combine(Path.GetTempPath(), "garvolin-pdf-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(carpeta);
            string factura = (string)Bd.Valor("Select CFDXML From GARDELIXFacCFD Where NumFac = '1003'");
            // The credit note is the invoice's stamped XML with voucher type E instead of I,
            // another folio and description, and the first group of the UUID replaced, so the two
            // documents get different QR file names.
            string nota = factura.Replace("TipoDeComprobante=\"I\"", "TipoDeComprobante=\"E\"").Replace("Folio=\"99\"", "Folio=\"101\"")
                .Replace("Descripcion=\"SOSA CAUSTICA\"", "Descripcion=\"DEVOLUCION DE SOSA CAUSTICA\"").Replace("8D3F2A10", "5E4D3C2B");
            try
            {
                // Type 1 goes with the invoice template and type 4 with the credit-note template;
                // both show the same 116.00 USD total.
                Construye(carpeta, factura, 1, "GARDELIX71-CFDI.xsl", "FACTURA", "FACTURA A-99", "SOSA CAUSTICA", "8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A");
                Construye(carpeta, nota, 4, "GARDELIX71-CFDI-NC.xsl", "NOTA DE CREDITO", "NOTA DE CREDITO A-101", "DEVOLUCION DE SOSA CAUSTICA", "5E4D3C2B-6B7C-4E21-A9D8-0F1E2D3C4B5A");
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void ConstruirQRNoDevuelveElCodigoAnteriorSiFalla()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string carpeta = Path.Combine(Path.GetTempPath(), "garvolin-qr-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(carpeta);
            var pdf = new PrintPdf();
            try
            {
                // The second call of each pair uses another UUID and a folder that does not exist,
                // so a non-null result could only be the earlier image; null shows the failure is
                // reported.
                Assert.NotNull(pdf.ConstruirQRjpeg("EKU9003173C9", "XAXX010101000", 116.00m, "UUID-1", carpeta));
                Assert.Null(pdf.ConstruirQRjpeg("EKU9003173C9", "XAXX010101000", 116.00m, "UUID-2", carpeta + "no-existe/"));
                Assert.NotNull(pdf.ConstruirQRbmp("EKU9003173C9", "XAXX010101000", 116.00m, "UUID-1", carpeta));
                Assert.Null(pdf.ConstruirQRbmp("EKU9003173C9", "XAXX010101000", 116.00m, "UUID-2", carpeta + "no-existe/"));
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        private static void Construye(string carpeta, string xml, int tipo, string xsl, string tipoDocumento, string folio, string concepto, string uuid)
        {
            // The input must be "<nombre>Temp.xml" in the folder; after a good build it and the
            // temporary XSL are gone and the QR remains as "<uuid>.jpg".
            string nombre = "EKU9003173C9_" + tipo;
            File.WriteAllText(carpeta + nombre + "Temp.xml", xml);
            var pdf = new PrintPdf();
            pdf.ConstruirPdf("A99", carpeta, nombre, "EKU9003173C9", "XAXX010101000", 116.00m, tipo, xsl, uuid, tipoDocumento, "CIENTO DIECISEIS DOLARES 00/100 USD",
                "JUAN PEREZ", "REF-1003", "ENTREGA EN PLANTA", "81 8000 1000", "81 8000 1001", carpeta, "", "C001", "1003", "", "OC-778", "", "");
            Assert.Equal("", pdf.Error);
            Assert.True(File.Exists(carpeta + uuid + ".jpg"));
            Assert.False(File.Exists(carpeta + nombre + "Temp.xml"));
            Assert.False(File.Exists("Temp" + xsl));

            // With "-" as output pdftotext writes to standard output, and -layout keeps each
            // printed line together so phrases such as the total stay intact.
            var inicio = new ProcessStartInfo("pdftotext", "-layout \"" + carpeta + nombre + ".pdf\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            string texto;
            using (Process pdftotext = Process.Start(inicio))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot leave both
                // processes waiting on each other.
                texto = pdftotext.StandardOutput.ReadToEnd();
                pdftotext.WaitForExit();
            }
            Assert.Contains(folio, texto);
            Assert.Contains(concepto, texto);
            Assert.Contains("Total: 116.00 USD", texto);
            Assert.Contains("CIENTO DIECISEIS DOLARES", texto);
            Assert.Contains(uuid, texto);
        }
    }
}
