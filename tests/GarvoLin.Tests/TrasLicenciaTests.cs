/*
 * Calls the database writers each job uses after stamping, with the stamped CFDI of invoice 1003
 * as the XML, and reads the rows back. It covers the invoice, credit-note and payment CFDI tables,
 * the updates on the invoice, credit-note, payment and series rows, the cancellation mark, and the
 * XML reader for CFDI 3.3 and 3.2. Every test undoes its writes in finally, back to values the
 * other classes assert, such as FolioCFD 100 and CFDCancelado 0.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using GarvoLin.dbGARDELIX;
using Xunit;

namespace GarvoLin.Tests
{
    // What each job does once the SDK has signed and stamped, called directly: the licence refuses every
    // signing here, so these calls begin behind it, with the sample's stamped CFDI.
    [Collection("GARDELIX")]
    public class TrasLicenciaTests
    {
        /// <summary>
        /// A short byte array stored as the QR image and compared back unchanged.
        /// </summary>
        private static readonly byte[] Qr = { 0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9 };
        /// <summary>
        /// A fixed creation time, so the value read back can be compared exactly.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2019, 11, 21, 10, 0, 0);

        private static string XmlTimbrado()
        {
            return (string)Bd.Valor("Select CFDXML From GARDELIXFacCFD Where NumFac = '1003'");
        }

        [Fact]
        public void FacturaGuardaElCfdiYActualizaFacturaYSerie()
        {
            string xml = XmlTimbrado();
            string archivo = Path.GetTempFileName();
            using (SqlConnection conexion = Bd.Abre())
            using (SqlConnection conexion1 = Bd.Abre())
            {
                try
                {
                    var cfd = new GARDELIXFacCFD();
                    // After the XML come the original chain, certificate number, user, creation
                    // time, total, tax, UUID, stamp time, SAT certificate and seal, issuer RFC,
                    // base file name and QR; 1571.80 is the lines' 1500.00 less the 145.00
                    // discount plus 216.80 of tax.
                    cfd.InsertaCfdi("1001", "A", "101", "SELLO", xml, "||cadena||", "30001000000400002434", "JPEREZ", Fecha, 1571.80m, 216.80m,
                        "UUID-1001", "2019-11-21T10:01:00", "30001000000400002495", "SELLOSAT", "EKU9003173C9", "EKU9003173C9_FAC_A000101_20191121", Qr, conexion);
                    Assert.Equal("", cfd.Error);
                    var leido = new GARDELIXFacCFD();
                    leido.LeeFacCFD("1001", conexion);
                    Assert.True(leido.ExisteFolio);
                    Assert.Equal("101", leido.FolioC);
                    Assert.Equal(xml, leido.Xml);
                    // The file name is stored without extension and handed back with ".pdf"
                    // appended.
                    Assert.Equal("EKU9003173C9_FAC_A000101_20191121.pdf", leido.NombreCFD);
                    Assert.Equal(Fecha, leido.FechaAlta);
                    Assert.Equal(Qr, (byte[])Bd.Valor("Select TimbradoCodigoQR From GARDELIXFacCFD Where NumFac = '1001'"));

                    var factura = new GARDELIXFac();
                    // Links the sales invoice to its CFDI by writing series, folio, CFDI version
                    // and UUID; the query joins the four columns with pipes to check them as one
                    // value.
                    factura.ActualizaFactura("1001", "A", "101", "33", "UUID-1001", conexion);
                    Assert.Equal("", factura.Error);
                    Assert.Equal("A|101|33|UUID-1001", Bd.Valor("Select SerieCFD + '|' + FacturaCFD + '|' + CFDIVersion + '|' + UUID From GARDELIXFac Where NumFac = '1001'"));

                    var serie = new GARDELIXFacSerie();
                    // Stores 101 as the last folio used, so the next read returns 102.
                    serie.ActualizaFacSerie("A", "101", conexion);
                    Assert.Equal("", serie.Error);
                    serie.LeeGARDELIXFacSerie("A", conexion);
                    Assert.Equal(102, serie.FolioFacturaC);

                    File.WriteAllText(archivo, "<cfdi:Concepto Descripcion=\"SERVICIO DE LIMPIEZA INDUSTRIAL\" />");
                    var detalle = new GARDELIXFacDet();
                    // ReemplazaDescripcion rewrites the Descripcion attribute in the file from the
                    // invoice's lines; the result pinned here has two spaces after DE.
                    detalle.ReemplazaDescripcion("1001", archivo, conexion, conexion1);
                    Assert.Equal("", detalle.ErrorR);
                    Assert.Contains("Descripcion=\"SERVICIO DE  LIMPIEZA INDUSTRIAL\"", File.ReadAllText(archivo));
                }
                finally
                {
                    File.Delete(archivo);
                    // Cleanup leaves no CFDI row for 1001, the link columns NULL and FolioCFD at
                    // 100, which reads as next folio 101.
                    Bd.Ejecuta("Delete From GARDELIXFacCFD Where NumFac = '1001'");
                    Bd.Ejecuta("Update GARDELIXFac Set SerieCFD = NULL, FacturaCFD = NULL, CFDIVersion = NULL, UUID = NULL Where NumFac = '1001'");
                    Bd.Ejecuta("Update GARDELIXFacSerie Set FolioCFD = 100 Where SerieCFD = 'A'");
                }
            }
        }

        [Fact]
        public void NotaDeCreditoGuardaElCfdiYActualizaLaNota()
        {
            string xml = XmlTimbrado();
            using (SqlConnection conexion = Bd.Abre())
            {
                try
                {
                    var cfd = new SAVNCredCFD();
                    // The same writer shape as for invoices; 232.00 lands in NCreditoTotal, and
                    // 32.00 is 16% of the remaining 200.00.
                    cfd.InsertaCfdi("301", "A", "101", "SELLO", xml, "||cadena||", "30001000000400002434", "JPEREZ", Fecha, 232.00m, 32.00m,
                        "UUID-301", "2019-11-22T10:01:00", "30001000000400002495", "SELLOSAT", "EKU9003173C9", "EKU9003173C9_NCRED_A000101_20191122", Qr, conexion);
                    Assert.Equal("", cfd.Error);
                    var leido = new SAVNCredCFD();
                    leido.LeeNCredCFD("301", conexion);
                    Assert.True(leido.ExisteFolio);
                    Assert.Equal("101", leido.FolioC);
                    Assert.Equal(xml, leido.Xml);
                    Assert.Equal(232.00m, Bd.Valor("Select NCreditoTotal From SAVNCredCFD Where NCredito = 301"));

                    var nota = new SAVNCred();
                    // Unlike ActualizaFactura this takes no UUID; the folio text "101" is stored
                    // as the number 101 in NCreditoCFD.
                    nota.ActualizaNCred("301", "A", "101", "33", conexion);
                    Assert.Equal("", nota.Error);
                    Assert.Equal(101, Bd.Valor("Select NCreditoCFD From SAVNCred Where NCredito = '301'"));
                }
                finally
                {
                    Bd.Ejecuta("Delete From SAVNCredCFD Where NCredito = 301");
                    Bd.Ejecuta("Update SAVNCred Set SerieCFD = NULL, NCreditoCFD = NULL, CFDIVersion = NULL Where NCredito = '301'");
                }
            }
        }

        [Fact]
        public void RegistroDeCobroGuardaElCfdiYActualizaElCobro()
        {
            using (SqlConnection conexion = Bd.Abre())
            {
                try
                {
                    var cfd = new GARDELIXFactCobMCFD();
                    // Two rows differing only in series, B and A, let ActualizaXml on A be checked
                    // to leave B's XML untouched; the payment date goes in as separate year, month
                    // and day texts.
                    cfd.InsertaCfdi("B", "501", "B", "501", "SELLO", XmlTimbrado(), "||cadena||", "30001000000400002434", "CAJA1", Fecha, 0m, 82.76m,
                        "UUID-B501", "2019-11-25T10:31:00", "30001000000400002495", "SELLOSAT", "", "2019", "11", "25", "EKU9003173C9_COB_B000501_20191125", Qr, 0, "33", conexion);
                    cfd.InsertaCfdi("A", "501", "A", "501", "SELLO", XmlTimbrado(), "||cadena||", "30001000000400002434", "CAJA1", Fecha, 0m, 82.76m,
                        "UUID-501", "2019-11-25T10:31:00", "30001000000400002495", "SELLOSAT", "", "2019", "11", "25", "EKU9003173C9_COB_A000501_20191125", Qr, 0, "33", conexion);
                    Assert.Equal("", cfd.Error);
                    var leido = new GARDELIXFactCobMCFD();
                    // The row is found by series and number, and the stored file name comes back
                    // with ".pdf" appended.
                    leido.LeeCobro("A", "501", conexion);
                    Assert.Equal("EKU9003173C9_COB_A000501_20191125.pdf", leido.NombreArchivo);
                    cfd.ActualizaXml("A", "501", "<cfdi:Comprobante />", conexion);
                    Assert.Equal("", cfd.Error);
                    Assert.Equal("<cfdi:Comprobante />", Bd.Valor("Select CFDXML From GARDELIXFactCobMCFD Where Serie = 'A'"));
                    Assert.Equal(XmlTimbrado(), Bd.Valor("Select CFDXML From GARDELIXFactCobMCFD Where Serie = 'B'"));

                    var cobro = new GARDELIXFactCobM();
                    // Writes the series, payment folio and UUID onto multiple payment 501.
                    cobro.ActualizaCobroM("501", "A", "501", "33", "UUID-501", conexion);
                    Assert.Equal("", cobro.Error);
                    Assert.Equal("A|501|UUID-501", Bd.Valor("Select SerieCFD + '|' + CobroCFD + '|' + UUID From GARDELIXFactCobM Where CobroMultiple = '501'"));
                }
                finally
                {
                    // The whole table is emptied, since TrabajosTests expects no payment CFDI rows
                    // at all.
                    Bd.Ejecuta("Delete From GARDELIXFactCobMCFD");
                    Bd.Ejecuta("Update GARDELIXFactCobM Set SerieCFD = NULL, CobroCFD = NULL, CFDIVersion = NULL, UUID = NULL Where CobroMultiple = '501'");
                }
            }
        }

        [Fact]
        public void CancelacionMarcaElCfdiCancelado()
        {
            using (SqlConnection conexion = Bd.Abre())
            {
                try
                {
                    var cfd = new GARDELIXFacCFD();
                    // Sets CFDCancelado to 1 on the stored CFDI; finally puts it back to 0, the
                    // value the cancellation job test expects to stay.
                    cfd.ActualizaFacCFDCancelacion("1003", conexion);
                    Assert.Equal("", cfd.Error);
                    Assert.Equal(1, Convert.ToInt32(Bd.Valor("Select CFDCancelado From GARDELIXFacCFD Where NumFac = '1003'")));
                }
                finally
                {
                    Bd.Ejecuta("Update GARDELIXFacCFD Set CFDCancelado = 0 Where NumFac = '1003'");
                }
            }
        }

        [Fact]
        public void LeeXmlLeeUnCfdi33YUno32()
        {
            string archivo = Path.GetTempFileName();
            try
            {
                File.WriteAllText(archivo, XmlTimbrado());
                var v33 = new Xml();
                // LeeXml reads from a file path and exposes each field as the text written in the
                // document, so totals keep their two decimals.
                v33.LeeXml(archivo);
                Assert.Equal("3.3", v33.Version);
                Assert.Equal("2019-11-20T09:15:00", v33.FechaEmision);
                Assert.Equal("116.00", v33.Total);
                Assert.Equal("XAXX010101000", v33.RFCReceptor);
                Assert.Equal("8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A", v33.UUID);
                Assert.Equal("100.00", v33.SubTotal);
                Assert.Equal("30001000000400002495", v33.NoCertificadoSAT);
                // The chain comes from the stamp element: its version, UUID, stamp time, CFD seal
                // and SAT certificate number, joined by single pipes and framed by double pipes.
                Assert.Equal("||1.1|8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A|2019-11-20T09:16:02|bW9ja1NlbGxvQ0ZEMTAwMw==|30001000000400002495||", v33.CadenaOriginal);

                // A 3.2 document uses lower-case attribute names and stamp version 1.0, so the
                // reader must take serie, folio, subTotal, total and the issuer rfc from those
                // names, with folio exposed as Factura.
                File.WriteAllText(archivo, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" version=\"3.2\"" +
                    " serie=\"B\" folio=\"50\" fecha=\"2016-05-10T12:00:00\" sello=\"U0VMTE8=\" noCertificado=\"30001000000300023708\" certificado=\"Q0VSVA==\"" +
                    " subTotal=\"100.00\" descuento=\"0.00\" total=\"116.00\"><cfdi:Emisor rfc=\"EKU9003173C9\"/><cfdi:Receptor rfc=\"XAXX010101000\"/>" +
                    "<cfdi:Complemento><tfd:TimbreFiscalDigital version=\"1.0\" UUID=\"0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9\" FechaTimbrado=\"2016-05-10T12:01:00\"" +
                    " selloCFD=\"U0VMTE8=\" noCertificadoSAT=\"20001000000100005761\" selloSAT=\"U0FU\"/></cfdi:Complemento></cfdi:Comprobante>");
                var v32 = new Xml();
                v32.LeeXml(archivo);
                Assert.Equal("3.2", v32.Version);
                Assert.Equal("B", v32.Serie);
                Assert.Equal("50", v32.Factura);
                Assert.Equal("100.00", v32.SubTotal);
                Assert.Equal("116.00", v32.Total);
                Assert.Equal("EKU9003173C9", v32.RFCEmisor);
                // The same chain layout holds for 3.2, with the seal and certificate number taken
                // from selloCFD and noCertificadoSAT.
                Assert.Equal("||1.0|0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9|2016-05-10T12:01:00|U0VMTE8=|20001000000100005761||", v32.CadenaOriginal);
            }
            finally
            {
                File.Delete(archivo);
            }
        }
    }
}
