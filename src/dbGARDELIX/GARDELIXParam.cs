/*
 * Copies three columns from the first row of the GARDELIXParam table into public fields, using a
 * connection the caller has already opened, and reports any failure by setting Error to text
 * starting with "Error." instead of throwing.
 */
using System;
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXParam
    {
        public string Error = "";
        public string RutaArchivos = "";
        public string RutaArchivosCobro = "";
        public bool DirectorioCobroElectronicoAgeM;

        public void LeeParametros(SqlConnection Coneccion)
        {
            SqlDataReader MiRegistro = null;
            try
            {
                Error = "";
                SqlCommand MiComando = new SqlCommand("Select * From GARDELIXParam", Coneccion);
                MiRegistro = MiComando.ExecuteReader();

                if (MiRegistro.HasRows)
                {
                    MiRegistro.Read();
                    RutaArchivos = MiRegistro["RutaArchivos"].ToString();
                    RutaArchivosCobro = MiRegistro["RutaArchivosCobro"].ToString();
                    // A NULL in this column makes Convert.ToBoolean throw; the catch records that
                    // in Error, and the two strings already read stay set.
                    DirectorioCobroElectronicoAgeM = Convert.ToBoolean(MiRegistro["DirectorioCobroElectronicoAgeM"]);
                }
                else
                {
                    // An empty table leaves the fields at their earlier values and only sets
                    // Error.
                    Error = "Error.No se encontraron los Parámetros en GARDELIXParam";
                }
                MiRegistro.Close();
            }
            catch (Exception ex)
            {
                MiRegistro?.Close();
                Error = "Error." + ex.Message;
            }
        }
    }
}
