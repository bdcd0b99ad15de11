/*
 * Runs the executable through Corrida to see how it treats missing and invalid arguments, and
 * checks how Globales maps job type numbers to process names.
 */
using System.IO;
using Xunit;

namespace GarvoLin.Tests
{
    /// <summary>
    /// Sharing this collection name makes xUnit run these classes one at a time, as they share one
    /// database and its files.
    /// </summary>
    [Collection("GARDELIX")]
    public class ProgramaTests
    {
        [Fact]
        public void SinArgumentosRegistraDatosVacios()
        {
            Corrida corrida = Corrida.Ejecuta();
            // No arguments is not a failure: the run exits 0 and logs that the document data is
            // empty; the error output is shown if it does not.
            Assert.True(0 == corrida.Salida, corrida.Errores);
            Assert.Contains("Datos del documento vacios", corrida.Log);
        }

        [Fact]
        public void TipoQueNoEsNumeroSaleConUno()
        {
            // The sixth argument is the job type; text that is not a number stops the run with
            // exit code 1.
            Corrida corrida = Corrida.Ejecuta("GARDELIX", "A", "1001", "JPEREZ", Corrida.Contraseña, "factura");
            Assert.Equal(1, corrida.Salida);
            Assert.Contains("Tipo no válido", corrida.Log);
        }

        [Fact]
        public void ObtieneTipoProcesoSeparaLosRangosDelDespacho()
        {
            var globales = new Globales();
            // Types group by range: 1 to 9 invoicing, 10 to 99 cancelling, 100 validation, 200 to
            // 299 payment registration, 300 mail; only these values are checked.
            Assert.Equal("FACTURACION", globales.ObtieneTipoProceso(1));
            Assert.Equal("FACTURACION", globales.ObtieneTipoProceso(9));
            Assert.Equal("CANCELACION", globales.ObtieneTipoProceso(10));
            Assert.Equal("CANCELACION", globales.ObtieneTipoProceso(99));
            Assert.Equal("VALIDACION", globales.ObtieneTipoProceso(100));
            Assert.Equal("REGISTROPAGO", globales.ObtieneTipoProceso(200));
            Assert.Equal("REGISTROPAGO", globales.ObtieneTipoProceso(299));
            Assert.Equal("ENVIOCORREO", globales.ObtieneTipoProceso(300));
            Assert.False(globales.EsCancelacion(200));
        }
    }
}
