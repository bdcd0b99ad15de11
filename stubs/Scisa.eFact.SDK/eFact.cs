// Stand-in for SCISA's e-Fact SDK (Scisa.eFact.SDK3 and Scisa.eFact.SDK): the calls that sign, stamp,
// recover and cancel a CFDI are licensed by SCISA and always refused here; GenerarQC writes the JPEG QR
// of a stamped CFDI's SAT verification text through the QRCoder package.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Scisa.eFact.SDK.Comun;
using Scisa.eFact.SDK3.CFDI;
using ThoughtWorks.QRCode.Codec;

namespace Scisa.eFact.SDK3
{
    public class eFact
    {
        public static bool TestMode { get; set; }

        public static Comprobante FirmarComprobante(Licencia licencia, CertificadoSelloDigital certificado, Comprobante comprobante)
        {
            licencia.Verificar();
            return null;
        }

        public static Comprobante TimbrarComprobante(Licencia licencia, Comprobante comprobante)
        {
            licencia.Verificar();
            return null;
        }

        public static Comprobante CFDIRecoveryComprobante(Licencia licencia, Comprobante comprobante)
        {
            licencia.Verificar();
            return null;
        }

        public static string CancelarComprobante(Licencia licencia, CertificadoSelloDigital certificado, Comprobante comprobante)
        {
            licencia.Verificar();
            return null;
        }

        // The SAT's verification text: id, re, rr and tt; ConSello adds fe, the last 8 characters of the CFDI's seal.
        public static void GenerarQC(Comprobante comprobante, string archivo, FormatoQR formato)
        {
            TimbreFiscalDigital timbre = TimbreFiscalDigital.Deserialize(comprobante);
            string texto = "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id=" + timbre.UUID +
                "&re=" + comprobante.Emisor.Rfc + "&rr=" + comprobante.Receptor.Rfc +
                "&tt=" + comprobante.Total.ToString("0.######", CultureInfo.InvariantCulture);
            if (formato == FormatoQR.ConSello)
            {
                texto += "&fe=" + timbre.SelloCFD.Substring(timbre.SelloCFD.Length - 8);
            }
            var codificador = new QRCodeEncoder { QRCodeVersion = -1 };
            using (Image imagen = codificador.Encode(texto))
            {
                imagen.Save(archivo, ImageFormat.Jpeg);
            }
        }
    }
}

namespace Scisa.eFact.SDK
{
    public class eFact
    {
        public static string CancelarComprobante(Licencia licencia, CertificadoSelloDigital certificado, CFDI.Comprobante comprobante)
        {
            licencia.Verificar();
            return null;
        }
    }
}
