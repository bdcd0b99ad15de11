/*
 * Reads a CFDI XML file into public string fields. LeeXml reads the cfdi:Comprobante attributes
 * first because that pass sets Version. Every later section uses lowercase attribute names when
 * Version is 3.2 and capitalised names otherwise. Each element is read inside a try with an empty
 * catch, so a missing required attribute throws on .Value and silently skips the rest of that
 * element. If no ext:CadenaOriginal text is found, the chain is assembled from the stamp fields.
 */
using System;
using System.Xml;


namespace GarvoLin
{
    class Xml
    {

        /// <summary>
        /// Fields start as empty strings and LeeXml never clears them, so reusing an instance keeps
        /// values that the new file lacks. LeeXml stores the folio attribute in Factura, and it
        /// never writes Folio, the IVA and IEPS fields or the article fields.
        /// </summary>
        public string Serie = "";
        public string Factura = "";
        public string FechaEmision = "";
        public string Sello = "";
        public string NoCertificado = "";
        public string Certificado = "";
        public string UUID = "";
        public string FechaTimbrado = "";
        public string SelloCFD = "";
        public string NoCertificadoSAT = "";
        public string SelloSAT = "";
        public string CadenaOriginal = "";
        public string VersionTimbre = "";
        public string RFCEmisor = "";
        public string RFCReceptor = "";
        public string Version = "";
        public string Folio = "";
        public string SubTotal = "";
        public string Total = "";
        public string Descuento = "";
        public string IVA = "";
        public string IVAR = "";
        public string PorcIva = "";
        public string IEPS = "";
        public string PorcIeps = "";
        public string PorcIvaR = "";
        public string IEPSR = "";
        public string PorcIepsR = "";
        public string Articulos = "";
        public string FechaRemision = "";
        public string ACodigo = "";
        public string ArticulosSV = "";
        public string Traslados = "";
        public string TrasladosR = "";


        public void LeeXml(string ruta)
        {
            XmlDocument documento = new XmlDocument();


            // Load errors, such as a missing file or malformed XML, are not caught and reach the
            // caller.
            documento.Load(ruta);

            // GetElementsByTagName matches the qualified name, so the element must carry the cfdi
            // prefix literally. If several elements match, the last one's values win.
            XmlNodeList lista = documento.GetElementsByTagName("cfdi:Comprobante");
            for (int i = 0; i < lista.Count; i++)
            {
                try
                {

                        try
                            {
                            // The lowercase attribute is tried first, and Version overrides it
                            // when present. If neither exists, Version keeps its previous value,
                            // initially empty, which leads to the capitalised branch.
                            Version = lista[i].Attributes["version"].Value;
                            }
                        catch
                             {
                            }

                        try { Version = lista[i].Attributes["Version"].Value; }
                        catch
                        {
                        }
                   

                    if (Version == "3.2")
                    {

                        FechaEmision = lista[i].Attributes["fecha"].Value;
                        Sello = lista[i].Attributes["sello"].Value;
                        NoCertificado = lista[i].Attributes["noCertificado"].Value;
                        Certificado = lista[i].Attributes["certificado"].Value;
                        Total = lista[i].Attributes["total"].Value;
                        // serie, folio and descuento are optional: the null-conditional gives an
                        // empty string when one is absent, whereas the other attributes throw and
                        // end this element's read.
                        Serie = lista[i].Attributes["serie"]?.Value ?? "";
                        Factura = lista[i].Attributes["folio"]?.Value ?? "";
                        Descuento = lista[i].Attributes["descuento"]?.Value ?? "";
                        SubTotal = lista[i].Attributes["subTotal"].Value;

                    }
                    else
                    {
                        FechaEmision = lista[i].Attributes["Fecha"].Value;
                        Sello = lista[i].Attributes["Sello"].Value;
                        NoCertificado = lista[i].Attributes["NoCertificado"].Value;
                        Certificado = lista[i].Attributes["Certificado"].Value;
                        Total = lista[i].Attributes["Total"].Value;
                        Serie = lista[i].Attributes["Serie"]?.Value ?? "";
                        Factura = lista[i].Attributes["Folio"]?.Value ?? "";
                        Descuento = lista[i].Attributes["Descuento"]?.Value ?? "";
                        SubTotal = lista[i].Attributes["SubTotal"].Value;
                    }
  
                }
                catch (Exception) {
                }
            }


            lista = documento.GetElementsByTagName("cfdi:Emisor");
            for (int i = 0; i < lista.Count ; i++)
            {
                try
                {
                
                    if (Version == "3.2")
                    {
                        RFCEmisor = lista[i].Attributes["rfc"].Value;
                    }
                    else
                    {
                        RFCEmisor = lista[i].Attributes["Rfc"].Value;
                    }

                }
                catch (Exception) { }
            }

            lista = documento.GetElementsByTagName("cfdi:Receptor");
            for (int i = 0; i < lista.Count; i++)
            {

                try
                {
                    
                    if (Version == "3.2")
                    {
                        RFCReceptor = lista[i].Attributes["rfc"].Value;
                    }
                    else
                    {
                        RFCReceptor = lista[i].Attributes["Rfc"].Value;
                    }


                }
                catch (Exception) { }
            }

            lista = documento.GetElementsByTagName("tfd:TimbreFiscalDigital");
            for (int i = 0; i < lista.Count; i++)
            {

                try
                {
                
                    // UUID and FechaTimbrado have the same spelling in both branches; only the
                    // other stamp attributes change case.
                    if (Version == "3.2")
                    {
                        UUID = lista[i].Attributes["UUID"].Value;
                        FechaTimbrado = lista[i].Attributes["FechaTimbrado"].Value;
                        NoCertificadoSAT = lista[i].Attributes["noCertificadoSAT"].Value;
                        SelloSAT = lista[i].Attributes["selloSAT"].Value;
                        SelloCFD = lista[i].Attributes["selloCFD"].Value;
                        VersionTimbre = lista[i].Attributes["version"].Value;
                    }
                    else
                    {
                        UUID = lista[i].Attributes["UUID"].Value;
                        FechaTimbrado = lista[i].Attributes["FechaTimbrado"].Value;
                        NoCertificadoSAT = lista[i].Attributes["NoCertificadoSAT"].Value;
                        SelloSAT = lista[i].Attributes["SelloSAT"].Value;
                        SelloCFD = lista[i].Attributes["SelloCFD"].Value;
                        VersionTimbre = lista[i].Attributes["Version"].Value;
                    }

                }
                catch (Exception) { }
            }

            lista = documento.GetElementsByTagName("ext:CadenaOriginal");
            for (int i = 0; i < lista.Count; i++)
            {
                try
                {
                    // InnerXml keeps markup and escapes as written in the file, so &amp; stays
                    // &amp;.
                    CadenaOriginal = lista[i].InnerXml;
                }
                catch (Exception) { }
            }


            // The fallback joins five stamp fields with pipes. For example, 1.1, X, T, S and N
            // give ||1.1|X|T|S|N||, and when no stamp is found the result is eight pipes. It runs
            // only while CadenaOriginal is still empty.
            if (CadenaOriginal == "")
            {

                CadenaOriginal = "||" + VersionTimbre + "|" + UUID + "|" + FechaTimbrado + "|" + SelloCFD + "|" + NoCertificadoSAT + "||";

            }
        }
    }
}
