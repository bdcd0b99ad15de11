/*
 * Reads the rows of a credit note from SAVNCred and turns them into CFDI pieces. LeeConceptos
 * builds one concept per row, adding a transferred tax when the row has IVA, and LeeImpuestos
 * builds one tax transfer per row. ReemplazaDescripcion walks the same rows and pairs each
 * description as it was written into the XML with its original text, then hands both to
 * Globales.ReemplazaCaracter together with the XML file path. Each method reports problems in its
 * own field (ErrorC, ErrorI, ErrorR) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Scisa.eFact.SDK3.CFDI;
using Scisa.eFact.SDK3;

namespace GarvoLin.dbGARDELIX
{
    class SAVNCredDet
    {
        public string ErrorC = "";
        public string ErrorI = "";
        public string ErrorInfo = "";
        public string ErrorR = "";
        /// <summary>
        /// Shared by LeeConceptos and ReemplazaDescripcion, so the description stored in a concept
        /// and the one later passed as DescXml go through the same QuitaEspaciosBlanco call.
        /// </summary>
        EspaciosBlanco espaciosblanco = new EspaciosBlanco();
        char[] espacio = new char[] { ' ' };

        /// <summary>
        /// Returns one concept per SAVNCred row of the note. Each concept gets a fixed quantity,
        /// unit and keys, the cleaned Concepto text, and SubTotal as both its unit value and its
        /// amount. When there are no rows, it returns an empty list and sets ErrorC.
        /// </summary>
        public List<ComprobanteConcepto> LeeConceptos(string NotaCredito, SqlConnection Coneccion)
        {
            ComprobanteConcepto DatosConcepto = new ComprobanteConcepto();
            List<ComprobanteConcepto> Conceptos = new List<ComprobanteConcepto>();

            SqlDataReader DReader = null;
            try
            {
                SqlCommand Comando = new SqlCommand("Select *,CONVERT(VARCHAR(10),Fecha,111)+' '+CONVERT(CHAR(8), GetDate(), 108)+'.000' As FechaC From SAVNCred Where NCredito = @NCredito", Coneccion);
                Comando.Parameters.Add("@NCredito", System.Data.SqlDbType.VarChar).Value = NotaCredito ?? "";
                DReader = Comando.ExecuteReader();
                if (DReader.HasRows)
                {
                    while (DReader.Read())
                    {
                        // A fresh object per row, so the list entries never share one concept.
                        DatosConcepto = new ComprobanteConcepto();
                        DatosConcepto.Cantidad = 1;
                        DatosConcepto.Unidad = "SERVICIO";
                        DatosConcepto.NoIdentificacion = "00001";
                        DatosConcepto.ClaveUnidad = "E48";
                        DatosConcepto.ClaveProdServ = "01010101";
                        DatosConcepto.Descripcion = espaciosblanco.QuitaEspaciosBlanco(DReader["Concepto"].ToString());
                        // Rounds half away from zero, so a SubTotal of 10.125 becomes 10.13.
                        // ValorUnitario equals Importe because Cantidad is always 1.
                        DatosConcepto.ValorUnitario = Math.Round((decimal)DReader["SubTotal"], 2, MidpointRounding.AwayFromZero);
                        DatosConcepto.Importe = Math.Round((decimal)DReader["SubTotal"], 2, MidpointRounding.AwayFromZero);
                        // Rows whose IVA is zero or less get no Impuestos block at all.
                        if ((decimal)DReader["IVA"] > 0)
                        {
                            ///Segmento de Impuestos
                            DatosConcepto.Impuestos = new ComprobanteConceptoImpuestos();
                            DatosConcepto.Impuestos.Traslados = new List<ComprobanteConceptoImpuestosTraslado>();
                            List<ComprobanteConceptoImpuestosTraslado> Colimpuesto = DatosConcepto.Impuestos.Traslados;
                            ComprobanteConceptoImpuestosTraslado Colimp = new ComprobanteConceptoImpuestosTraslado();
                            // Base is the amount less whatever Descuento holds on the new concept;
                            // nothing in this method sets Descuento.
                            Colimp.Base = DatosConcepto.Importe - DatosConcepto.Descuento;
                            Colimp.Impuesto = "002";
                            Colimp.TipoFactor = "Tasa";
                            // The rate is PorcIva divided by 100, written as text with a dot
                            // separator and padded with zeros to eight characters. For example,
                            // PorcIva 16 gives "0.16" and then "0.160000"; the comma replacement
                            // covers cultures that print a decimal comma.
                            Colimp.TasaOCuota = (Math.Round((decimal)DReader["PorcIva"], 2, MidpointRounding.AwayFromZero) / 100).ToString().Replace(",", ".").PadRight(8, '0');
                            // Keeps four decimals here, while LeeImpuestos rounds the same IVA
                            // column to two.
                            Colimp.Importe = Math.Round((decimal)DReader["IVA"], 4, MidpointRounding.AwayFromZero);
                            // Marks Importe as present, so it is emitted along with the other
                            // traslado values.
                            Colimp.ImporteSpecified = true;
                            Colimpuesto.Add(Colimp);
                        }
                        Conceptos.Add(DatosConcepto);
                    }
                }
                else
                {
                    ErrorC = "Error.Datos de la Nota de Crédito SAVNCred-Conceptos vacios";
                }
                DReader.Close();
                return Conceptos;
            }
            catch (Exception ex)
            {
                // Closes the reader if it was opened. The concepts added before the failure are
                // still returned.
                DReader?.Close();
                ErrorC = "Error." + ex.Message;
                return Conceptos;
            }
        }

        /// <summary>
        /// Returns one transfer per row of the note, without merging rows that share a rate. Unlike
        /// LeeConceptos, it also adds rows whose IVA is zero. When there are no rows, it returns an
        /// empty list and sets ErrorI.
        /// </summary>
        public List<ComprobanteImpuestosTraslado> LeeImpuestos(string NotaCredito, SqlConnection Coneccion)
        {
            ComprobanteImpuestosTraslado DatosImpuestos = new ComprobanteImpuestosTraslado();
            List<ComprobanteImpuestosTraslado> Impuestos = new List<ComprobanteImpuestosTraslado>();

            SqlDataReader DReader = null;
            try
            {
                SqlCommand Comando = new SqlCommand("Select *,CONVERT(VARCHAR(10),Fecha,111)+' '+CONVERT(CHAR(8), GetDate(), 108)+'.000' As FechaC From SAVNCred Where NCredito = @NCredito", Coneccion);
                Comando.Parameters.Add("@NCredito", System.Data.SqlDbType.VarChar).Value = NotaCredito ?? "";
                DReader = Comando.ExecuteReader();
                if (DReader.HasRows)
                {
                    while (DReader.Read())
                    {
                            DatosImpuestos = new ComprobanteImpuestosTraslado();
                            DatosImpuestos.Importe = Math.Round((decimal)DReader["Iva"], 2, MidpointRounding.AwayFromZero);
                            DatosImpuestos.Impuesto = "002";
                            // Uses the same rate formatting as LeeConceptos, so PorcIva 16 becomes
                            // "0.160000".
                            DatosImpuestos.TasaOCuota = (Math.Round((decimal)DReader["PorcIva"], 2, MidpointRounding.AwayFromZero) / 100).ToString().Replace(",", ".").PadRight(8, '0');
                            DatosImpuestos.TipoFactor = "Tasa";
                            Impuestos.Add(DatosImpuestos);
                    }
                }
                else
                {
                    ErrorI = "Error.Datos de la Nota de Crédito SAVNCred-Impuestos vacios";
                }
                DReader.Close();
                return Impuestos;
            }
            catch (Exception ex)
            {
                DReader?.Close();
                ErrorI = "Error." + ex.Message;
                return Impuestos;
            }
        }

        /// <summary>
        /// For each row, builds DescXml, the cleaned Concepto text as LeeConceptos stored it, and
        /// DescFac, the raw text, then passes both to ReemplazaCaracter with ArchivoXml. ErrorR is
        /// cleared first, so afterwards it reflects only this run.
        /// </summary>
        public void ReemplazaDescripcion(string NotaCredito, string ArchivoXml, SqlConnection Coneccion)
        {
            SqlDataReader DReader = null;
            try
            {
                ErrorR = "";
                string DescFac = "";
                string DescXml = "";
                Globales glb = new Globales();
                SqlCommand Comando = new SqlCommand("Select * From SAVNCred Where NCredito = @NCredito", Coneccion);
                Comando.Parameters.Add("@NCredito", System.Data.SqlDbType.VarChar).Value = NotaCredito ?? "";
                DReader = Comando.ExecuteReader();
                if (DReader.HasRows)
                {
                    while (DReader.Read())
                    {
                        DescFac = "";
                        DescXml = "";
                        DescFac = DReader["Concepto"].ToString();
                        // Cleaning runs on the raw text before quotes are escaped, so
                        // QuitaEspaciosBlanco never sees the &quot; entity.
                        DescXml = espaciosblanco.QuitaEspaciosBlanco(DescFac);
                        // Double quotes are written as the XML entity &quot; in both strings, so
                        // they match how a quote appears in the XML text.
                        DescXml = DescXml.Replace("\"", "&quot;");
                        DescFac = DescFac.Replace("\"", "&quot;");
                        // Only the raw text has its newlines turned into "|": "line one\nline two"
                        // becomes "line one|line two".
                        DescFac = DescFac.Replace("\n", "|");
                        glb.ReemplazaCaracter(DescXml, ArchivoXml, DescFac);
                    }
                }
                else
                {
                    ErrorR = "Error.Datos de la Nota de Crédito SAVNCred-Conceptos vacios";
                }
                DReader.Close();
            }
            catch (Exception ex)
            {
                // Closes the reader if it was opened; rows handled before the failure have already
                // been passed to ReemplazaCaracter.
                DReader?.Close();
                ErrorR = "Error. " + ex.Message;
            }
        }
    }
}
