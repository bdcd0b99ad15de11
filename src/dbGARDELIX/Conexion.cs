/*
 * Finds the Server value for the BDSAV5-1 ODBC entry in the registry, trying the native path and
 * then the Wow6432Node path. It then fills the SERVER and BASE markers of a connection string
 * template. Error is set only when neither path has a value, and it is never cleared here.
 */
using System;
using Microsoft.Win32;

namespace GarvoLin.dbGARDELIX
{
    class Conexion
    {

        public String Error = "";

        public String MiConeccionS2 = "";

        public String BaseValor = "";



            public void LeeBaseDeDatos(string StringConexion, string BaseDeDatos)
            {


        string ServerName = "";


          

            RegistryKey BaseRegistro = Registry.LocalMachine;


            BaseRegistro = BaseRegistro.OpenSubKey(@"SOFTWARE\ODBC\ODBC.INI\BDSAV5-1");
            BaseRegistro?.Close();

            object ValorRegistro;


            ValorRegistro = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBC.INI\BDSAV5-1", "Server", null);


            if (!(ValorRegistro == null))
            {
                ServerName = ValorRegistro.ToString();
     }
            else
            {

                ValorRegistro = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ODBC\ODBC.INI\BDSAV5-1", "Server", null);
                if (!(ValorRegistro == null))
                {
                    ServerName = ValorRegistro.ToString();
                }
                else
                {
                  Error = "No existe conexión con el servidor.";
                }
        }


            BaseValor = "Server:" + ServerName;

               // Substitution happens even without a server, in which case SERVER becomes empty.
               // For example, Data Source=SERVER;Initial Catalog=BASE with SRV01 and Ventas gives
               // Data Source=SRV01;Initial Catalog=Ventas. Both replacements are case-sensitive
               // and replace every occurrence.
               MiConeccionS2 = StringConexion.Replace("SERVER", ServerName);


               MiConeccionS2 = MiConeccionS2.Replace("BASE", BaseDeDatos);

        }
    }
}
