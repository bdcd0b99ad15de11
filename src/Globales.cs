/*
 * Shared helpers and settings used with an open SqlConnection. LeeFechaEmision takes the emission
 * date from the database server's clock and keeps it as a DateTime and as zero-padded day and
 * month strings. EsNull and ActualizaCampoImg build SQL from a caller-supplied table, column and
 * raw Where text; ActualizaCampoImg reports failure through the Error field instead of throwing.
 * The Es* methods sort an integer process code into fixed ranges, and ObtieneTipoProceso maps
 * those ranges to a process name. ReemplazaCaracter rewrites a whole file in place.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using GarvoLin.dbGARDELIX;

namespace GarvoLin
{
    class Globales
    {
        public string Error = "";
        public DateTime FechaEmision;
        public string DiaEmision;
        public string MesEmision;
        public string AnioEmision;

        public static string MiConeccionS = "Data Source=SERVER;Initial Catalog=BASE;Persist Security Info=True;User ID=<usuario>;Password=<contraseña>";
        /// <summary>
        /// Only the first row of the GetDate result is read. Month and day are padded to two digits
        /// and the year is left as is, so 5 March gives MesEmision "03" and DiaEmision "05".
        /// </summary>
        public void LeeFechaEmision(SqlConnection Coneccion)
        {
            SqlDataReader Registrot = null;
            SqlCommand Comandot = new SqlCommand("Select GetDate() As Fecha", Coneccion);
            Registrot = Comandot.ExecuteReader();
            Registrot.Read();
                FechaEmision    = (DateTime)Registrot["Fecha"];
            Registrot.Close();
            AnioEmision = FechaEmision.Year.ToString();
            MesEmision = FechaEmision.Month.ToString();
            if (MesEmision.Length == 1)
            {
                MesEmision = "0" + MesEmision;
            }
            DiaEmision = FechaEmision.Day.ToString();
            if (DiaEmision.Length == 1)
            {
                DiaEmision = "0" + DiaEmision;
            }

        }

        /// <summary>
        /// Where is appended after the table name as written, so it must carry its own "Where"
        /// keyword. The method returns true only when the first row's value converts to an empty
        /// string; a database null converts to "" and also counts. No rows, or any exception,
        /// returns false, so false does not prove that a value is present.
        /// </summary>
        public bool EsNull(string Tabla, string Campo, string Where, SqlConnection Coneccion)
        {
            string Valor = "";
            try
            {
                SqlDataReader MiRegistro = null;
                SqlCommand MiComando = new SqlCommand("Select " + Campo + " As Campo From " + Tabla + " " + Where, Coneccion);
                MiRegistro = MiComando.ExecuteReader();

                if (MiRegistro.HasRows)
                {
                    MiRegistro.Read();
                    Valor = MiRegistro["Campo"].ToString();
                    MiRegistro.Close();
                    if (Valor == "")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    MiRegistro.Close();
                    return false;
                }

            }
            catch (Exception)
            {
                return false;

            }

        }

        /// <summary>
        /// Error is cleared first and holds the exception message on failure. The byte array is
        /// bound as an Image parameter whose size is the array's length.
        /// </summary>
        public void ActualizaCampoImg(string Tabla, string Campo, Byte[] CodigoQRb, string Where, SqlConnection Coneccion)
        {

            try
            {
                Error = "";
                string SQL;
                SQL = "Update " + Tabla + " Set " + Campo + " = @Valor " + Where;
                SqlCommand cmd = new SqlCommand(SQL, Coneccion);

                cmd.Parameters.Add("@Valor", SqlDbType.Image, CodigoQRb.Length).Value = CodigoQRb;
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Error = "Error. " + ex.Message;

            }

        }

        /// <summary>
        /// Reads the whole file, replaces every occurrence of Texto with Reemplazo, and writes the
        /// file back. Nothing is caught here, so I/O errors reach the caller.
        /// </summary>
        public void ReemplazaCaracter(string Texto, string ArchivoXml, string Reemplazo)
        {
            string text = File.ReadAllText(ArchivoXml);
            text = text.Replace(Texto, Reemplazo);
            File.WriteAllText(ArchivoXml, text);

        }

        /// <summary>
        /// Cancellation codes are 10 through 99, validation codes 100 through 199, payment codes
        /// 200 through 299, and e-mail codes 300 through 399.
        /// </summary>
        public bool EsCancelacion(int Tipo)
        {
            if (Tipo >= 10 && Tipo < 100)
            {
                return true;
            }
            return false;
        }

        public bool EsValidacion(int Tipo)
        {
            if (Tipo >= 100 && Tipo< 200)
            {
                return true;
            }
            return false;
        }

        public bool EsRegistroPago(int Tipo)
        {
            if (Tipo >= 200 && Tipo < 300)
            {
                return true;
            }
            return false;
        }
        public bool EsEnvioCorreo(int Tipo)
        {
            if (Tipo >= 300 && Tipo < 400)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The ranges do not overlap, so the order of the checks does not change the result. Codes
        /// below 10 or from 400 upward fall through to FACTURACION. For example, 150 gives
        /// VALIDACION, 5 gives FACTURACION and 450 gives FACTURACION.
        /// </summary>
        public string ObtieneTipoProceso(int Tipo)
        {
            if (EsEnvioCorreo(Tipo))
            { return "ENVIOCORREO"; }

            if (EsCancelacion(Tipo))
            {
                return "CANCELACION";
            }
            
            if (EsValidacion(Tipo))
            {
                return "VALIDACION";
            }

            if (EsRegistroPago(Tipo))
            {
                return "REGISTROPAGO";
            }

            return "FACTURACION";
        }


        public static string VersionFecha = "21 - Noviembre - 2019";
        public static bool TestMode = false;
        public static string Msj = "Generando Factura Electrónica versión 3.3 \"e-Fact SCISA CFDI 3.2\" de Software Quavoto GARDELIX5-1.";
        public static string ArchivoLog = "CFDILog_33.txt";
        public static string CFDIVersion = "33";
    }
}
