/*
 * Test helpers over the sample database, where each call opens its own SqlConnection through Abre
 * and disposes it before returning, to run one scalar query, one statement, or GARDELIXParam's
 * reader for RutaArchivos.
 */
using System.Data.SqlClient;
using GarvoLin.dbGARDELIX;
using Xunit;

namespace GarvoLin.Tests
{
    // The sample GARDELIX database, reached the way the program reaches it: the DSN BDSAV5-1 through Conexion.
    public static class Bd
    {
        public static SqlConnection Abre()
        {
            var conexion = new Conexion();
            conexion.LeeBaseDeDatos(Globales.MiConeccionS, "GARDELIX");
            // Fails the test at once if the DSN lookup recorded an error, before the connection
            // string it built is used.
            Assert.Equal("", conexion.Error);
            var sql = new SqlConnection(conexion.MiConeccionS2);
            sql.Open();
            return sql;
        }

        public static object Valor(string consulta)
        {
            using (SqlConnection conexion = Abre())
            {
                return new SqlCommand(consulta, conexion).ExecuteScalar();
            }
        }

        public static void Ejecuta(string instruccion)
        {
            using (SqlConnection conexion = Abre())
            {
                new SqlCommand(instruccion, conexion).ExecuteNonQuery();
            }
        }

        public static string RutaArchivos()
        {
            var parametros = new GARDELIXParam();
            using (SqlConnection conexion = Abre())
            {
                parametros.LeeParametros(conexion);
            }
            // Yields "" when the parameters row was missing or unreadable, since LeeParametros
            // reports that only in Error.
            return parametros.RutaArchivos;
        }
    }
}
