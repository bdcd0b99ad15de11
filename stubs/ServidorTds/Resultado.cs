// Part of the SQL Server stand-in: writes a PostgreSQL result as TDS COLMETADATA and ROW tokens, typed
// so that SqlClient hands back what SQL Server would: int (Count(*) too), decimal, DateTime, string, byte[].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Text;
using Npgsql;

namespace ServidorTds
{
    /// <summary>
    /// Turns a PostgreSQL result into TDS COLMETADATA and ROW tokens with fewer column types than
    /// SQL Server sends: every column is flagged nullable with user type 0, strings and any
    /// unmapped type go out as nvarchar(max), and bigint goes out as a 4-byte int.
    /// </summary>
    public static class Resultado
    {
        // Reads the whole result first, since a decimal column's scale is the largest of its values'. Gives the row count.
        public static int Escribe(BinaryWriter s, NpgsqlDataReader lector)
        {
            int columnas = lector.FieldCount;
            var tipos = new Type[columnas];
            for (int c = 0; c < columnas; c++)
            {
                tipos[c] = Tipo(lector.GetDataTypeName(c));
            }
            var filas = new List<object[]>();
            while (lector.Read())
            {
                var fila = new object[columnas];
                for (int c = 0; c < columnas; c++)
                {
                    fila[c] = lector.IsDBNull(c) ? null : Valor(tipos[c], lector.GetString(c));
                }
                filas.Add(fila);
            }
            var escalas = new byte[columnas];
            s.Write((byte)0x81);
            s.Write((ushort)columnas);
            for (int c = 0; c < columnas; c++)
            {
                s.Write(0);
                s.Write((ushort)0x0001);
                if (tipos[c] == typeof(int))
                {
                    s.Write(new byte[] { 0x26, 4 });
                }
                else if (tipos[c] == typeof(short))
                {
                    s.Write(new byte[] { 0x26, 2 });
                }
                else if (tipos[c] == typeof(bool))
                {
                    s.Write(new byte[] { 0x68, 1 });
                }
                else if (tipos[c] == typeof(double))
                {
                    // A real column goes out as an 8-byte float, where SQL Server sends real as 4
                    // bytes.
                    s.Write(new byte[] { 0x6D, 8 });
                }
                else if (tipos[c] == typeof(decimal))
                {
                    foreach (object[] fila in filas)
                    {
                        if (fila[c] is decimal)
                        {
                            escalas[c] = Math.Max(escalas[c], (byte)(decimal.GetBits((decimal)fila[c])[3] >> 16 & 0xFF));
                        }
                    }
                    // Precision is fixed at 38 and the scale is the largest among the rows'
                    // values, not the column's declared precision and scale as SQL Server gives;
                    // with no non-null value the scale is 0.
                    s.Write(new byte[] { 0x6A, 17, 38, escalas[c] });
                }
                else if (tipos[c] == typeof(DateTime))
                {
                    // Dates and both timestamp kinds all go out as datetime, while SQL Server
                    // sends a date column as the date type.
                    s.Write(new byte[] { 0x6F, 8 });
                }
                else if (tipos[c] == typeof(byte[]))
                {
                    s.Write((byte)0xA5);
                    s.Write((ushort)0xFFFF);
                }
                else
                {
                    tipos[c] = typeof(string);
                    s.Write((byte)0xE7);
                    s.Write((ushort)0xFFFF);
                    s.Write(Sesion.Intercalacion);
                }
                Sesion.BVarChar(s, lector.GetName(c));
            }
            foreach (object[] fila in filas)
            {
                s.Write((byte)0xD1);
                for (int c = 0; c < columnas; c++)
                {
                    Valor(s, tipos[c], escalas[c], fila[c]);
                }
            }
            return filas.Count;
        }

        private static Type Tipo(string tipoPostgres)
        {
            switch (Regex.Replace(tipoPostgres, @"\(.*?\)", ""))
            {
                case "integer": case "bigint": return typeof(int);
                case "smallint": return typeof(short);
                case "numeric": return typeof(decimal);
                case "double precision": case "real": return typeof(double);
                case "boolean": return typeof(bool);
                case "bytea": return typeof(byte[]);
                case "date": case "timestamp without time zone": case "timestamp with time zone": return typeof(DateTime);
                default: return typeof(string);
            }
        }

        // The text of a value as PostgreSQL writes it, read as the type that SqlClient is to hand back.
        // decimal.Parse rounds a numeric past 28 digits, as SQL Server cuts the scale of its decimal results.
        private static object Valor(Type tipo, string texto)
        {
            if (tipo == typeof(int)) return int.Parse(texto, CultureInfo.InvariantCulture);
            if (tipo == typeof(short)) return short.Parse(texto, CultureInfo.InvariantCulture);
            if (tipo == typeof(decimal)) return decimal.Parse(texto, CultureInfo.InvariantCulture);
            if (tipo == typeof(double)) return double.Parse(texto, CultureInfo.InvariantCulture);
            if (tipo == typeof(bool)) return texto == "t";
            if (tipo == typeof(byte[])) return Convert.FromHexString(texto.Substring(2));
            if (tipo == typeof(DateTime)) return DateTime.Parse(texto, CultureInfo.InvariantCulture);
            return texto;
        }

        private static void Valor(BinaryWriter s, Type tipo, byte escala, object valor)
        {
            bool nulo = valor == null || valor is DBNull;
            if (tipo == typeof(string) || tipo == typeof(byte[]))
            {
                if (nulo)
                {
                    s.Write(ulong.MaxValue);
                    return;
                }
                byte[] datos = tipo == typeof(string) ? Encoding.Unicode.GetBytes(Convert.ToString(valor)) : (byte[])valor;
                s.Write((ulong)datos.Length);
                if (datos.Length > 0)
                {
                    s.Write(datos.Length);
                    s.Write(datos);
                }
                s.Write(0);
                return;
            }
            if (nulo)
            {
                s.Write((byte)0);
            }
            else if (tipo == typeof(int))
            {
                s.Write((byte)4);
                s.Write(Convert.ToInt32(valor));
            }
            else if (tipo == typeof(short))
            {
                s.Write((byte)2);
                s.Write((short)valor);
            }
            else if (tipo == typeof(bool))
            {
                s.Write((byte)1);
                s.Write((bool)valor);
            }
            else if (tipo == typeof(double))
            {
                s.Write((byte)8);
                s.Write(Convert.ToDouble(valor));
            }
            else if (tipo == typeof(decimal))
            {
                decimal d = (decimal)valor;
                int[] bits = decimal.GetBits(d);
                var mantisa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                mantisa *= BigInteger.Pow(10, escala - (bits[3] >> 16 & 0xFF));
                var magnitud = new byte[16];
                mantisa.ToByteArray(true).CopyTo(magnitud, 0);
                s.Write((byte)17);
                s.Write((byte)(d < 0 ? 0 : 1));
                s.Write(magnitud);
            }
            else
            {
                DateTime fecha = (DateTime)valor;
                s.Write((byte)8);
                s.Write((fecha.Date - Sesion.Base1900).Days);
                s.Write((uint)Math.Round(fecha.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
            }
        }
    }
}
