/*
 * Builds CFDI invoice line items and the invoice-level IVA transfer from the GARDELIXFacDet rows
 * of one invoice, looking up SAT unit and product keys in catalog tables. LeeConceptos reads each
 * detail row and computes rounded amounts, a compounded discount and per-line IVA. It adds those
 * amounts to public total fields, which are not reset here. LeeImpuestos then turns the
 * accumulated 16% IVA into one transfer and adds it to TotalImpuestoTrasladado.
 * ReemplazaDescripcion rereads the same rows and passes description strings to
 * Globales.ReemplazaCaracter for an XML file. Failures are caught and stored in ErrorC, ErrorI or
 * ErrorR instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Scisa.eFact.SDK3.CFDI;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFacDet
    {
        /// <summary>
        /// Maps Tipo to a catalog table and key column, then returns column Campo from the first
        /// row whose key equals NoIdentificacion. It returns "" for an unknown Tipo, when no row
        /// matches, or after an exception. Campo and the table name go into the query text, so
        /// Campo must be a column of the chosen table.
        /// </summary>
        string ObtieneClaveSAT(string Campo, string NoIdentificacion, string Tipo, SqlConnection Coneccion)
        {
            string Valor = "";
            //OBTNE EL VALOR DE LA CLAVE SAT PARA LA DESCRIPCION DE LA CLAVEPROD
            
            try
            {
                string Tabla = "", CampoInv = "";
               
                if (Tipo == "SERVICIO")
                {
                    Tabla = "GARDELIXServicio";
                    CampoInv = "Servicio";
                }

                if (Tipo == "QUIMICO")
                {
                    Tabla = "GARDELIXQuimico";
                    CampoInv = "Quimico";
                }

                if (Tipo == "UNIDAD")
                {
                    Tabla = "GARDELIXUnidad";
                    CampoInv = "Nombre";
                }

                // Unknown types return before the query is built, so Tabla and CampoInv are never
                // empty in the SQL.
                if (Tipo != "UNIDAD" && Tipo != "SERVICIO" && Tipo != "QUIMICO")
                {
                    Valor = "";
                    return Valor;
                }
                
                SqlDataReader RLeerInv = null;

                SqlCommand CLeerInv = new SqlCommand("Select " + Campo + " From " + Tabla + " Where " + CampoInv + " = @NoIdentificacion ", Coneccion);
                CLeerInv.Parameters.AddWithValue("@NoIdentificacion", (object)NoIdentificacion ?? DBNull.Value);

                RLeerInv = CLeerInv.ExecuteReader();
                // Only the first matching row is read; any further matches are ignored.
                if (RLeerInv.HasRows)
                {
                    RLeerInv.Read();
                    Valor = RLeerInv[Campo].ToString();
                    RLeerInv.Close();
                    return Valor;
                }
                RLeerInv.Close();
                return Valor;                
            }
            catch (Exception Err)
            {
                // Lookup failures write to ErrorC, the same field LeeConceptos uses, so they
                // surface as concept errors.
                ErrorC = "Error." + Err.Message;
                return Valor;
            }
        }

        //DETALLE.-Obtiene los conceptos o descripcion del detalle de la factura  
        public string ErrorC = "";
        /// <summary>
        /// Detail rows are read through Coneccion while every catalog lookup runs on Coneccion1,
        /// because the open reader keeps Coneccion busy. The returned list may be partial if an
        /// exception stops the loop.
        /// </summary>
        public List<ComprobanteConcepto> LeeConceptos(string Factura, decimal PorcIva, SqlConnection Coneccion, SqlConnection Coneccion1)
        {
            ComprobanteConcepto A;
            List<ComprobanteConcepto> Detalle = new List<ComprobanteConcepto>();
            try
            {
                SqlDataReader RLeerF = null;
                SqlCommand CLeerF = new SqlCommand("Select * From GARDELIXFacDet  Where NumFac = @NumFac", Coneccion);
                CLeerF.Parameters.AddWithValue("@NumFac", (object)Factura ?? DBNull.Value);
                RLeerF = CLeerF.ExecuteReader();
                if (RLeerF.HasRows)
                {
                    while (RLeerF.Read())
                    {
                        A = new ComprobanteConcepto();
                        A.Cantidad = Math.Round((decimal)RLeerF["Cantidad"], 2);

                        A.NoIdentificacion = espaciosblanco.QuitaEspaciosBlanco(RLeerF["Clave"].ToString());
                       
                        A.Unidad = espaciosblanco.QuitaEspaciosBlanco(ObtieneClaveSAT("Unidad", A.NoIdentificacion, espaciosblanco.QuitaEspaciosBlanco(RLeerF["TipoC"].ToString()), Coneccion1));
                        A.ClaveUnidad = espaciosblanco.QuitaEspaciosBlanco(ObtieneClaveSAT("ClaveSAT", A.Unidad, "UNIDAD", Coneccion1));
                        if (RLeerF["Especificacion"].ToString() != "")
                        {
                            A.Descripcion = RLeerF["Nombre"].ToString();
                            // Trailing spaces are removed from Nombre before one space and the
                            // whitespace-collapsed Especificacion are appended.
                            A.Descripcion = A.Descripcion.TrimEnd(espacio) + ' ' + espaciosblanco.QuitaEspaciosBlanco(RLeerF["Especificacion"].ToString());
                            A.Descripcion = A.Descripcion.TrimEnd(espacio);
                        }
                        else
                        {
                            A.Descripcion = RLeerF["Nombre"].ToString();
                            A.Descripcion = A.Descripcion.TrimEnd(espacio);
                        }
                        
                        A.Descripcion = espaciosblanco.QuitaEspaciosBlanco(A.Descripcion);

                        // ValorUnitario keeps 4 decimals, but Importe is rounded to 2 from the
                        // unrounded Cantidad times Costo.
                        A.ValorUnitario = Math.Round((decimal)RLeerF["Costo"], 4, MidpointRounding.AwayFromZero);
                        A.Importe = Math.Round((decimal)RLeerF["Cantidad"] * (decimal)RLeerF["Costo"], 2, MidpointRounding.AwayFromZero);
                        // Desc1 and Desc2 compound rather than add. For example, Cantidad 2, Costo
                        // 100, Desc1 10 and Desc2 5 give 200 - 200*0.90*0.95 = 200 - 171 = 29.00.
                        A.Descuento = Math.Round((decimal)RLeerF["Cantidad"] * (decimal)RLeerF["Costo"] - (decimal)RLeerF["Cantidad"] * (decimal)RLeerF["Costo"] * (1 - (decimal)RLeerF["Desc1"] / 100) * (1 - (decimal)RLeerF["Desc2"] / 100), 2, MidpointRounding.AwayFromZero);
                        // A zero discount leaves DescuentoSpecified false, so that field is marked
                        // as not set.
                        if (A.Descuento > 0)
                        {
                            A.DescuentoSpecified = true;
                        }

                        A.ClaveProdServ = ObtieneClaveSAT("ClaveSAT", A.NoIdentificacion, espaciosblanco.QuitaEspaciosBlanco(RLeerF["TipoC"].ToString()), Coneccion1);

                        // These totals are instance fields that keep growing across calls; a new
                        // object or a manual reset is needed per invoice.
                        TotalSubtotal += A.Importe;
                        TotalDescuento += A.Descuento;

                        if (PorcIva > 0)
                        {
                            // IVA is charged on the discounted base. In the example above, (200 -
                            // 29) * 0.16 = 27.36.
                            IVAR = Math.Round((A.Importe - A.Descuento) * (PorcIva / 100), 2, MidpointRounding.AwayFromZero);

                            A.Impuestos = new ComprobanteConceptoImpuestos();
                            A.Impuestos.Traslados = new List<ComprobanteConceptoImpuestosTraslado>();
                            // For PorcIva 16, TasaOCuota becomes "0.16", then "0.160000" after
                            // padding. The comma replacement covers cultures that print a decimal
                            // comma.
                            A.Impuestos.Traslados.Add(new ComprobanteConceptoImpuestosTraslado()
                            {
                                Base = A.Importe - A.Descuento,
                                Impuesto = "002",
                                TipoFactor = "Tasa",
                                TasaOCuota = (PorcIva/100).ToString().Replace(",", ".").PadRight(8,'0'),
                                Importe = IVAR,
                                ImporteSpecified = true

                            });
                           
                            // Only lines at exactly 16% feed SubTotalIva16. Lines at other rates
                            // get line-level tax but no invoice-level sum here.
                            if (PorcIva == 16)
                            {
                                SubTotalIva16 += IVAR;
                            }
                        }

                        Detalle.Add(A);
                    }
                }
                else
                {
                    // With no detail rows, ErrorC is set and an empty list is returned.
                    ErrorC = "Error.Datos de la Factura GARDELIXFacDet-Conceptos vacios";
                }
                RLeerF.Close();
                return Detalle;
            }
            catch (Exception Err)
            {
                ErrorC = "Error." + Err.Message;
                return Detalle;
            }
        }

        //IMPUESTOS.-Obtiene el impuesto IVA que hay en el detalle de la factura         
        private EspaciosBlanco espaciosblanco = new EspaciosBlanco();
        public string ErrorI = "";
        /// <summary>
        /// Used with TrimEnd so only trailing spaces are stripped, not tabs or newlines.
        /// </summary>
        private char[] espacio = new char[] { ' ' };
        public string ErrorInfo = "";
        /// <summary>
        /// Running totals filled by LeeConceptos and LeeImpuestos; the caller reads them after
        /// those calls.
        /// </summary>
        public decimal TotalSubtotal = 0, TotalImpuestoTrasladado = 0;
        public decimal IVAR = 0;
        public decimal TotalDescuento = 0;
        public decimal SubTotalIva16 = 0;
        public Decimal PorcIva16 = 0;
        /// <summary>
        /// The SubTotalIva16 parameter hides the field of the same name, so the caller must pass
        /// the accumulated value explicitly. The result holds at most one transfer, and is empty
        /// when the amount is zero or negative.
        /// </summary>
        public List<ComprobanteImpuestosTraslado> LeeImpuestos(string Factura, decimal SubTotalIva16, SqlConnection Coneccion)
        {
            ComprobanteImpuestosTraslado A = new ComprobanteImpuestosTraslado();
            List<ComprobanteImpuestosTraslado> Detalle = new List<ComprobanteImpuestosTraslado>();
            try
            {
                ErrorI = "";
                if (SubTotalIva16 > 0)
                {
                    A = new ComprobanteImpuestosTraslado();
                    A.Importe = SubTotalIva16;
                    A.Impuesto = "002";
                    // Fixed rate string "0.160000", formatted the same way as the per-line
                    // TasaOCuota.
                    A.TasaOCuota = (.16M).ToString().Replace(",", ".").PadRight(8, '0');
                    A.TipoFactor = "Tasa";

                    // Each call adds to TotalImpuestoTrasladado, so calling twice for one invoice
                    // doubles that total.
                    TotalImpuestoTrasladado += A.Importe;

                    Detalle.Add(A);
                }
                return Detalle;
            }
            catch (Exception Err)
            {
                ErrorI = "Error." + Err.Message;
                return Detalle;
            }
        }

        //REEMPLAZA
        public void ReemplazaDescripcion(string Factura, string ArchivoXml, SqlConnection Coneccion, SqlConnection Coneccion1)
        {
            //REEMPLAZA
            try
            {
                // ErrorR is cleared at the start of each call, so it reflects only the latest run.
                ErrorR = "";
                String Descripcion = "";
                string Cadena = "";
                Globales Glo = new Globales();
                
                SqlDataReader RLeerF = null;
                SqlCommand CLeerF = new SqlCommand("Select * From GARDELIXFacDet  Where NumFac = @NumFac", Coneccion);
                CLeerF.Parameters.AddWithValue("@NumFac", (object)Factura ?? DBNull.Value);
                RLeerF = CLeerF.ExecuteReader();
                if (RLeerF.HasRows)
                {
                    while (RLeerF.Read())
                    {
                        Descripcion = "";
                        Cadena = "";
                        // Unlike LeeConceptos, Especificacion is appended without collapsing its
                        // whitespace, and in the else branch Nombre keeps its trailing spaces.
                        if (RLeerF["Especificacion"].ToString() != "")
                        {
                            Descripcion = RLeerF["Nombre"].ToString();
                            Descripcion = Descripcion.TrimEnd(espacio) + ' ' + RLeerF["Especificacion"].ToString();
                            Descripcion = Descripcion.TrimEnd(espacio);
                        }
                        else
                        {
                            Descripcion = RLeerF["Nombre"].ToString();
                        }
                        // Cadena is the whitespace-collapsed description, while Descripcion keeps
                        // the original spacing. Both are escaped before being handed on.
                        Cadena = espaciosblanco.QuitaEspaciosBlanco(Descripcion);
                        // Double quotes become &quot; so the text can sit inside an XML attribute
                        // value.
                        Cadena = Cadena.Replace("\"", "&quot;");

                        Descripcion = Descripcion.Replace("\"", "&quot;");
                        // Newlines in the uncollapsed description are replaced by '|' before it is
                        // passed along.
                        Descripcion = Descripcion.Replace("\n", "|");

                        Glo.ReemplazaCaracter(Cadena, ArchivoXml, Descripcion);
                    }
                }
                else
                {
                    ErrorR = "Error.Datos de la Factura GARDELIXFactD-Conceptos vacios";
                }              
                RLeerF.Close();
            }
            catch (Exception Err)
            {
                ErrorR = "Error. " + Err.Message;
            }
        }
        /// <summary>
        /// Holds the last ReemplazaDescripcion error, or "" after a run without one.
        /// </summary>
        public string ErrorR = "";
    }
}
