// Stand-in for SCISA's e-Fact SDK (Scisa.eFact.SDK.CFDI): the little of the CFDI 3.2 model that
// the cancellation of a 3.2 document reads.
using System.Xml;
using System.Xml.Serialization;

namespace Scisa.eFact.SDK.CFDI
{
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class Comprobante
    {
        [XmlAttribute] public string version { get; set; }
        [XmlAttribute] public string serie { get; set; }
        [XmlAttribute] public string folio { get; set; }

        public static Comprobante CargarArchivo(string archivo)
        {
            using (var lector = XmlReader.Create(archivo))
            {
                return (Comprobante)new XmlSerializer(typeof(Comprobante)).Deserialize(lector);
            }
        }
    }

    public class ComprobanteEmisor
    {
        [XmlAttribute] public string rfc { get; set; }
    }
}
