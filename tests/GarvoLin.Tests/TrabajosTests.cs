/*
 * Runs the executable for each job type on the seeded documents and checks the exit code, the log
 * and the rows left in the database. Signing stops at the licence refusal, so most tests check
 * that nothing was stored; the job that runs to its end works on invoice 1003, which already holds
 * a stamped CFDI.
 */
using System;
using System.IO;
using Xunit;

namespace GarvoLin.Tests
{
    // Each job run as the sales system runs it: GarvoLin.exe against the stand-ins and the sample data.
    // The SDK's licence is refused, so signing and cancelling stop there.
    [Collection("GARDELIX")]
    public class TrabajosTests
    {
        /// <summary>
        /// The text that the refused signing or cancelling attempts in this class leave in the log
        /// for the seeded RFC and series.
        /// </summary>
        private const string Rechazo = "Licencia del SDK rechazada para el RFC EKU9003173C9, serie A";

        [Fact]
        public void FacturaLlegaAlFirmadoYSeDetieneEnLaLicencia()
        {
            // Type 1 invoices 1001: the log must show the issuer and series read, the signing step
            // reached and the refusal, with no CFDI row written.
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "1001", "JPEREZ", Corrida.Contraseña, "1");
            Assert.Equal(1, corrida.Salida);
            Assert.Contains("RFC: EKU9003173C9 Serie:A", corrida.Log);
            Assert.Contains("Firmado del Comprobante", corrida.Log);
            Assert.Contains(Rechazo, corrida.Log);
            Assert.Equal(0, Bd.Valor("Select Count(*) From GARDELIXFacCFD Where NumFac = '1001'"));
        }

        [Fact]
        public void NotaDeCreditoLlegaAlFirmadoYSeDetieneEnLaLicencia()
        {
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "301", "JPEREZ", Corrida.Contraseña, "4");
            Assert.Equal(1, corrida.Salida);
            Assert.Contains("Nota de Crédito: 301", corrida.Log);
            Assert.Contains("Firmado del Comprobante", corrida.Log);
            Assert.Contains(Rechazo, corrida.Log);
            Assert.Equal(0, Bd.Valor("Select Count(*) From SAVNCredCFD Where NCredito = 301"));
        }

        [Fact]
        public void RegistroDeCobroNoSeRegistraSinLicencia()
        {
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "501", "JPEREZ", Corrida.Contraseña, "201");
            // Type 201 registers a payment; the exit code is not asserted, only that the cycle
            // ended and no row was written.
            Assert.Contains("CM:501.Término de Ciclo Cobros", corrida.Log);
            Assert.Contains("No se ha registrado el Cobro", corrida.Log);
            Assert.Contains(Rechazo, corrida.Log);
            Assert.Equal(0, Bd.Valor("Select Count(*) From GARDELIXFactCobMCFD"));
        }

        [Fact]
        public void CancelacionDeLaFacturaTimbradaSeRechazaYNoLaCancela()
        {
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "1003", "JPEREZ", Corrida.Contraseña, "10");
            // Type 10 cancels; the refusal follows straight after the cancel message, and the
            // stamped invoice keeps CFDCancelado at 0.
            Assert.Contains("Error al cancelar el Cfdi." + Rechazo, corrida.Log);
            Assert.Equal(0, Convert.ToInt32(Bd.Valor("Select CFDCancelado From GARDELIXFacCFD Where NumFac = '1003'")));
        }

        [Fact]
        public void FacturaYaTimbradaSeReescribeYSeLeLlenaElQR()
        {
            // The name is the RFC, FAC, the series with the folio padded to six digits (99 becomes
            // A000099) and the issue date; deleting it first means the file checked was written by
            // this run.
            string archivo = Path.Combine(Bd.RutaArchivos(), "EKU9003173C9_FAC_A000099_20191120.xml");
            File.Delete(archivo);
            try
            {
                // With CFDIFormatoPDF at 0 the run exits 0, writes the stored XML to the file and
                // fills TimbradoCodigoQR; finally restores the flag and empties the QR for the
                // other tests.
                Bd.Ejecuta("Update GARDELIXFacSerie Set CFDIFormatoPDF = 0 Where SerieCFD = 'A'");
                Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "1003", "JPEREZ", Corrida.Contraseña, "1");
                Assert.True(0 == corrida.Salida, corrida.Log + corrida.Errores);
                Assert.Equal(((string)Bd.Valor("Select CFDXML From GARDELIXFacCFD Where NumFac = '1003'")).Trim(), File.ReadAllText(archivo).Trim());
                Assert.IsType<byte[]>(Bd.Valor("Select TimbradoCodigoQR From GARDELIXFacCFD Where NumFac = '1003'"));
            }
            finally
            {
                Bd.Ejecuta("Update GARDELIXFacSerie Set CFDIFormatoPDF = 1 Where SerieCFD = 'A'");
                Bd.Ejecuta("Update GARDELIXFacCFD Set TimbradoCodigoQR = NULL Where NumFac = '1003'");
            }
        }

        [Fact]
        public void ContraseñaEquivocadaNoLeeElCertificado()
        {
            // A wrong password fails on reading the certificate, before the signing step.
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "1001", "JPEREZ", "otra", "1");
            Assert.Equal(1, corrida.Salida);
            Assert.Contains("Error al Leer el Certificado", corrida.Log);
            Assert.DoesNotContain("Firmado del Comprobante", corrida.Log);
        }
    }
}
