// Stand-in for SCISA's e-Fact SDK (Scisa.eFact.SDK3.CFDI): the payments complement (pago10) and the
// stamp (tfd) that a stamped CFDI carries in its Complemento.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Scisa.eFact.SDK3.CFDI
{
    [XmlRoot("Pagos", Namespace = Pagos.NamespacePagos)]
    public class Pagos
    {
        public const string NamespacePagos = "http://www.sat.gob.mx/Pagos";

        [XmlAttribute] public string Version { get; set; } = "1.0";
        [XmlElement("Pago")] public List<PagosPago> Pago { get; set; } = new List<PagosPago>();
    }

    public class PagosPago
    {
        [XmlIgnore] public DateTime FechaPago { get; set; }
        [XmlAttribute("FechaPago")]
        public string FechaPagoTexto
        {
            get { return FechaPago.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
            set { FechaPago = DateTime.Parse(value, CultureInfo.InvariantCulture); }
        }
        [XmlAttribute] public string FormaDePagoP { get; set; }
        [XmlAttribute] public string MonedaP { get; set; }
        [XmlAttribute] public decimal TipoCambioP { get; set; }
        [XmlIgnore] public bool TipoCambioPSpecified { get; set; }
        [XmlAttribute] public decimal Monto { get; set; }
        [XmlElement("DoctoRelacionado")] public List<PagosPagoDoctoRelacionado> DoctoRelacionado { get; set; } = new List<PagosPagoDoctoRelacionado>();
    }

    public class PagosPagoDoctoRelacionado
    {
        [XmlAttribute] public string IdDocumento { get; set; }
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlAttribute] public string MonedaDR { get; set; }
        [XmlAttribute] public decimal TipoCambioDR { get; set; }
        [XmlIgnore] public bool TipoCambioDRSpecified { get; set; }
        [XmlAttribute] public string MetodoDePagoDR { get; set; }
        [XmlAttribute] public string NumParcialidad { get; set; }
        [XmlAttribute] public decimal ImpSaldoAnt { get; set; }
        [XmlIgnore] public bool ImpSaldoAntSpecified { get; set; }
        [XmlAttribute] public decimal ImpPagado { get; set; }
        [XmlIgnore] public bool ImpPagadoSpecified { get; set; }
        [XmlAttribute] public decimal ImpSaldoInsoluto { get; set; }
        [XmlIgnore] public bool ImpSaldoInsolutoSpecified { get; set; }
    }

    [XmlRoot("TimbreFiscalDigital", Namespace = TimbreFiscalDigital.NamespaceTfd)]
    public class TimbreFiscalDigital
    {
        public const string NamespaceTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string UUID { get; set; }
        [XmlAttribute] public string FechaTimbrado { get; set; }
        [XmlAttribute] public string RfcProvCertif { get; set; }
        [XmlAttribute] public string SelloCFD { get; set; }
        /// <summary>
        /// Unlike the TFD 1.1 stamp, which may carry a Leyenda attribute, this class has none, so a
        /// Leyenda is dropped on reading and the original string below never has the Leyenda field
        /// that TFD 1.1 places between RfcProvCertif and SelloCFD.
        /// </summary>
        [XmlAttribute] public string NoCertificadoSAT { get; set; }

        // The SAT's original string of the stamp (TFD 1.1): ||Version|UUID|FechaTimbrado|RfcProvCertif|SelloCFD|NoCertificadoSAT||
        [XmlIgnore]
        public string CadenaOriginalTimbreFiscalDigital
        {
            get { return "||" + string.Join("|", Version, UUID, FechaTimbrado, RfcProvCertif, SelloCFD, NoCertificadoSAT) + "||"; }
        }

        public static TimbreFiscalDigital Deserialize(Comprobante comprobante)
        {
            XmlElement timbre = comprobante.Complemento == null ? null : comprobante.Complemento.Any
                .FirstOrDefault(e => e.LocalName == "TimbreFiscalDigital" && e.NamespaceURI == NamespaceTfd);
            if (timbre == null)
            {
                throw new InvalidOperationException("El comprobante no tiene Timbre Fiscal Digital.");
            }
            return (TimbreFiscalDigital)new XmlSerializer(typeof(TimbreFiscalDigital)).Deserialize(new XmlNodeReader(timbre));
        }
    }
}
