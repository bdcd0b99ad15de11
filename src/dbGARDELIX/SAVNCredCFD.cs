/*
 * Reads, inserts and cancels credit-note CFD records in SAVNCredCFD, keyed by the credit note
 * number NCredito. LeeNCredCFD fills the public fields that Cancelacion uses to find the stored
 * XML and folio. InsertaCfdi stores a newly stamped document with its seals, certificate numbers
 * and QR image, and ActualizaNCredCFDCancelacion sets the cancelled flag. Each method resets Error
 * and records failures there rather than throwing.
 */
using System;
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class SAVNCredCFD
    {
        public string Error = "";
        public string Xml = "";
        /// <summary>
        /// Defaults to "0", so a caller parsing it as an integer gets 0 when no row was found.
        /// </summary>
        public string FolioC = "0";
        public string NombreCFD = "";
        public DateTime FechaAlta;
        /// <summary>
        /// Only ever set to true, by a read that finds a row; a fresh instance starts false.
        /// </summary>
        public bool ExisteFolio;
        /// <summary>
        /// When several rows share the number, only the first returned is read. With no rows, the
        /// fields keep their previous values and Error stays empty.
        /// </summary>
        public void LeeNCredCFD(string NotaCredito, SqlConnection Coneccion)
        {
            SqlDataReader MiConsulta = null;
            try
            {
                Error = "";
                string Comando = "Select * From SAVNCredCFD  Where NCredito = @NotaCredito";
                SqlCommand Query = new SqlCommand(Comando, Coneccion);
                Query.Parameters.Add("@NotaCredito", System.Data.SqlDbType.VarChar).Value = (object)NotaCredito ?? DBNull.Value;
                MiConsulta = Query.ExecuteReader();
                if (MiConsulta.HasRows == true)
                {
                    MiConsulta.Read();
                    ExisteFolio = true;
                    Xml = MiConsulta["CFDXML"].ToString();
                    FolioC = MiConsulta["NCreditoCFD"].ToString();
                    // A null FechaAlta fails this cast, and the catch records it in Error after
                    // ExisteFolio, Xml and FolioC were already set.
                    FechaAlta = (DateTime)MiConsulta["FechaAlta"];
                    NombreCFD = MiConsulta["NombreCFD"].ToString();
                }
                MiConsulta.Close();
            }
            catch (Exception ex)
            {
                MiConsulta?.Close();
                Error = "Error." + ex.Message;
            }
        }
        /// <summary>
        /// Inserts one row with CFDCancelado, AprobacionNumero and AprobacionAge fixed at 0,
        /// writing FechaEmision to both the date and the time columns.
        /// </summary>
        public void InsertaCfdi(string NCredito, string SerieC, string FolioC, string SelloDigital, string Xml, string CadenaOriginal, string Certificado, string Capturo, DateTime FechaEmision, decimal Total, decimal TotalImpuestos, string UUID, string FechaTimbrado, string NoCertificadoSAT, string SelloSAT, string RFC, string NombreArchivoPdf, byte[] CodigoQR, SqlConnection Coneccion)
        {
            Error = "";
            try
            {
                string Comando = "Insert Into SAVNCredCFD (NCredito, SerieCFD, NCreditoCFD, NombreCFD, CFDCancelado, CFDSelloDigital,CFDXML,CFDCadenaOriginal,CFDCertificado, AprobacionNumero,AprobacionAge, NCreditoTotal,NCreditoIva, Capturo,FechaAlta,FechaAltaHora,RFC, CFDSelloDigitalSAT, CFDCertificadoSAT, TimbradoFolioFiscal, TimbradoFechaHora,  TimbradoCodigoQR)Values(@NCredito, @CFDSerie,  @CFDNCredito,  @NombreCFD,  0, @CFDSelloDigital,  @CFDXml,  @CFDCadenaOriginal,  @CFDCertificado, 0, 0, @NCreditoTotal, @NCreditoIva, @Capturo, @Fecha,@Hora,@RFC, @CFDSelloDigitalSAT, @CFDCertificadoSAT, @TimbradoFolioFiscal, @TimbradoFechaHora,  @TimbradoCodigoQR)";
                SqlCommand Query = new SqlCommand(Comando, Coneccion);
                // The name is stored with .pdf appended; Cancelacion swaps that for .xml to find
                // the stored XML, so both files must share the base name.
                Query.Parameters.Add("@NombreCFD", System.Data.SqlDbType.VarChar).Value = NombreArchivoPdf + ".pdf";
                // NCredito and FolioC arrive as strings but are typed Int; a value that is not a
                // whole number makes the insert fail, and the message goes to Error.
                Query.Parameters.Add("@NCredito", System.Data.SqlDbType.Int);
                Query.Parameters["@NCredito"].Value = NCredito;
                Query.Parameters.Add("@CFDSerie", System.Data.SqlDbType.VarChar);
                Query.Parameters["@CFDSerie"].Value = SerieC;
                Query.Parameters.Add("@CFDNCredito", System.Data.SqlDbType.Int);
                Query.Parameters["@CFDNCredito"].Value = FolioC;
                Query.Parameters.Add("@CFDSelloDigital", System.Data.SqlDbType.VarChar );
                Query.Parameters["@CFDSelloDigital"].Value = SelloDigital;
                Query.Parameters.Add("@CFDXml", System.Data.SqlDbType.VarChar);
                Query.Parameters["@CFDXml"].Value = Xml;
                Query.Parameters.Add("@CFDCadenaOriginal", System.Data.SqlDbType.VarChar);
                Query.Parameters["@CFDCadenaOriginal"].Value = CadenaOriginal;
                Query.Parameters.Add("@CFDCertificado", System.Data.SqlDbType.VarChar );
                Query.Parameters["@CFDCertificado"].Value = Certificado;
                Query.Parameters.Add("@NCreditoTotal", System.Data.SqlDbType.Decimal);
                Query.Parameters["@NCreditoTotal"].Value = Total;
                Query.Parameters.Add("@NCreditoIva", System.Data.SqlDbType.Decimal);
                Query.Parameters["@NCreditoIva"].Value = TotalImpuestos;
                Query.Parameters.Add("@Capturo", System.Data.SqlDbType.VarChar);
                Query.Parameters["@Capturo"].Value = Capturo;
                Query.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime);
                Query.Parameters["@Fecha"].Value = FechaEmision;
                Query.Parameters.Add("@Hora", System.Data.SqlDbType.DateTime );
                Query.Parameters["@Hora"].Value = FechaEmision;
                Query.Parameters.Add("@RFC", System.Data.SqlDbType.VarChar);
                Query.Parameters["@RFC"].Value = RFC;
                Query.Parameters.Add("@CFDCertificadoSAT", System.Data.SqlDbType.VarChar);
                Query.Parameters["@CFDCertificadoSAT"].Value = NoCertificadoSAT;
                Query.Parameters.Add("@CFDSelloDigitalSAT", System.Data.SqlDbType.VarChar);
                Query.Parameters["@CFDSelloDigitalSAT"].Value = SelloSAT;
                Query.Parameters.Add("@TimbradoFolioFiscal", System.Data.SqlDbType.VarChar);
                Query.Parameters["@TimbradoFolioFiscal"].Value = UUID;
                Query.Parameters.Add("@TimbradoFechaHora", System.Data.SqlDbType.VarChar);
                Query.Parameters["@TimbradoFechaHora"].Value = FechaTimbrado;
                // A null CodigoQR throws on Length here, inside the try, so it also ends up in
                // Error with nothing inserted.
                Query.Parameters.Add("@TimbradoCodigoQR", System.Data.SqlDbType.Image, CodigoQR.Length).Value = CodigoQR;
                Query.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }
        }
        /// <summary>
        /// Sets CFDCancelado = 1 on every row with this credit note number; the error text puts the
        /// note number directly before the exception message.
        /// </summary>
        public void ActualizaNCredCFDCancelacion(string NotaCredito, SqlConnection Coneccion)
        {
            try
            {
                Error = "";
                string Comando = "Update SAVNCredCFD SET CFDCancelado = 1 " +
                            "Where NCredito = @NotaCredito ";

                SqlCommand cmd = new SqlCommand(Comando, Coneccion);
                cmd.Parameters.Add("@NotaCredito", System.Data.SqlDbType.VarChar).Value = (object)NotaCredito ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Error = "Error. Error al actualizar la Nota de Crédito:" + NotaCredito;
                Error += ex.Message;
            }
        }
    }
}
