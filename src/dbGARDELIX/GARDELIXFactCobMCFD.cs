/*
 * Reads and writes GARDELIXFactCobMCFD rows over an open SqlConnection supplied by the caller.
 * InsertaCfdi stores a document's seals, stamp data and QR image, ActualizaXml replaces the stored
 * XML, and LeeCobro reads back the stored file name. Each method catches its own exceptions and
 * sets Error to "Error." followed by the message. ActualizaXml and InsertaCfdi clear Error first;
 * LeeCobro does not.
 */
using System;
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFactCobMCFD
    {
        public string Error = "";
        public string Xml = "";
        public bool ExisteFolio;
        public string FolioC = "";
        /// <summary>
        /// Holds the SQL text of the last write command, with parameter names rather than values.
        /// </summary>
        public string FactCUpdateStr = "";
        public string NombreArchivo = "";
        public DateTime FechaAlta;

        /// <summary>
        /// Updates CFDXml for the row keyed by Serie and CobroMultiple. The Xml parameter hides the
        /// Xml field, so the field is not changed. Matching no row is not treated as an error.
        /// </summary>
        public void ActualizaXml(string Serie, string CobroMultiple, string Xml, SqlConnection Coneccion)
        {


            Error = "";

            try
            {

                string sql;

                sql = "Update GARDELIXFactCobMCFD Set CFDXml = @Xml " +

                    " Where Serie = @Serie" +
                    " And CobroMultiple = @CobroMultiple";

                FactCUpdateStr = sql;

                SqlCommand myCommand2 = new SqlCommand(sql, Coneccion);

                myCommand2.Parameters.Add("@Xml", System.Data.SqlDbType.Text);

                myCommand2.Parameters["@Xml"].Value = Xml;

                myCommand2.Parameters.Add("@Serie", System.Data.SqlDbType.VarChar).Value = Serie ?? "";

                myCommand2.Parameters.Add("@CobroMultiple", System.Data.SqlDbType.VarChar).Value = CobroMultiple ?? "";

                myCommand2.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }

        }

        /// <summary>
        /// Inserts one row. AprobacionNumero and AprobacionAge are written as literal zeros, and
        /// FechaAlta and FechaAltaHora both receive FechaEmision.
        /// </summary>
        public void InsertaCfdi(string Serie, string Cobro, string SerieCFD, string CobroCFD, string SelloDigital, string Xml,
             string CadenaOriginal, string Certificado, string Capturo, DateTime FechaEmision, decimal Total, decimal CobroIva,
             string UUID, string FechaTimbrado, string NoCertificadoSAT, string SelloSAT,
             string RFC, string Anio, string Mes, string Dia, string NombreArchivoPdf, Byte[] CodigoQR, int UUIDCancelado, 
            string CFDIVersion, SqlConnection Coneccion)
        {


            Error = "";

            try
            {

                string sql;

                // The column list and the Values list must stay aligned: 23 columns against 21
                // parameters plus the two zeros.
                sql = "Insert Into GARDELIXFactCobMCFD (Serie, CobroMultiple, SerieCFD, CobroCFD, NombreCFD, CFDCancelado, CFDSelloDigital" +
                    ",CFDXML,CFDCadenaOriginal,CFDCertificado, AprobacionNumero,AprobacionAge, Capturo,FechaAlta,FechaAltaHora,CobroTotal, CobroIva" +
                    ", TimbradoFolioFiscal, TimbradoFechaHora, CFDCertificadoSAT, CFDSelloDigitalSAT, TimbradoCodigoQR,CFDIVersion)" +
                    "Values(@Serie, @CobroMultiple, @SerieCFD, @CobroCFD, @NombreCFD," +
                    " @CFDCancelado, @CFDSelloDigital," +
                    "  @Xml,  @CFDCadenaOriginal,  @CFDCertificado, 0, 0, @Capturo, @Fecha,@Hora,@CobroTotal, @CobroIva," +
                    " @TimbradoFolioFiscal, @TimbradoFechaHora, @CFDCertificadoSAT, @CFDSelloDigitalSAT, @TimbradoCodigoQR,@CFDIVersion)";

                FactCUpdateStr = sql;


                SqlCommand myCommand2 = new SqlCommand(sql, Coneccion);




                myCommand2.Parameters.Add("@Serie", System.Data.SqlDbType.VarChar).Value = Serie;
                // Cobro and CobroCFD are strings bound to Int parameters, so text that is not a
                // whole number fails at execution and sets Error.
                myCommand2.Parameters.Add("@CobroMultiple", System.Data.SqlDbType.Int).Value = Cobro;
                myCommand2.Parameters.Add("@SerieCFD", System.Data.SqlDbType.VarChar).Value = SerieCFD;
                myCommand2.Parameters.Add("@CobroCFD", System.Data.SqlDbType.Int).Value = CobroCFD;
                // Appends .pdf here, so F00123 is stored as F00123.pdf; this is the value LeeCobro
                // reads into NombreArchivo.
                myCommand2.Parameters.Add("@NombreCFD", System.Data.SqlDbType.VarChar).Value = NombreArchivoPdf + ".pdf";
                myCommand2.Parameters.Add("@CFDCancelado", System.Data.SqlDbType.Bit).Value = UUIDCancelado;
                myCommand2.Parameters.Add("@CFDSelloDigital", System.Data.SqlDbType.VarChar).Value = SelloDigital;
                myCommand2.Parameters.Add("@Xml", System.Data.SqlDbType.Text).Value = Xml;
                myCommand2.Parameters.Add("@CFDCadenaOriginal", System.Data.SqlDbType.VarChar).Value = CadenaOriginal;
                myCommand2.Parameters.Add("@CFDCertificado", System.Data.SqlDbType.VarChar).Value = Certificado;
                myCommand2.Parameters.Add("@Capturo", System.Data.SqlDbType.VarChar).Value = Capturo;
                myCommand2.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime).Value = FechaEmision;
                myCommand2.Parameters.Add("@Hora", System.Data.SqlDbType.DateTime).Value = FechaEmision;
                myCommand2.Parameters.Add("@CobroTotal", System.Data.SqlDbType.Decimal).Value = Total;
                myCommand2.Parameters.Add("@CobroIva", System.Data.SqlDbType.Decimal).Value = CobroIva;
                myCommand2.Parameters.Add("@TimbradoFolioFiscal", System.Data.SqlDbType.VarChar).Value = UUID;
                myCommand2.Parameters.Add("@TimbradoFechaHora", System.Data.SqlDbType.VarChar).Value = FechaTimbrado;
                myCommand2.Parameters.Add("@CFDCertificadoSAT", System.Data.SqlDbType.VarChar).Value = NoCertificadoSAT;
                myCommand2.Parameters.Add("@CFDSelloDigitalSAT", System.Data.SqlDbType.VarChar).Value = SelloSAT;
                // The parameter size is the QR byte count, so a null CodigoQR throws on Length and
                // ends in the catch.
                myCommand2.Parameters.Add("@TimbradoCodigoQR", System.Data.SqlDbType.Image, CodigoQR.Length).Value = CodigoQR;
                myCommand2.Parameters.Add("@CFDIVersion", System.Data.SqlDbType.VarChar).Value = CFDIVersion;



                myCommand2.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }

        }

        public void LeeCobro(string serie, string CobroMultiple, SqlConnection Coneccion)
        {
            try
            {

                SqlDataReader myReader = null;
                SqlCommand myCommand = new SqlCommand("Select * From GARDELIXFactCobMCFD" +
                " Where CobroMultiple = @CobroMultiple And Serie = @Serie ", Coneccion);
                myCommand.Parameters.Add("@CobroMultiple", System.Data.SqlDbType.VarChar).Value = CobroMultiple ?? "";
                myCommand.Parameters.Add("@Serie", System.Data.SqlDbType.VarChar).Value = serie ?? "";

                myReader = myCommand.ExecuteReader();



                if (myReader.HasRows)
                {
                    myReader.Read();

                    // Only the first matching row is read, and a DBNull becomes an empty string.
                    NombreArchivo = myReader["NombreCFD"].ToString();


                }
                else
                {
                    Error = "Error.No se encontró el Cobro: " + CobroMultiple;
                }

                myReader.Close();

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
