/*
 * Reads one invoice row from GARDELIXFac by its number into public fields, and writes the CFDI
 * serie, folio, version and UUID back onto that row. LeeFactura normalizes what it reads: amounts
 * are rounded to two decimals, currency names are mapped to codes with an exchange rate, and a
 * date string is built in SQL and parsed in .NET. Both methods report failure through Error
 * instead of throwing.
 */
using System;
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFac
    {
        public string Error = "";
        public string CondicionesDePago = "";
        public string FormaDePago = "";
        public string MotivoDescuento = "";
        public string Cliente = "";
        public string Unidad = "";
        public string NoIdentificacion = "";
        public string Descripcion = "";
        public string TotalLetra = "";
        public string Vendedor = "";
        public string Referencia = "";
        public string Comentario = "";
        public string Moneda = "";
        public string OrdCompra = "";
        public string FechaStr = "";
        public string MetododePago = "";
        public string NumCtaPago = "";
        public string Doctor = "";
        public string Paciente = "";
        public string DireccionFE = "";
        public string UsoCFDI = "";
        public decimal SubTotal ;
        public decimal IVA;
        public decimal PorcIva ;
        public decimal Total;
        public decimal Descuento;
        public decimal ValorUnitario;
        public decimal Importe;
        public decimal TipoCambio = 1; 
        public bool DescuentoSpecified;
        public DateTime FechaFactura;
        /// <summary>
        /// Runs a count query first and the full select only when the count is positive. When the
        /// invoice is missing, the fields stay untouched and Error names the invoice.
        /// </summary>
        public void LeeFactura(string Factura, SqlConnection Coneccion)
        {
            SqlDataReader MiConsulta = null;
            try
            {
                string Comando = "Select Count(*) As NumRows From GARDELIXFac  Where NumFac = @NumFac";
                SqlCommand Query = new SqlCommand(Comando, Coneccion);
                Query.Parameters.Add("@NumFac", System.Data.SqlDbType.VarChar).Value = (object)Factura ?? DBNull.Value;
                MiConsulta = Query.ExecuteReader();
                MiConsulta.Read();
                if ((int)MiConsulta["NumRows"] > 0)
                {
                    // The count reader must be closed before the next command runs, since a
                    // connection allows only one open reader unless multiple active result sets
                    // are enabled.
                    MiConsulta.Close();
                    // FechaC joins the invoice date in style 111 (yyyy/mm/dd) with the server's
                    // current time in style 108, plus .000. The IVA alias applies the percentage
                    // discount before the tax rate: SubTotal1 1000, Descuento 10 and PorcIva 16
                    // give (1000 - 100) * 0.16 = 144.
                    Comando = "Select *,CONVERT(VARCHAR(10),Fecha,111)+' '+CONVERT(CHAR(8), GetDate(), 108)+'.000' As FechaC, (SubTotal1-(SubTotal1*(Descuento/100)))*(PorcIva/100) AS IVA From GARDELIXFac  Where NumFac = @NumFac";
                    Query = new SqlCommand(Comando, Coneccion);
                    Query.Parameters.Add("@NumFac", System.Data.SqlDbType.VarChar).Value = (object)Factura ?? DBNull.Value;
                    MiConsulta = Query.ExecuteReader();
                    MiConsulta.Read();
                    CondicionesDePago = MiConsulta["Tipo"].ToString();
                    // Math.Round without a mode rounds halves to even, so 2.345 becomes 2.34 and
                    // 2.355 becomes 2.36.
                    SubTotal = System.Math.Round((decimal)MiConsulta["SubTotal1"], 2);
                    Descuento = System.Math.Round((decimal)MiConsulta["Descuento"], 2);
                    // Tested on the unrounded value, so a discount of 0.001 still counts as
                    // specified while Descuento itself rounds to 0.00.
                    DescuentoSpecified = (decimal)MiConsulta["Descuento"] > 0;
                    if(DescuentoSpecified)
                    {
                        MotivoDescuento = "Descuento";
                    }

                    
                    Total = System.Math.Round((decimal)MiConsulta["Total"], 2);
                    IVA = System.Math.Round((decimal)MiConsulta["Iva"], 2);
                    Cliente = MiConsulta["Cliente"].ToString();
                    TotalLetra = MiConsulta["TotalLetra"].ToString();
                    Vendedor = MiConsulta["Vendedor"].ToString();
                    Comentario = MiConsulta["Comentario"].ToString();
                    Referencia = MiConsulta["Referencia"].ToString();
                    Moneda = MiConsulta["Moneda"].ToString().Trim(); ;
                    FechaStr = MiConsulta["FechaC"].ToString();
                    // Replacing the slashes gives a yyyy-mm-dd hh:mm:ss.000 string before parsing.
                    FechaStr = FechaStr.Replace("/", "-");
                    FechaFactura = DateTime.Parse(FechaStr);
                    OrdCompra = MiConsulta["OrdCompra"].ToString(); 
                    MetododePago = MiConsulta["MetododePago"].ToString();

                    NumCtaPago = MiConsulta["NumCtaPago"].ToString(); 

                    // Only non-peso invoices take the rate from Paridad, so pesos keep the default
                    // of 1; a null Paridad fails the cast and lands in the catch. PESOS and
                    // DOLARES are then mapped to MXN and USD, while any other name passes through
                    // trimmed but otherwise unchanged.
                    if (Moneda != "PESOS")
                    {
                        TipoCambio = (decimal)MiConsulta["Paridad"];
                    }
                    if (Moneda == "PESOS")
                    {
                        Moneda = "MXN";
                    }
                    if (Moneda == "DOLARES")
                    {
                        Moneda = "USD";
                    }
                    DireccionFE = MiConsulta["DireccionFE"].ToString();
                    // A stored value of "1" is cleared to an empty DireccionFE.
                    if (DireccionFE == "1")
                    {
                        DireccionFE = "";
                    }
                    FormaDePago = MiConsulta["FormaDePago"].ToString();
                    UsoCFDI = MiConsulta["UsoCFDI"].ToString();
                    PorcIva = System.Math.Round((decimal)MiConsulta["PorcIva"], 2);
                }
                else
                {
                    Error = "Error.No se encontró la Factura: " + Factura;
                }
                MiConsulta.Close();
            }
            catch (Exception ex)
            {
                // The null-conditional close covers failures thrown before any reader exists, such
                // as an ExecuteReader failure.
                MiConsulta?.Close();
                Error = "Error." + ex.Message;
            }
        }
        /// <summary>
        /// Sets the CFD serie, folio, version and UUID on the row whose NumFac matches. A null
        /// Factura becomes DBNull, which matches no row, and zero matched rows still leave Error
        /// empty.
        /// </summary>
        public void ActualizaFactura(string Factura, string SerieC, string FolioC, string CFDIVersion, string UUID, SqlConnection Coneccion)
        {
            try
            {

                Error = "";
                string Comando = "Update GARDELIXFac SET SerieCFD = @SerieCFD,FacturaCFD = @FacturaCFD, CFDIVersion = @CFDIVersion, UUID = @UUID Where NumFac = @NumFac ";
                SqlCommand cmd = new SqlCommand(Comando, Coneccion);
                cmd.Parameters.Add("@SerieCFD", System.Data.SqlDbType.VarChar).Value = SerieC;
                cmd.Parameters.Add("@FacturaCFD", System.Data.SqlDbType.VarChar).Value = FolioC;
                cmd.Parameters.Add("@CFDIVersion", System.Data.SqlDbType.VarChar).Value = CFDIVersion;
                cmd.Parameters.Add("@UUID", System.Data.SqlDbType.VarChar).Value = UUID;
                cmd.Parameters.Add("@NumFac", System.Data.SqlDbType.VarChar).Value = (object)Factura ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }
        }
      }
}
