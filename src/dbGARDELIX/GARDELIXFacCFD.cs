/*
 * Reads, inserts and flags as cancelled the stored electronic documents in GARDELIXFacCFD, which
 * are keyed by the internal invoice number NumFac. LeeFacCFD fills Xml, FolioC, FechaAlta and
 * NombreCFD and sets ExisteFolio. InsertaCfdi writes one complete stamped document with its QR
 * image, and ActualizaFacCFDCancelacion sets the cancelled flag. None of these methods throws
 * database errors to the caller; each clears Error and then sets it to the exception message on
 * failure.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFacCFD
    {

        public string Error = "";
        public string Xml = "";
        public bool ExisteFolio;
        public string FolioC = "";
        public DateTime FechaAlta;
        public string NombreCFD = ""; 

        /// <summary>
        /// Error and FolioC are reset, but ExisteFolio is only ever set to true. An instance that
        /// has found a row keeps ExisteFolio true on later lookups that find nothing.
        /// </summary>
        public void LeeFacCFD(string Factura, SqlConnection Coneccion)
        {
            
            try
            {
                Error = "";
                FolioC = "";
                SqlDataReader MiRegistro = null;
                SqlCommand MiComando = new SqlCommand("Select * From GARDELIXFacCFD  Where NumFac = @NumFac", Coneccion);
                MiComando.Parameters.Add("@NumFac", SqlDbType.VarChar).Value = Factura ?? "";
                MiRegistro = MiComando.ExecuteReader();

                if (MiRegistro.HasRows)
                {
                    MiRegistro.Read();
                    // ExisteFolio is set before the columns are read. If a later cast fails, for
                    // example a null FechaAlta, ExisteFolio stays true, Xml may already be filled,
                    // and Error is set.
                    ExisteFolio = true;
                    this.Xml = MiRegistro["CFDXML"].ToString();
                    FolioC = MiRegistro["FacturaCFD"].ToString();
                    FechaAlta = (DateTime)MiRegistro["FechaAlta"];
                    NombreCFD = MiRegistro["NombreCFD"].ToString(); 
                }
                MiRegistro.Close(); 
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
 
            }

        }
        /// <summary>
        /// Inserts one row with the cancelled flag, AprobacionNumero and AprobacionAge fixed at 0.
        /// A null CodigoQR throws when its Length is read, and that exception, like any database
        /// error, lands in Error.
        /// </summary>
        public void InsertaCfdi(string Factura, string SerieC,string FolioC, string SelloDigital, string Xml, string CadenaOriginal, string Certificado,
                                string Capturo,DateTime FechaEmision, Decimal Total, Decimal TotalImpuestos,
                                string UUID, string FechaTimbrado,string NoCertificadoSAT, string SelloSAT,string RFC, 
                                string NombreArchivoPdf, Byte[] CodigoQR, SqlConnection Coneccion)
        {
            Error = "";
           
            try
            {
                string SQL;
                SQL = "Insert Into GARDELIXFacCFD (NumFac, SerieCFD, FacturaCFD, NombreCFD, CFDCancelado, CFDSelloDigital,CFDXML,CFDCadenaOriginal," +
                        "CFDCertificado, AprobacionNumero,AprobacionAge, FacturaTotal,FacturaIva,Capturo,FechaAlta,FechaAltaHora,RFC, " +
                        "CFDCertificadoSAT,CFDSelloDigitalSAT,TimbradoFolioFiscal, TimbradoFechaHora,TimbradoCodigoQR)" +
                        "Values(@NumFac, @CFDSerie,  @CFDFactura,  @NombreCFD,  0, @CFDSelloDigital,  @CFDXml,  @CFDCadenaOriginal,  @CFDCertificado, 0, 0, @FacturaTotal, @FacturaIva, @Capturo, @Fecha,@Hora,@RFC, @CFDCertificadoSAT, @CFDSelloDigitalSAT, @TimbradoFolioFiscal, @TimbradoFechaHora, @TimbradoCodigoQR)";


                SqlCommand cmd = new SqlCommand(SQL, Coneccion);

                cmd.Parameters.Add("@NumFac", SqlDbType.VarChar);
                cmd.Parameters["@NumFac"].Value = Factura;

                cmd.Parameters.Add("@CFDSerie", SqlDbType.VarChar);
                cmd.Parameters["@CFDSerie"].Value = SerieC;

                // The folio arrives as a string but is bound to an Int parameter, so "125" is
                // stored as 125. A non-numeric folio fails when the command runs.
                cmd.Parameters.Add("@CFDFactura", SqlDbType.Int);
                cmd.Parameters["@CFDFactura"].Value = FolioC;

                cmd.Parameters.Add("@NombreCFD", SqlDbType.VarChar);
                // The stored name is the PDF base name plus the extension: "A125" becomes
                // "A125.pdf".
                cmd.Parameters["@NombreCFD"].Value = NombreArchivoPdf + ".pdf";

                cmd.Parameters.Add("@CFDSelloDigital", SqlDbType.VarChar);
                cmd.Parameters["@CFDSelloDigital"].Value = SelloDigital;

                cmd.Parameters.Add("@CFDXml", SqlDbType.VarChar);
                cmd.Parameters["@CFDXml"].Value = Xml;

                cmd.Parameters.Add("@CFDCadenaOriginal", SqlDbType.VarChar);
                cmd.Parameters["@CFDCadenaOriginal"].Value = CadenaOriginal;

                cmd.Parameters.Add("@CFDCertificado", SqlDbType.VarChar);
                cmd.Parameters["@CFDCertificado"].Value = Certificado;

                cmd.Parameters.Add("@FacturaTotal", SqlDbType.Decimal);
                cmd.Parameters["@FacturaTotal"].Value = Total;

                // TotalImpuestos is stored in the FacturaIva column.
                cmd.Parameters.Add("@FacturaIva", SqlDbType.Decimal);
                cmd.Parameters["@FacturaIva"].Value = TotalImpuestos;

                cmd.Parameters.Add("@Capturo", SqlDbType.VarChar);
                cmd.Parameters["@Capturo"].Value = Capturo;

                cmd.Parameters.Add("@Fecha", SqlDbType.DateTime);
                cmd.Parameters["@Fecha"].Value = FechaEmision;

                // The date and the time columns both receive the same full FechaEmision value.
                cmd.Parameters.Add("@Hora", SqlDbType.DateTime);
                cmd.Parameters["@Hora"].Value = FechaEmision;

                cmd.Parameters.Add("@RFC", SqlDbType.VarChar);
                cmd.Parameters["@RFC"].Value = RFC;

                cmd.Parameters.Add("@CFDCertificadoSAT", SqlDbType.VarChar);
                cmd.Parameters["@CFDCertificadoSAT"].Value = NoCertificadoSAT;

                cmd.Parameters.Add("@CFDSelloDigitalSAT", SqlDbType.VarChar);
                cmd.Parameters["@CFDSelloDigitalSAT"].Value = SelloSAT;

                cmd.Parameters.Add("@TimbradoFolioFiscal", SqlDbType.VarChar);
                cmd.Parameters["@TimbradoFolioFiscal"].Value = UUID;

                // The stamping date and time are stored as the string that was passed in, not as a
                // DateTime.
                cmd.Parameters.Add("@TimbradoFechaHora", SqlDbType.VarChar);
                cmd.Parameters["@TimbradoFechaHora"].Value = FechaTimbrado;

                // The Image parameter's size is the length of the QR byte array.
                cmd.Parameters.Add("@TimbradoCodigoQR", SqlDbType.Image, CodigoQR.Length).Value = CodigoQR;
                
                cmd.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }


        }
        /// <summary>
        /// Sets CFDCancelado to 1 on every row with this NumFac. If no row matches, nothing changes
        /// and Error stays empty. On failure, Error holds the invoice number followed directly by
        /// the exception message.
        /// </summary>
        public void ActualizaFacCFDCancelacion(string Factura, SqlConnection Coneccion)
        {
            try
            {
                Error = "";
                string SQL;
                SQL = "Update GARDELIXFacCFD SET CFDCancelado = 1 Where NumFac = @NumFac ";
                SqlCommand cmd = new SqlCommand(SQL, Coneccion);

                cmd.Parameters.Add("@NumFac", SqlDbType.VarChar);
                cmd.Parameters["@NumFac"].Value = Factura ?? "";

                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Error = "Error. Error al actualizar la Factura:" + Factura;
                Error = Error + ex.Message;

            }


        }

    }
}
