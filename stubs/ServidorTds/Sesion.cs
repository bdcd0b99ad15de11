// Part of the SQL Server stand-in: one client connection. It speaks TDS 7.4 without TLS (PRELOGIN,
// LOGIN7, SQL batches, RPC calls of sp_executesql, attention) and runs each statement on its own
// PostgreSQL connection, answering with COLMETADATA, ROW, DONE and ERROR tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;

namespace ServidorTds
{
    /// <summary>
    /// Serves one TDS connection over one PostgreSQL connection opened at login, doing less than
    /// SQL Server: no encryption is offered, so a client that requires it cannot connect, and the
    /// login's user name and password are never checked.
    /// </summary>
    public class Sesion
    {
        internal static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        internal static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        private readonly TcpClient cliente;
        private readonly NetworkStream red;
        private readonly string cadenaPostgres;
        private NpgsqlConnection postgres;
        private int tamañoPaquete = 4096;

        public Sesion(TcpClient cliente, string cadenaPostgres)
        {
            this.cliente = cliente;
            red = cliente.GetStream();
            this.cadenaPostgres = cadenaPostgres;
        }

        public void Atender()
        {
            try
            {
                byte tipo;
                byte[] mensaje;
                while ((mensaje = LeeMensaje(out tipo)) != null)
                {
                    switch (tipo)
                    {
                        case 0x12: Envia(0x04, RespuestaPrelogin()); break;
                        case 0x10: Envia(0x04, Login(mensaje)); break;
                        case 0x01: Envia(0x04, Ejecuta(Encoding.Unicode.GetString(mensaje, Encabezados(mensaje), mensaje.Length - Encabezados(mensaje)), null, false)); break;
                        case 0x03: Envia(0x04, Rpc(mensaje)); break;
                        // An attention only gets its acknowledging DONE; each request has already
                        // run to its end before the next message is read, so nothing is cancelled,
                        // unlike SQL Server.
                        case 0x06: Envia(0x04, Done(0xFD, 0x20, 0)); break;
                        // Any other message ends the session, including the transaction manager
                        // requests that SqlClient sends for BeginTransaction.
                        default: throw new InvalidDataException("Paquete TDS no soportado: " + tipo);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ServidorTds: " + ex.Message);
            }
            finally
            {
                if (postgres != null)
                {
                    postgres.Dispose();
                }
                cliente.Dispose();
            }
        }

        private byte[] LeeMensaje(out byte tipo)
        {
            var mensaje = new MemoryStream();
            var encabezado = new byte[8];
            tipo = 0;
            while (true)
            {
                if (!LeeExacto(encabezado, 8))
                {
                    return null;
                }
                tipo = encabezado[0];
                var cuerpo = new byte[(encabezado[2] << 8 | encabezado[3]) - 8];
                if (!LeeExacto(cuerpo, cuerpo.Length))
                {
                    return null;
                }
                mensaje.Write(cuerpo, 0, cuerpo.Length);
                if ((encabezado[1] & 0x01) != 0)
                {
                    return mensaje.ToArray();
                }
            }
        }

        private bool LeeExacto(byte[] destino, int cuantos)
        {
            int leidos = 0;
            while (leidos < cuantos)
            {
                int n = red.Read(destino, leidos, cuantos - leidos);
                if (n == 0)
                {
                    return false;
                }
                leidos += n;
            }
            return true;
        }

        private void Envia(byte tipo, byte[] datos)
        {
            int posicion = 0;
            byte numero = 1;
            do
            {
                int n = Math.Min(tamañoPaquete - 8, datos.Length - posicion);
                int largo = n + 8;
                bool ultimo = posicion + n == datos.Length;
                red.Write(new byte[] { tipo, (byte)(ultimo ? 1 : 0), (byte)(largo >> 8), (byte)largo, 0, 0, numero++, 0 }, 0, 8);
                red.Write(datos, posicion, n);
                posicion += n;
            }
            while (posicion < datos.Length);
        }

        private static byte[] RespuestaPrelogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, then their data.
            var opciones = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var salida = new BinaryWriter(new MemoryStream());
            int desplazamiento = opciones.Length * 5 + 1;
            for (int i = 0; i < opciones.Length; i++)
            {
                salida.Write((byte)i);
                salida.Write(new[] { (byte)(desplazamiento >> 8), (byte)desplazamiento, (byte)0, (byte)opciones[i].Length });
                desplazamiento += opciones[i].Length;
            }
            salida.Write((byte)0xFF);
            foreach (byte[] opcion in opciones)
            {
                salida.Write(opcion);
            }
            return Bytes(salida);
        }

        private byte[] Login(byte[] m)
        {
            tamañoPaquete = BitConverter.ToInt32(m, 8);
            string baseDatos = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            postgres = new NpgsqlConnection(cadenaPostgres + ";Database=" + baseDatos.ToLowerInvariant());
            var s = new BinaryWriter(new MemoryStream());
            try
            {
                postgres.Open();
            }
            catch (Exception ex)
            {
                Error(s, 4060, "No se puede abrir la base de datos \"" + baseDatos + "\": " + ex.Message);
                s.Write(Done(0xFD, 0x02, 0));
                return Bytes(s);
            }
            var cambio = new BinaryWriter(new MemoryStream());
            cambio.Write((byte)1);
            BVarChar(cambio, baseDatos);
            BVarChar(cambio, "master");
            Token(s, 0xE3, cambio);
            cambio = new BinaryWriter(new MemoryStream());
            cambio.Write((byte)7);
            cambio.Write((byte)5);
            cambio.Write(Intercalacion);
            cambio.Write((byte)0);
            Token(s, 0xE3, cambio);
            cambio = new BinaryWriter(new MemoryStream());
            cambio.Write((byte)4);
            BVarChar(cambio, tamañoPaquete.ToString());
            BVarChar(cambio, tamañoPaquete.ToString());
            Token(s, 0xE3, cambio);
            var acuse = new BinaryWriter(new MemoryStream());
            acuse.Write((byte)1);
            acuse.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(acuse, "ServidorTds");
            acuse.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Token(s, 0xAD, acuse);
            s.Write(Done(0xFD, 0, 0));
            return Bytes(s);
        }

        // The length of ALL_HEADERS, which SQL batches and RPC requests begin with.
        private static int Encabezados(byte[] m)
        {
            return BitConverter.ToInt32(m, 0);
        }

        private static byte[] Bytes(BinaryWriter s)
        {
            return ((MemoryStream)s.BaseStream).ToArray();
        }

        private byte[] Rpc(byte[] m)
        {
            var r = new BinaryReader(new MemoryStream(m));
            r.BaseStream.Position = Encabezados(m);
            int largoNombre = r.ReadUInt16();
            string procedimiento = largoNombre == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(largoNombre * 2));
            r.ReadUInt16();
            var valores = new List<object>();
            var parametros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < m.Length)
            {
                string nombre = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                object valor = LeeValor(r);
                valores.Add(valor);
                if (valores.Count > 2)
                {
                    // The first two parameters, the statement and its declarations, are kept out
                    // of the named values; declared types and output flags are ignored, so output
                    // parameters never come back.
                    parametros[nombre] = valor;
                }
            }
            // Only sp_executesql is run, matched by name or by its procedure id; any other
            // procedure, as a stored-procedure command calls, gets error 2812 instead of running.
            if (!procedimiento.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var s = new BinaryWriter(new MemoryStream());
                Error(s, 2812, "Procedimiento no soportado: " + procedimiento);
                s.Write(Done(0xFE, 0x02, 0));
                return Bytes(s);
            }
            return Ejecuta((string)valores[0], parametros, true);
        }

        private static object LeeValor(BinaryReader r)
        {
            byte tipo = r.ReadByte();
            switch (tipo)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (int)r.ReadByte();
                        case 2: return (int)r.ReadInt16();
                        case 4: return r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                case 0x68: // BITN
                    r.ReadByte();
                    return r.ReadByte() == 0 ? (object)DBNull.Value : r.ReadByte() != 0;
                case 0x6D: // FLTN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 4: return (double)r.ReadSingle();
                        default: return r.ReadDouble();
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        r.ReadByte();
                        r.ReadByte();
                        byte escala = r.ReadByte();
                        int largo = r.ReadByte();
                        if (largo == 0)
                        {
                            return DBNull.Value;
                        }
                        bool positivo = r.ReadByte() == 1;
                        var magnitud = new BigInteger(r.ReadBytes(largo - 1), true);
                        decimal valor = (decimal)magnitud / (decimal)BigInteger.Pow(10, escala);
                        return positivo ? valor : -valor;
                    }
                case 0x6F: // DATETIMN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 4: return Base1900.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                        default: return Base1900.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                    }
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    {
                        int maximo = r.ReadUInt16();
                        if (tipo != 0xA5 && tipo != 0xAD)
                        {
                            r.ReadBytes(5);
                        }
                        byte[] datos = maximo == 0xFFFF ? LeePlp(r) : LeeCorto(r);
                        return Convierte(tipo, datos);
                    }
                case 0x23: // TEXT
                case 0x63: // NTEXT
                case 0x22: // IMAGE
                    {
                        r.ReadInt32();
                        if (tipo != 0x22)
                        {
                            r.ReadBytes(5);
                        }
                        int largo = r.ReadInt32();
                        return Convierte(tipo, largo == -1 ? null : r.ReadBytes(largo));
                    }
                default:
                    // Parameter types other than those above, such as uniqueidentifier, money or
                    // the date and time types newer than datetime, throw here and end the session.
                    throw new InvalidDataException("Tipo de parámetro TDS no soportado: 0x" + tipo.ToString("X2"));
            }
        }

        private static byte[] LeeCorto(BinaryReader r)
        {
            int largo = r.ReadUInt16();
            return largo == 0xFFFF ? null : r.ReadBytes(largo);
        }

        private static byte[] LeePlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var datos = new MemoryStream();
            int trozo;
            while ((trozo = r.ReadInt32()) != 0)
            {
                datos.Write(r.ReadBytes(trozo), 0, trozo);
            }
            return datos.ToArray();
        }

        private static object Convierte(byte tipo, byte[] datos)
        {
            if (datos == null)
            {
                return DBNull.Value;
            }
            switch (tipo)
            {
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(datos);
                case 0xA7: case 0xAF: case 0x23: return Ansi.GetString(datos);
                default: return datos;
            }
        }

        private byte[] Ejecuta(string sql, Dictionary<string, object> parametros, bool esRpc)
        {
            var s = new BinaryWriter(new MemoryStream());
            byte done = esRpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                using (var comando = new NpgsqlCommand(TSql.Traducir(sql, parametros), postgres) { AllResultTypesAreUnknown = true })
                using (NpgsqlDataReader lector = comando.ExecuteReader())
                {
                    bool hayResultados = false;
                    do
                    {
                        if (lector.FieldCount == 0)
                        {
                            continue;
                        }
                        hayResultados = true;
                        s.Write(Done(done, 0x11, Resultado.Escribe(s, lector)));
                    }
                    while (lector.NextResult());
                    if (!hayResultados)
                    {
                        s.Write(Done(done, 0x11, Math.Max(lector.RecordsAffected, 0)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every PostgreSQL or translation failure is reported as error 50000 of class 16,
                // instead of the number SQL Server would give for that failure.
                Error(s, 50000, ex.Message);
                s.Write(Done(done, 0x03, 0));
            }
            if (esRpc)
            {
                // The return status is always 0 and no output parameter values are sent, unlike
                // SQL Server.
                s.Write((byte)0x79);
                s.Write(0);
                s.Write(Done(0xFE, 0, 0));
            }
            else
            {
                s.Write(Done(0xFD, 0, 0));
            }
            return Bytes(s);
        }

        private static byte[] Done(byte token, ushort estado, long filas)
        {
            var s = new BinaryWriter(new MemoryStream());
            s.Write(token);
            s.Write(estado);
            s.Write((ushort)0xC1);
            s.Write(filas);
            return Bytes(s);
        }

        private static void Error(BinaryWriter s, int numero, string mensaje)
        {
            var e = new BinaryWriter(new MemoryStream());
            e.Write(numero);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)mensaje.Length);
            e.Write(Encoding.Unicode.GetBytes(mensaje));
            BVarChar(e, "ServidorTds");
            BVarChar(e, "");
            e.Write(1);
            Token(s, 0xAA, e);
        }

        private static void Token(BinaryWriter s, byte token, BinaryWriter contenido)
        {
            byte[] datos = Bytes(contenido);
            s.Write(token);
            s.Write((ushort)datos.Length);
            s.Write(datos);
        }

        internal static void BVarChar(BinaryWriter s, string texto)
        {
            s.Write((byte)texto.Length);
            s.Write(Encoding.Unicode.GetBytes(texto));
        }
    }
}
