// Part of the SQL Server stand-in: translates the T-SQL that GarvoLin sends into PostgreSQL, and puts the
// values of an sp_executesql call in place of its @parameters, as literals that PostgreSQL types by context.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ServidorTds
{
    public static class TSql
    {
        private static readonly Regex Simbolos = new Regex(
            @"\G(?:(?<t>N?'(?:[^']|'')*')|(?<t>--[^\n]*)|(?<t>\s+)|(?<t>[@#A-Za-z_][\w@#$.]*)|(?<t>\d+(?:\.\d+)?)|(?<t>.))",
            RegexOptions.Singleline);

        private static readonly Dictionary<string, string> TiposDdl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "datetime", "timestamp(3)" }, { "image", "bytea" }, { "bit", "smallint" }, { "nvarchar", "varchar" }
        };

        public static string Traducir(string sql, Dictionary<string, object> parametros)
        {
            var simbolos = new List<string>();
            foreach (Match m in Simbolos.Matches(sql))
            {
                string s = m.Groups["t"].Value;
                if (s.StartsWith("--"))
                {
                    continue;
                }
                object valor;
                if (s.StartsWith("@") && parametros != null && parametros.TryGetValue(s, out valor))
                {
                    s = Literal(valor);
                }
                else if (s.StartsWith("N'"))
                {
                    s = s.Substring(1);
                }
                simbolos.Add(s);
            }
            string primero = simbolos.Find(s => !string.IsNullOrWhiteSpace(s));
            bool ddl = primero != null && primero.Equals("CREATE", StringComparison.OrdinalIgnoreCase);
            int i = 0;
            var salida = new StringBuilder();
            while (i < simbolos.Count)
            {
                salida.Append(Expresion(simbolos, ref i, ddl));
                if (i < simbolos.Count)
                {
                    salida.Append(simbolos[i++]);
                }
            }
            return salida.ToString();
        }

        // Translates up to a ',' or ')' that stands outside any parenthesis, which is left unread.
        private static string Expresion(List<string> t, ref int i, bool ddl)
        {
            var salida = new StringBuilder();
            while (i < t.Count && t[i] != "," && t[i] != ")")
            {
                string s = t[i];
                if (s == "(")
                {
                    i++;
                    salida.Append("(").Append(Lista(t, ref i, ddl)).Append(")");
                    i++;
                    continue;
                }
                // GetDate becomes LOCALTIMESTAMP, which PostgreSQL gives in the session's TimeZone
                // setting, whereas SQL Server's GETDATE follows the server computer's clock, so
                // the two can differ.
                if (s.Equals("GetDate", StringComparison.OrdinalIgnoreCase) && Siguiente(t, i) == "(")
                {
                    i = Indice(t, Indice(t, i, 1), 1) + 1;
                    salida.Append("LOCALTIMESTAMP");
                    continue;
                }
                if (s.Equals("CONVERT", StringComparison.OrdinalIgnoreCase) && Siguiente(t, i) == "(")
                {
                    i = Indice(t, i, 1) + 1;
                    string tipo = Expresion(t, ref i, ddl).Trim();
                    i++;
                    string valor = Expresion(t, ref i, ddl);
                    string estilo = "";
                    if (t[i] == ",")
                    {
                        i++;
                        estilo = Expresion(t, ref i, ddl).Trim();
                    }
                    i++;
                    // Only styles 111 and 108 are honoured, and for those the target type and its
                    // length are dropped; any other style is ignored and a plain CAST is made,
                    // unlike SQL Server, which formats by every style it knows.
                    if (estilo == "111")
                    {
                        salida.Append("to_char(CAST(" + valor + " AS timestamp), 'YYYY/MM/DD')");
                    }
                    else if (estilo == "108")
                    {
                        salida.Append("to_char(CAST(" + valor + " AS time), 'HH24:MI:SS')");
                    }
                    else
                    {
                        salida.Append("CAST(" + valor + " AS " + tipo + ")");
                    }
                    continue;
                }
                if (s.Equals("IsNull", StringComparison.OrdinalIgnoreCase) && Siguiente(t, i) == "(")
                {
                    s = "COALESCE";
                }
                else if (s == "+" && (EsTexto(Anterior(t, i)) || EsTexto(Siguiente(t, i))))
                {
                    s = "||";
                }
                else if (ddl && TiposDdl.ContainsKey(s))
                {
                    // bit becomes smallint, which, unlike SQL Server's bit, keeps values other
                    // than 0 and 1 instead of storing any nonzero value as 1.
                    s = TiposDdl[s];
                }
                salida.Append(s);
                i++;
            }
            return salida.ToString();
        }

        private static string Lista(List<string> t, ref int i, bool ddl)
        {
            var salida = new StringBuilder(Expresion(t, ref i, ddl));
            while (i < t.Count && t[i] == ",")
            {
                i++;
                salida.Append(",").Append(Expresion(t, ref i, ddl));
            }
            return salida.ToString();
        }

        private static int Indice(List<string> t, int i, int paso)
        {
            do
            {
                i += paso;
            }
            while (i >= 0 && i < t.Count && string.IsNullOrWhiteSpace(t[i]));
            return i;
        }

        private static string Siguiente(List<string> t, int i)
        {
            int j = Indice(t, i, 1);
            return j < t.Count ? t[j] : "";
        }

        private static string Anterior(List<string> t, int i)
        {
            int j = Indice(t, i, -1);
            return j >= 0 ? t[j] : "";
        }

        private static bool EsTexto(string s)
        {
            return s.StartsWith("'");
        }

        private static string Literal(object valor)
        {
            if (valor == null || valor is DBNull)
            {
                return "NULL";
            }
            if (valor is string)
            {
                return "'" + ((string)valor).Replace("'", "''") + "'";
            }
            if (valor is DateTime)
            {
                return "'" + ((DateTime)valor).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            if (valor is byte[])
            {
                return "'\\x" + Convert.ToHexString((byte[])valor) + "'";
            }
            if (valor is bool)
            {
                return (bool)valor ? "1" : "0";
            }
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }
    }
}
