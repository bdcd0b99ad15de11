/*
 * Loads one multiple-payment record from GARDELIXFactCobM into public fields, and later writes the
 * series, folio, CFDI version and UUID back onto that record. LeeCobroM fills the fields from the
 * first matching row and turns the stored currency name into its ClaveSAT through a second
 * connection. ActualizaCobroM updates the row chosen by CobroMultiple. The database methods do not
 * throw: they put a message starting with "Error." into Error and return.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Scisa.eFact.SDK3.CFDI;
using Scisa.eFact.SDK3;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFactCobM
    {
        public DateTime Fecha;
        public DateTime FechaPago;
        public string Cliente = "";
        public string FormaDePago = "";
        public string Moneda = "";
        public string Capturo = "";
        /// <summary>
        /// Holds the last failure message. ActualizaCobroM clears it before writing, while
        /// LeeCobroM and ObtieneClaveMoneda only set it, so a message from an earlier call can
        /// still be here after a later success.
        /// </summary>
        public string Error = "";
        public string UsoCFDI = "";
        /// <summary>
        /// Emptied when the stored value is "1"; any other stored value is kept as it is.
        /// </summary>
        public string DireccionFE = "";        
        public decimal Monto;
        /// <summary>
        /// Kept as stored, unlike Monto and IVA, which are rounded to two decimals.
        /// </summary>
        public decimal TipoCambio;
        public decimal IVA;
        
        /// <summary>
        /// Returns the ClaveSAT of the currency whose Nombre matches. It returns an empty string
        /// when no row matches or the query fails, and only the failure case also sets Error; a
        /// null name is sent as an empty string.
        /// </summary>
        private string ObtieneClaveMoneda(string Moneda, SqlConnection Coneccion)
        {
            string ClaveMoneda = "";
            try
            {
                SqlDataReader DReader = null;
                SqlCommand Comando = new SqlCommand("Select ClaveSAT From GARDELIXMoneda Where Nombre = @Nombre ", Coneccion);
                Comando.Parameters.Add("@Nombre", System.Data.SqlDbType.VarChar).Value = Moneda ?? "";
                DReader = Comando.ExecuteReader();
                if (DReader.HasRows)
                {
                    // Only the first matching row is read.
                    DReader.Read();
                    ClaveMoneda = DReader["ClaveSAT"].ToString();
                    DReader.Close();
                    return ClaveMoneda;
                }
                else
                {
                    DReader.Close();
                    return ClaveMoneda;
                }
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Maps a payment-form name to a two-digit code, and several names share the same code. Any
        /// name not listed, including null, matches no case and yields an empty string.
        /// </summary>
        private string ObtieneFormaDePago(string FormaDePago)
        {
            string Forma = "";
            switch (FormaDePago)
            {
                case "Efectivo":
                    Forma = "01";
                    break;
                case "Cheque":
                    Forma = "02";
                    break;
                case "Transferencia":
                    Forma = "03";
                    break;
                case "Tarjeta Crédito":
                    Forma = "04";
                    break;
                case "Tarjeta Débito":
                    Forma = "28";
                    break;
                case "Cargo Automático":
                    Forma = "04";
                    break;
                case "Depósito a Cuenta":
                    Forma = "02";
                    break;
                case "Depósito Efectivo":
                    Forma = "01";
                    break;
                case "Dólares":
                    Forma = "01";
                    break;
                case "Tarjeta Nómina":
                    Forma = "99";
                    break;
                case "Otra":
                    Forma = "99";
                    break;
            }
            return Forma;
        }
        /// <summary>
        /// Copies the first row whose CobroMultiple matches into the fields. Coneccion runs this
        /// query and Coneccion1 runs the currency lookup, because DReader keeps Coneccion busy
        /// until it is closed. When no row matches, Error names the missing record and the fields
        /// keep their previous values.
        /// </summary>
        public void LeeCobroM(string CobroMultiple, SqlConnection Coneccion, SqlConnection Coneccion1)
        {
            string Fecha = "";
            SqlDataReader DReader = null;
            try
            {
                // FechaC joins the date of FechaAlta (style 111, yyyy/mm/dd) with the time of Hora
                // (style 108, hh:mm:ss) and adds ".000". FechaPago takes the date of Fecha with a
                // fixed noon time.
                SqlCommand Comando = new SqlCommand("Select *,CONVERT(VARCHAR(10),FechaAlta,111)+' '+CONVERT(CHAR(8), Hora, 108)+'.000' As FechaC,  CONVERT(VARCHAR(10),Fecha,111)+' '+CONVERT(CHAR(8), '12:00:00', 108)+'.000' As FechaPago From GARDELIXFactCobM Where CobroMultiple = @CobroMultiple ", Coneccion);
                Comando.Parameters.Add("@CobroMultiple", System.Data.SqlDbType.VarChar).Value = CobroMultiple ?? "";
                DReader = Comando.ExecuteReader();
                if (DReader.HasRows)
                {
                    DReader.Read();
                    Fecha = DReader["FechaC"].ToString();
                    // Slashes become dashes, so "yyyy/mm/dd hh:mm:ss.000" reaches DateTime.Parse
                    // as "yyyy-mm-dd hh:mm:ss.000".
                    Fecha = Fecha.Replace("/", "-");
                    this.Fecha = DateTime.Parse(Fecha);
                    this.Cliente = DReader["Cliente"].ToString();
                    this.FormaDePago = DReader["FormadePago"].ToString();
                    this.Moneda = ObtieneClaveMoneda(DReader["Moneda"].ToString(), Coneccion1);
                    this.Capturo = DReader["Capturo"].ToString();
                    // Math.Round without a mode rounds a midpoint to even, so 10.125 gives 10.12.
                    // A NULL in these columns makes the cast throw, which ends in the catch with
                    // Error set.
                    this.Monto = Math.Round((decimal)DReader["Monto"], 2);
                    this.TipoCambio = (decimal)DReader["TipoCambio"];
                    this.IVA = Math.Round((decimal)DReader["IVA"], 2);
                    this.UsoCFDI = DReader["UsoCFDI"].ToString();
                    Fecha = DReader["FechaPago"].ToString();
                    Fecha = Fecha.Replace("/", "-");
                    this.FechaPago = DateTime.Parse(Fecha);
                    this.DireccionFE = DReader["DireccionFE"].ToString();
                    if (this.DireccionFE == "1")
                    {
                        this.DireccionFE = "";
                    }
                }
                else
                {
                    Error = "Error.No se encontró el Cobro: " + CobroMultiple;
                }
                // Closed on both the found and the not-found branch before leaving.
                DReader.Close();
            }
            catch (Exception ex)
            {
                DReader?.Close();
                Error = "Error." + ex.Message;
            }
        }

        /// <summary>
        /// Writes the four values onto the row that matches CobroMultiple. The affected-row count
        /// is ignored, so a missing row changes nothing and sets no error. Only CobroMultiple is
        /// replaced by an empty string when it is null.
        /// </summary>
        public void ActualizaCobroM(string CobroMultiple, string SerieC, string FolioC, string CFDIVersion, string UUID, SqlConnection Coneccion)
        {
            try
            {
                Error = "";
                string query = "Update GARDELIXFactCobM Set SerieCFD = @SerieCFD, CobroCFD = @CobroCFD, CFDIVersion = @CFDIVersion,UUID = @UUID Where CobroMultiple = @CobroMultiple ";
                SqlCommand Comando = new SqlCommand(query, Coneccion);
                Comando.Parameters.Add("@SerieCFD", System.Data.SqlDbType.VarChar).Value = SerieC;
                Comando.Parameters.Add("@CobroCFD", System.Data.SqlDbType.VarChar).Value = FolioC;
                Comando.Parameters.Add("@CFDIVersion", System.Data.SqlDbType.VarChar).Value = CFDIVersion;
                Comando.Parameters.Add("@UUID", System.Data.SqlDbType.VarChar).Value = UUID;
                Comando.Parameters.Add("@CobroMultiple", System.Data.SqlDbType.VarChar).Value = CobroMultiple ?? "";
                Comando.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }
        }
    }
}
