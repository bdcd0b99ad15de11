using System.Xml.Serialization;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.buzonfiscal.com/ns/addenda/bf/2")]
public enum DescripcionType
{
    
    /// <remarks/>
    Factura,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Nota de Credito")]
    NotadeCredito,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Nota de Cargo")]
    NotadeCargo,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Recibo de Honorarios")]
    RecibodeHonorarios,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Recibo de Arrendamiento")]
    RecibodeArrendamiento,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Carta Porte")]
    CartaPorte,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Comprobante Simplificado")]
    ComprobanteSimplificado,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Donativo Deducible")]
    DonativoDeducible,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Estado de Cuenta")]
    EstadodeCuenta,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Comprobante Fiscal Digital para el Sector Primario")]
    ComprobanteFiscalDigitalparaelSectorPrimario,
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.buzonfiscal.com/ns/addenda/bf/2")]
public enum NombreCortoType
{
    
    /// <remarks/>
    FAC,
    
    /// <remarks/>
    NCR,
    
    /// <remarks/>
    NCA,
    
    /// <remarks/>
    RHO,
    
    /// <remarks/>
    RAR,
    
    /// <remarks/>
    CPO,
    
    /// <remarks/>
    CSI,
    
    /// <remarks/>
    DDE,
    
    /// <remarks/>
    SP,
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.buzonfiscal.com/ns/addenda/bf/2")]
public enum RetencionTypeImpuesto {
    
    /// <remarks/>
    ISR,
    
    /// <remarks/>
    IVA,
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.buzonfiscal.com/ns/addenda/bf/2")]
[System.Xml.Serialization.XmlRootAttribute("AddendaBuzonFiscal", Namespace="http://www.buzonfiscal.com/ns/addenda/bf/2", IsNullable=false)]
public partial class AddendaBuzonFiscalType
{
}
