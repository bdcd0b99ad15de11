/*
 * Turns text into a single line: trims both ends, changes carriage returns and line feeds to
 * spaces, then collapses runs of spaces into one.
 */
using System;

namespace GarvoLin
{
    class EspaciosBlanco
    {
        public string Resultado = "";

        public string QuitaEspaciosBlanco(string Val)
        {
            Resultado = Val.Trim();
            Resultado = Resultado.Replace("\r", " ");
            Resultado = Resultado.Replace("\n", " ");
            // Loops because one pass only halves a run: "a    b" becomes "a  b", then "a b".
            while (Resultado.Contains("  "))
            {
                Resultado = Resultado.Replace("  ", " ");
            }
            Resultado = Resultado.Replace(Environment.NewLine, " ");
            return Resultado;
        }
    }
}
