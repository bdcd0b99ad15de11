// Stand-in for ThoughtWorks.QRCode (not served): QRCodeEncoder draws the QR code of a text,
// handing the encoding on to the QRCoder package.
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }

        public enum ERROR_CORRECTION { M }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; } = 4;
        public int QRCodeVersion { get; set; } = 7;
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }

        public Image Encode(string content)
        {
            using (var generador = new QRCodeGenerator())
            using (QRCodeData datos = generador.CreateQrCode(content, QRCodeGenerator.ECCLevel.M, requestedVersion: QRCodeVersion))
            using (var codigo = new QRCoder.QRCode(datos))
            {
                return codigo.GetGraphic(QRCodeScale);
            }
        }
    }
}
