// Stand-in for SCISA's e-Fact SDK (Scisa.eFact.SDK3.CFDI): the CFDI 3.3 model that GarvoLin fills,
// mapped to the SAT's XML (cfdi, http://www.sat.gob.mx/cfd/3) with XmlSerializer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Scisa.eFact.SDK3.CFDI
{
    /// <summary>
    /// Unlike the CFDI 3.3 Comprobante that the SDK models, this class has no Sello, NoCertificado,
    /// Certificado or Confirmacion attributes and no CfdiRelacionados element, so those are dropped
    /// when a file is loaded and never written.
    /// </summary>
    [XmlRoot("Comprobante", Namespace = Comprobante.NamespaceCfdi)]
    public class Comprobante
    {
        public const string NamespaceCfdi = "http://www.sat.gob.mx/cfd/3";

        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlIgnore] public DateTime Fecha { get; set; }
        [XmlAttribute("Fecha")]
        public string FechaTexto
        {
            get { return Fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
            set { Fecha = DateTime.Parse(value, CultureInfo.InvariantCulture); }
        }
        [XmlAttribute] public string FormaPago { get; set; }
        [XmlAttribute] public string CondicionesDePago { get; set; }
        [XmlAttribute] public decimal SubTotal { get; set; }
        [XmlAttribute] public decimal Descuento { get; set; }
        [XmlIgnore] public bool DescuentoSpecified { get; set; }
        [XmlAttribute] public string Moneda { get; set; }
        [XmlAttribute] public decimal TipoCambio { get; set; }
        [XmlIgnore] public bool TipoCambioSpecified { get; set; }
        [XmlAttribute] public decimal Total { get; set; }
        [XmlAttribute] public string TipoDeComprobante { get; set; }
        [XmlAttribute] public string MetodoPago { get; set; }
        [XmlAttribute] public string LugarExpedicion { get; set; }

        public ComprobanteEmisor Emisor { get; set; }
        public ComprobanteReceptor Receptor { get; set; }
        [XmlArrayItem("Concepto")] public List<ComprobanteConcepto> Conceptos { get; set; } = new List<ComprobanteConcepto>();
        public ComprobanteImpuestos Impuestos { get; set; } = new ComprobanteImpuestos();
        public ComprobanteComplemento Complemento { get; set; }
        public ComprobanteAddenda Addenda { get; set; }

        private static readonly XmlSerializer serializador = new XmlSerializer(typeof(Comprobante));

        public static Comprobante CargarArchivo(string archivo)
        {
            using (var lector = XmlReader.Create(archivo))
            {
                return (Comprobante)serializador.Deserialize(lector);
            }
        }

        public string Serialize(bool sangria)
        {
            var texto = new Utf8StringWriter();
            var espacios = new XmlSerializerNamespaces();
            espacios.Add("cfdi", NamespaceCfdi);
            using (var escritor = XmlWriter.Create(texto, new XmlWriterSettings { Indent = sangria }))
            {
                serializador.Serialize(escritor, this, espacios);
            }
            return texto.ToString();
        }

        public void GuardarArchivo(string archivo, bool sangria)
        {
            File.WriteAllText(archivo, Serialize(sangria), new UTF8Encoding(false));
        }

        public void AgregarComplementoPagos(Pagos pagos)
        {
            if (Complemento == null)
            {
                Complemento = new ComprobanteComplemento();
            }
            var documento = new XmlDocument();
            using (XmlWriter escritor = documento.CreateNavigator().AppendChild())
            {
                var espacios = new XmlSerializerNamespaces();
                espacios.Add("pago10", Pagos.NamespacePagos);
                new XmlSerializer(typeof(Pagos)).Serialize(escritor, pagos, espacios);
            }
            Complemento.Any.Add(documento.DocumentElement);
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }
    }

    public class ComprobanteEmisor
    {
        [XmlAttribute] public string Rfc { get; set; }
        [XmlAttribute] public string Nombre { get; set; }
        [XmlAttribute] public string RegimenFiscal { get; set; }
    }

    public class ComprobanteReceptor
    {
        [XmlAttribute] public string Rfc { get; set; }
        [XmlAttribute] public string Nombre { get; set; }
        [XmlAttribute] public string UsoCFDI { get; set; }
    }

    public class ComprobanteConcepto
    {
        [XmlAttribute] public string ClaveProdServ { get; set; }
        [XmlAttribute] public string NoIdentificacion { get; set; }
        [XmlAttribute] public decimal Cantidad { get; set; }
        [XmlAttribute] public string ClaveUnidad { get; set; }
        [XmlAttribute] public string Unidad { get; set; }
        [XmlAttribute] public string Descripcion { get; set; }
        [XmlAttribute] public decimal ValorUnitario { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
        [XmlAttribute] public decimal Descuento { get; set; }
        [XmlIgnore] public bool DescuentoSpecified { get; set; }
        public ComprobanteConceptoImpuestos Impuestos { get; set; }
    }

    public class ComprobanteConceptoImpuestos
    {
        [XmlArrayItem("Traslado")] public List<ComprobanteConceptoImpuestosTraslado> Traslados { get; set; }
    }

    public class ComprobanteConceptoImpuestosTraslado
    {
        [XmlAttribute] public decimal Base { get; set; }
        [XmlAttribute] public string Impuesto { get; set; }
        [XmlAttribute] public string TipoFactor { get; set; }
        [XmlAttribute] public string TasaOCuota { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
        [XmlIgnore] public bool ImporteSpecified { get; set; }
    }

    public class ComprobanteImpuestos
    {
        [XmlArrayItem("Retencion")] public List<ComprobanteImpuestosRetencion> Retenciones { get; set; }
        [XmlArrayItem("Traslado")] public List<ComprobanteImpuestosTraslado> Traslados { get; set; }
        [XmlAttribute] public decimal TotalImpuestosTrasladados { get; set; }
        [XmlIgnore] public bool TotalImpuestosTrasladadosSpecified { get; set; }
    }

    /// <summary>
    /// Unlike the CFDI 3.3 Retencion, which carries Impuesto and Importe, this class has no
    /// members, so each retention is written as an empty element and read back without its data.
    /// </summary>
    public class ComprobanteImpuestosRetencion
    {
    }

    public class ComprobanteImpuestosTraslado
    {
        [XmlAttribute] public string Impuesto { get; set; }
        [XmlAttribute] public string TipoFactor { get; set; }
        [XmlAttribute] public string TasaOCuota { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
    }

    public class ComprobanteComplemento
    {
        [XmlAnyElement] public List<XmlElement> Any { get; set; } = new List<XmlElement>();
    }

    public class ComprobanteAddenda
    {
        [XmlAnyElement] public List<XmlElement> Any { get; set; } = new List<XmlElement>();
    }
}
