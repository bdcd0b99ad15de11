/*
 * Loads one customer row from GARDELIXCliente by key into public fields. The DireccionFE suffix
 * picks which set of billing columns is read, so one row can hold several billing identities.
 * Error is only assigned on failure and is never cleared here. If no row is found, the fields keep
 * whatever values they had before.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data; 

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXCliente
    {
        public string Error= "";
        public void LeeCliente(string Cliente, string DireccionFE, SqlConnection Coneccion)
        {
            try
            {

                SqlDataReader MiRegistro = null;
                SqlCommand MiComando = new SqlCommand("Select * From GARDELIXCliente Where Clave = @Clave ", Coneccion);
                // A null key is sent as an empty string.
                MiComando.Parameters.Add("@Clave", SqlDbType.VarChar).Value = Cliente ?? "";
                MiRegistro = MiComando.ExecuteReader();

                // If several rows match, only the first one is used.
                if (MiRegistro.HasRows)
                {
                    MiRegistro.Read();
                    // Every column name is the base name plus the suffix. DireccionFE "2" reads
                    // EmpresaF2, RFC2 and DireccionF2, and an empty suffix reads EmpresaF, RFC and
                    // DireccionF. A missing column throws, and the exception ends up in Error.
                    Nombre =        MiRegistro["EmpresaF"+ DireccionFE].ToString();
                    // Hyphens and spaces are removed from the RFC, so "ABC-123 456" becomes
                    // "ABC123456".
                    RFC =           MiRegistro["RFC" + DireccionFE].ToString().Replace("-","");
                    RFC =           RFC.Replace(" ","");
                    Calle =         MiRegistro["DireccionF" + DireccionFE].ToString();
                    NumExterior =   MiRegistro["NumExteriorF" + DireccionFE].ToString();
                    NumInterior =   MiRegistro["NumInteriorF" + DireccionFE].ToString();
                    Colonia =       MiRegistro["ColoniaF" + DireccionFE].ToString();
                    Ciudad =        MiRegistro["CiudadF" + DireccionFE].ToString();
                    Estado =        MiRegistro["EstadoF" + DireccionFE].ToString();
                    Pais =          MiRegistro["PaisF" + DireccionFE].ToString();
                    CP =            MiRegistro["CPF" + DireccionFE].ToString();

                }
                else
                {
                    Error = "Error.No se encontró el Cliente: " + Cliente;
                }
                MiRegistro.Close();
            }
            catch (Exception ex)
            {
                Error ="Error."+ ex.Message;

            }

        }

        public string Nombre = "";
        public string RFC = "";
        public string Calle = "";
        public string NumExterior = "";
        public string NumInterior = "";
        public string Colonia = "";
        public string Municipio = "";
        public string Ciudad = "";
        public string Estado = "";
        public string Pais = "";
        public string CP = "";
        public string TipoCliente = "";
        public string ClasificacionCliente = "";



    }
}
