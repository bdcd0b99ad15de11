// Stand-in for SCISA's e-Fact SDK (Scisa.eFact.SDK.Comun), which no registry serves: the licence data,
// the CSD loaded from its .cer and PKCS#8 .key files, and the QR formats.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Scisa.eFact.SDK.Comun
{
    public class Licencia
    {
        public string RFC { get; set; }
        public string Serie { get; set; }
        public long FolioInicial { get; set; }
        public long FolioFinal { get; set; }
        public string ClaveLicenciaSDK { get; set; }
        public string PACUsuario { get; set; }
        public string PACContraseña { get; set; }

        // SCISA licenses every signing, stamping and cancelling call per RFC, serie and folio range through
        // ClaveLicenciaSDK. No key can be had here, so the check refuses every call, whatever the data.
        internal void Verificar()
        {
            throw new UnauthorizedAccessException("Licencia del SDK rechazada para el RFC " + RFC + ", serie " + Serie +
                " y folios " + FolioInicial + "-" + FolioFinal + ".");
        }
    }

    public enum FormatoQR
    {
        JPG,
        ConSello
    }

    public class CertificadoSelloDigital
    {
        private X509Certificate2 certificado;
        private AsymmetricKeyParameter llavePrivada;

        public static CertificadoSelloDigital CargarDesdeArchivo(string archivoCertificado, string archivoLlavePrivada, string contraseña)
        {
            var csd = new CertificadoSelloDigital();
            csd.certificado = new X509Certificate2(File.ReadAllBytes(archivoCertificado));
            try
            {
                csd.llavePrivada = PrivateKeyFactory.DecryptKey(contraseña.ToCharArray(), File.ReadAllBytes(archivoLlavePrivada));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("No se pudo abrir la llave privada con la contraseña dada: " + ex.Message, ex);
            }
            return csd;
        }
    }
}
