/*
 * Runs GarvoLin.exe under mono with the given arguments, each wrapped in double quotes, inside a
 * fresh temporary folder, then returns its exit code, its standard error and the text of the
 * CFDILog_33.txt left there, and deletes the folder. Tests in the GARDELIX collection run one at a
 * time, because the collection turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GarvoLin.Tests
{
    [CollectionDefinition("GARDELIX", DisableParallelization = true)]
    public class ColeccionGardelix
    {
    }

    // One run of GarvoLin.exe as the sales system starts it, in a working folder of its own.
    public class Corrida
    {
        public const string Contraseña = "12345678a";

        public int Salida;
        public string Log = "";
        public string Errores = "";

        public static Corrida Ejecuta(params string[] argumentos)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "garvolin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarvoLin.exe");
            var inicio = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", argumentos.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all has Mono resolve paths written with backslashes or the wrong letter
            // case.
            inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
            inicio.EnvironmentVariables["LD_PRELOAD"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/rutas/librutas.so"));
            var corrida = new Corrida();
            using (Process proceso = Process.Start(inicio))
            {
                proceso.StandardOutput.ReadToEnd();
                corrida.Errores = proceso.StandardError.ReadToEnd();
                // Waits at most 120000 ms, two minutes, and fails the test if the run takes
                // longer.
                Assert.True(proceso.WaitForExit(120000), "GarvoLin.exe no terminó");
                corrida.Salida = proceso.ExitCode;
            }
            string log = Path.Combine(carpeta, "CFDILog_33.txt");
            // Log stays "" when the run wrote no log file.
            corrida.Log = File.Exists(log) ? File.ReadAllText(log) : "";
            Directory.Delete(carpeta, true);
            return corrida;
        }
    }
}
