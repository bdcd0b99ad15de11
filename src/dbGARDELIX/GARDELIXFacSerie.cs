/*
 * Loads the issuer and series settings for one SerieCFD from GARDELIXFacSerie. These include the
 * issuer's tax identity, a main address and a second "1" address block with the issuing place,
 * directories, certificate and key names, web-service login values and the PDF layout number.
 * FolioFacturaC is the stored folio plus one. ActualizaFacSerie writes back whatever folio it is
 * given, so passing that value moves the stored counter forward by one. Errors and missing data
 * are reported through Error, not by exceptions.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data; 

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFacSerie
    {
        public string Error = "";

        public string SerieC = "";
        public string SerieL = "";
        public string RFCC = "";
        public string Nombre = "";
        public string Calle = "";
        public string NoExterior = "";
        public string NoInterior = "";
        public string Colonia = "";
        public string Municipio = "";
        public string Ciudad = "";
        public string Estado = "";
        public string Pais = "";
        public string CP = "";
        public string CFDDirectorio = "";
        public string CFDLlavePrivada = "";
        public string CFDCertificado = "";
        public string RF1 = "";
        public string RF2 = "";
        public string RF3 = "";
        /// <summary>
        /// Holds the next folio to use, not the one stored in the table.
        /// </summary>
        public int FolioFacturaC;
        public string LugarExpedicion = "";
        public string CFDDirectorioAPI = "";
        public string PACUsuario = "";
        public string PACContraseña = "";

        public string Calle1 = "";
        public string NoExterior1 = "";
        public string NoInterior1 = "";
        public string Colonia1 = "";
        public string Municipio1 = "";
        public string Ciudad1 = "";
        public string Estado1 = "";
        public string Pais1 = "";
        public string CP1 = "";
        public string NombreExpedidoEn = "";

        public string Telefono = "";
        public string Telefono1 = "";
        public string RegimenFiscal = "";
        /// <summary>
        /// Keeps its default of 1 until a row is read.
        /// </summary>
        public int CFDIFormatoPDF = 1;

        public void LeeGARDELIXFacSerie(string Serie, SqlConnection Coneccion)
        {
            try
            {

                SqlDataReader MiRegistro = null;
                SqlCommand MiComando = new SqlCommand("Select * From GARDELIXFacSerie  Where SerieCFD = @Serie", Coneccion);
                // A null series is sent as an empty string.
                MiComando.Parameters.Add("@Serie", SqlDbType.VarChar).Value = Serie ?? "";
                MiRegistro = MiComando.ExecuteReader();
                
                // Error is not cleared at the start of this method, so a message from an earlier
                // call remains unless this call sets a new one.
                if (MiRegistro.HasRows)
                {
                    MiRegistro.Read();
                    SerieC = MiRegistro["SerieCFD"].ToString();
                    // A stored folio of 41 gives 42. A null or non-int column makes the cast
                    // throw, and the message goes to Error.
                    FolioFacturaC = (int)MiRegistro["FolioCFD"] + 1;

                    RFCC = MiRegistro["RFC"].ToString();
                    // Hyphens and spaces are removed from the issuer's RFC, the same way the
                    // customer RFC is cleaned.
                    RFCC = RFCC.Replace("-", "");
                    RFCC = RFCC.Replace(" ", "");
                    Nombre = MiRegistro["Emisor"].ToString();
                    Calle = MiRegistro["Calle"].ToString();
                    NoExterior = MiRegistro["NumExterior"].ToString();
                    NoInterior = MiRegistro["NumInterior"].ToString();
                    Colonia = MiRegistro["Colonia"].ToString();
                    Municipio = MiRegistro["Municipio"].ToString();
                    Ciudad  = MiRegistro["Ciudad"].ToString();
                    Estado  = MiRegistro["Estado"].ToString();
                    Pais    = MiRegistro["Pais"].ToString();
                    CP      = MiRegistro["CP"].ToString();
                    Telefono = MiRegistro["Telefono"].ToString();

                    NombreExpedidoEn   = MiRegistro["Expedido"].ToString();
                    Calle1 = MiRegistro["Calle1"].ToString();
                    NoExterior1 = MiRegistro["NumExterior1"].ToString();
                    NoInterior1 = MiRegistro["NumInterior1"].ToString();
                    Colonia1    = MiRegistro["Colonia1"].ToString();
                    Municipio1  = MiRegistro["Municipio1"].ToString();
                    Ciudad1 = MiRegistro["Ciudad1"].ToString();
                    Estado1 = MiRegistro["Estado1"].ToString();
                    Pais1 = MiRegistro["Pais1"].ToString();
                    CP1 = MiRegistro["CP1"].ToString();
                    Telefono1 = MiRegistro["Telefono1"].ToString();

                    CFDDirectorio       = MiRegistro["CFDDirectorio"].ToString();
                    // A backslash is always appended, so "C:\CFD" becomes "C:\CFD\". A stored
                    // value that already ends in a backslash ends up with two.
                    CFDDirectorio       = CFDDirectorio + "\\";

                    CFDCertificado      = MiRegistro["CFDCertificado"].ToString();
                    CFDLlavePrivada     = MiRegistro["CFDLlavePrivada"].ToString();

                    CFDDirectorioAPI    = MiRegistro["DirectorioAPI"].ToString();
                    PACUsuario          = MiRegistro["UsernameWS"].ToString();
                    PACContraseña       = MiRegistro["PasswordWS"].ToString();
                    // The cast requires a non-null int column. A database null throws, and the
                    // error is recorded in Error.
                    CFDIFormatoPDF      = (int)MiRegistro["CFDIFormatoPDF"];

                    // The issuing place comes from CP1, the postal code of the second address
                    // block, not from CP.
                    LugarExpedicion     = MiRegistro["CP1"].ToString();

                    RegimenFiscal      = MiRegistro["RegimenFiscalClave"].ToString();

                    // Both required-field checks run, and a later message overwrites an earlier
                    // one. If both fields are empty, Error holds the Lugar de Expedición message.
                    // Unlike the other messages, these two do not start with "Error.".
                    if (RegimenFiscal == "")
                    {
                        Error = "El Régimen Fiscal es requerido.";
                    }

                    if (LugarExpedicion == "")
                    {
                        Error = "El Lugar de Expedición es requerido.";
                    }

                }
                else
                {
                    Error = "Error. No se encontró la Serie " + Serie;
                }
                MiRegistro.Close(); 
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;

            }

        }
        /// <summary>
        /// The folio string is bound to an Int parameter, so it must be numeric. Every row with the
        /// series is updated. A series that matches no row changes nothing and leaves Error empty.
        /// </summary>
        public void ActualizaFacSerie(string Serie, string FolioC, SqlConnection Coneccion)
        {

            try
            {
                Error = "";
                string SQL;
                SQL = "Update GARDELIXFacSerie SET FolioCFD = @Folio Where SerieCFD = @Serie ";
                SqlCommand cmd = new SqlCommand(SQL, Coneccion);

                cmd.Parameters.Add("@Folio", SqlDbType.Int);
                cmd.Parameters["@Folio"].Value = FolioC;

                cmd.Parameters.Add("@Serie", SqlDbType.VarChar);
                cmd.Parameters["@Serie"].Value = Serie ?? "";

                cmd.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;

            }

        }
    }
}
