// Stand-in for SQL Server (none can be had here): a small TDS 7.4 server, without TLS, that listens on
// 127.0.0.1 at the port it is given and hands every statement on to PostgreSQL through Npgsql,
// translated from the T-SQL that GarvoLin uses (TSql.cs).
//   ServidorTds <puerto> <cadena de PostgreSQL sin Database>          serves; the login's database picks the PostgreSQL one
//   ServidorTds --cargar <cadena de PostgreSQL> <archivo.sql> ...      runs T-SQL files, batches split by GO lines
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace ServidorTds
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length >= 3 && args[0] == "--cargar")
            {
                using (var conexion = new NpgsqlConnection(args[1]))
                {
                    conexion.Open();
                    for (int i = 2; i < args.Length; i++)
                    {
                        foreach (string lote in Regex.Split(File.ReadAllText(args[i]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        {
                            if (lote.Trim() == "")
                            {
                                continue;
                            }
                            using (var comando = new NpgsqlCommand(TSql.Traducir(lote, null), conexion))
                            {
                                comando.ExecuteNonQuery();
                            }
                        }
                    }
                }
                return 0;
            }
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Uso: ServidorTds <puerto> <cadena de PostgreSQL> | --cargar <cadena> <archivo.sql>...");
                return 2;
            }
            var escucha = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            escucha.Start();
            Console.WriteLine("ServidorTds escuchando en 127.0.0.1," + args[0]);
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                var sesion = new Sesion(cliente, args[1]);
                new Thread(sesion.Atender) { IsBackground = true }.Start();
            }
        }
    }
}
