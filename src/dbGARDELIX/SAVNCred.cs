/*
 * Loads one SAVNCred row selected by NCredito into public fields, rounding amounts and mapping
 * currency names. It can also write the assigned series, folio and version back to that row. Both
 * methods use an open SqlConnection supplied by the caller and report failures through Error
 * instead of throwing.
 */
using System;
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class SAVNCred
    {
        public string Error = "";
        public decimal SubTotal = 0;
        public string CondicionesDePago = "";
        public decimal Descuento = 0;
        public decimal Total = 0;
        public string Unidad = "";
        public decimal ValorUnitario = 0;
        public decimal Importe = 0;
        public decimal PorcIva = 0;
        public decimal IVA = 0;
        public int Cantidad = 0;
        public string NoIdentificacion = "";
        public string Descripcion = "";
        public string MotivoDescuento = "";
        public string Cliente = "";
        public DateTime FechaNCred;
        public string FechaStr = "";
        public string Moneda = "";
        /// <summary>
        /// Stays 1 unless LeeNCred reads Paridad for a currency other than PESOS.
        /// </summary>
        public decimal TipoCambio = 1;
        public string TotalLetra = "";
        public string Vendedor = "";
        public string Comentario = "";
        public string Referencia = "";
        public bool DescuentoSpecified = false;
        public string MetododePago = "";
        public string NumCtaPago = "";
        public string DireccionFE = "";
        public string Concepto = "";
        public string FormaPago = "";
        public string UsoCFDI = "";

        private StrWrite Str = new StrWrite();
        
        public void LeeNCred (string NotaCredito, SqlConnection Coneccion)
        {
                   
            SqlDataReader myReader = null;
            try
            {

                // FechaC joins the row's Fecha in style 111 (yyyy/mm/dd) with the server's current
                // time in style 108 (hh:mi:ss) plus .000. The date therefore comes from the
                // record, but the time comes from the query.
                SqlCommand myCommand = new SqlCommand("Select *,CONVERT(VARCHAR(10),Fecha,111)+' '+CONVERT(CHAR(8), GetDate(), 108)+'.000' As FechaC From SAVNCred Where NCredito = @NCredito", Coneccion);
                myCommand.Parameters.Add("@NCredito", System.Data.SqlDbType.VarChar).Value = NotaCredito ?? "";
                myReader = myCommand.ExecuteReader();
              
                  if (myReader.HasRows)
                {

                myReader.Read ();
                     
                    CondicionesDePago = "PAGO EN UNA SOLA EXHIBICION";
  
                // Math.Round uses banker's rounding, so 10.125 becomes 10.12 and 10.135 becomes
                // 10.14. PorcIva is kept unrounded. A NULL or non-decimal column throws into the
                // catch.
                SubTotal = Math.Round((decimal)myReader["SubTotal"], 2);
                Descuento = 0;
                DescuentoSpecified = false;
                Total = Math.Round((decimal)myReader["Total"], 2);
                PorcIva = (decimal)myReader["PorcIva"];
                IVA = Math.Round((decimal)myReader["Iva"],2);
                Cliente = myReader["Cliente"].ToString();
                FechaStr = myReader["FechaC"].ToString();
                // After this step the text has the form yyyy-mm-dd hh:mi:ss.000, which
                // DateTime.Parse reads under the current culture.
                FechaStr = FechaStr.Replace("/", "-");
                FechaNCred = DateTime.Parse (FechaStr);
                Moneda = myReader["Moneda"].ToString();
                TotalLetra = myReader["TotalLetra"].ToString();
                Vendedor = myReader["Vendedor"].ToString();
                Comentario = myReader["Comentario"].ToString();
                Referencia = myReader["Referencia"].ToString();
                MetododePago = myReader["MetododePago"].ToString();
                NumCtaPago = myReader["NumCtaPago"].ToString();
                DireccionFE = myReader["DireccionFE"].ToString();
                Concepto = myReader["Concepto"].ToString();


                // This check reads the raw Moneda before the mapping below; after the mapping,
                // PESOS would be MXN and Paridad would be read. Only PESOS and DOLARES are mapped.
                if (Moneda != "PESOS")
                {
                  TipoCambio = (decimal)myReader["Paridad"];
                }

                if (Moneda == "PESOS") { Moneda = "MXN"; }

                if (Moneda == "DOLARES") { Moneda = "USD"; }

                FormaPago = myReader["FormaDePago"].ToString();

                UsoCFDI = myReader["UsoCFDI"].ToString();


                }
                else
                {
                    Error = "Error.No se encontró la Nota de Crédito: " + NotaCredito;
                    
                }
                myReader.Close();

            }
            catch (Exception ex)
            {
                // A failed read can leave fields partly filled. Error is never cleared by
                // LeeNCred.
                myReader?.Close();
                Error = "Error." + ex.Message;
            }
            finally
            {
            }

            

        }
        /// <summary>
        /// Clears Error, then writes SerieC, FolioC and CFDIVersion to the row whose NCredito
        /// matches. FolioC is bound as Int, so non-numeric text fails at execution and sets Error.
        /// </summary>
        public void ActualizaNCred(string NotaCredito, string SerieC, string FolioC, string CFDIVersion, SqlConnection Coneccion)
         {


            try
            {

                Error = "";

                string sqlUpdate;

                sqlUpdate = "Update SAVNCred SET SerieCFD = @SerieCFD,NCreditoCFD = @NCreditoCFD, CFDIVersion = @CFDIVersion Where NCredito = @NCredito ";

                SqlCommand myCommand2 = new SqlCommand(sqlUpdate, Coneccion);

                myCommand2.Parameters.Add("@SerieCFD", System.Data.SqlDbType.VarChar);

                myCommand2.Parameters["@SerieCFD"].Value = SerieC;

                myCommand2.Parameters.Add("@NCreditoCFD", System.Data.SqlDbType.Int);

                myCommand2.Parameters["@NCreditoCFD"].Value = FolioC;

                myCommand2.Parameters.Add("@CFDIVersion", System.Data.SqlDbType.VarChar).Value = CFDIVersion ?? "";

                myCommand2.Parameters.Add("@NCredito", System.Data.SqlDbType.VarChar).Value = NotaCredito ?? "";

                myCommand2.ExecuteNonQuery();



            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }
            finally
            {
                
            }

       
                            


        }


    }
}
