/*
 * Checks the readers of the invoicing tables against the database that Bd opens: parameters,
 * series, folio ranges, invoices, invoice lines with their taxes, and multiple payments. Each test
 * reads the seeded rows and asserts both the values and the exact error texts, which differ
 * between readers in spacing and punctuation. Tests that need other rows change the tables with
 * Bd.Ejecuta inside try and put the seeded state back in finally, because the other classes in the
 * same collection read those same rows.
 */
using System;
using System.Data.SqlClient;
using GarvoLin.dbGARDELIX;
using Xunit;

namespace GarvoLin.Tests
{
    // The project's readers of the GARDELIX tables, against the SQL Server stand-in and the sample data.
    [Collection("GARDELIX")]
    public class DatosTests
    {
        [Fact]
        public void LeeParametrosLeeLaFilaYAvisaSiNoHay()
        {
            var parametros = new GARDELIXParam();
            using (SqlConnection conexion = Bd.Abre())
            {
                // A good read leaves Error empty; rereading on the same instance after the flag is
                // set to 1 must report true, so each call overwrites what an earlier one loaded.
                parametros.LeeParametros(conexion);
                Assert.Equal("", parametros.Error);
                Assert.EndsWith("/archivos", parametros.RutaArchivos);
                Assert.EndsWith("/cobros", parametros.RutaArchivosCobro);
                Assert.False(parametros.DirectorioCobroElectronicoAgeM);
                // The seeded row is captured before it is changed, so finally can rebuild it with
                // a positional Insert that depends on the columns being the two paths, then the
                // flag; the flag goes back as 0, the value asserted above.
                string fila = "'" + parametros.RutaArchivos + "', '" + parametros.RutaArchivosCobro + "', 0";
                try
                {
                    Bd.Ejecuta("Update GARDELIXParam Set DirectorioCobroElectronicoAgeM = 1");
                    parametros.LeeParametros(conexion);
                    Assert.True(parametros.DirectorioCobroElectronicoAgeM);
                    Bd.Ejecuta("Delete From GARDELIXParam");
                    // With the table empty the reader reports the missing row through Error rather
                    // than an exception.
                    parametros.LeeParametros(conexion);
                    Assert.StartsWith("Error.", parametros.Error);
                }
                finally
                {
                    // Delete comes before Insert so the table ends with exactly one row whichever
                    // step failed.
                    Bd.Ejecuta("Delete From GARDELIXParam");
                    Bd.Ejecuta("Insert Into GARDELIXParam Values (" + fila + ")");
                }
            }
        }

        [Fact]
        public void LeeSerieDaElSiguienteFolioYExigeRegimenYLugar()
        {
            using (SqlConnection conexion = Bd.Abre())
            {
                var serie = new GARDELIXFacSerie();
                serie.LeeGARDELIXFacSerie("A", conexion);
                Assert.Equal("", serie.Error);
                // FolioFacturaC is the next folio to use: series A is seeded with FolioCFD 100 and
                // reads as 101.
                Assert.Equal(101, serie.FolioFacturaC);
                Assert.Equal("EKU9003173C9", serie.RFCC);
                Assert.Equal("64000", serie.LugarExpedicion);
                Assert.Equal("601", serie.RegimenFiscal);
                Assert.Equal(1, serie.CFDIFormatoPDF);

                var inexistente = new GARDELIXFacSerie();
                inexistente.LeeGARDELIXFacSerie("ZZ", conexion);
                Assert.Equal("Error. No se encontró la Serie ZZ", inexistente.Error);

                try
                {
                    // Row R has a postal code but no regime and row L the reverse, so each trips
                    // exactly one required-field check and its own message; this also shows CP1
                    // feeds LugarExpedicion and RegimenFiscalClave feeds RegimenFiscal.
                    Bd.Ejecuta("Insert Into GARDELIXFacSerie (SerieCFD, FolioCFD, CFDIFormatoPDF, CP1, RegimenFiscalClave) Values ('R', 0, 0, '64000', '')");
                    Bd.Ejecuta("Insert Into GARDELIXFacSerie (SerieCFD, FolioCFD, CFDIFormatoPDF, CP1, RegimenFiscalClave) Values ('L', 0, 0, '', '601')");
                    var sinRegimen = new GARDELIXFacSerie();
                    sinRegimen.LeeGARDELIXFacSerie("R", conexion);
                    Assert.Equal("El Régimen Fiscal es requerido.", sinRegimen.Error);
                    var sinLugar = new GARDELIXFacSerie();
                    sinLugar.LeeGARDELIXFacSerie("L", conexion);
                    Assert.Equal("El Lugar de Expedición es requerido.", sinLugar.Error);
                }
                finally
                {
                    Bd.Ejecuta("Delete From GARDELIXFacSerie Where SerieCFD In ('R', 'L')");
                }
            }
        }

        [Fact]
        public void LeeFoliosBuscaElRangoQueTieneElFolio()
        {
            using (SqlConnection conexion = Bd.Abre())
            {
                var folios = new GARDELIXFacSerieF();
                // The folio goes in as text and is matched against the series' ranges; 1000 falls
                // in the seeded range 1 to 1000, so the upper bound is inclusive, while 1001 finds
                // no range and sets Error.
                folios.LeeGARDELIXFacSerieF("A", "1000", conexion);
                Assert.Equal("", folios.Error);
                Assert.Equal(1, folios.FolioInicial);
                Assert.Equal(1000, folios.FolioFinal);

                var fuera = new GARDELIXFacSerieF();
                fuera.LeeGARDELIXFacSerieF("A", "1001", conexion);
                Assert.Equal("Error. No se encontró el Folio de la Serie A", fuera.Error);
            }
        }

        [Fact]
        public void LeeFacturaCalculaIvaYMoneda()
        {
            using (SqlConnection conexion = Bd.Abre())
            {
                var pesos = new GARDELIXFac();
                pesos.LeeFactura("1001", conexion);
                Assert.Equal("", pesos.Error);
                // The 240.00 of IVA is 16% of 1500.00, the lines' subtotal asserted below, and
                // 1740.00 is the two added.
                Assert.Equal(240.00m, pesos.IVA);
                Assert.Equal(1740.00m, pesos.Total);
                Assert.Equal("MXN", pesos.Moneda);
                Assert.Equal(1m, pesos.TipoCambio);
                Assert.Equal(new DateTime(2019, 11, 21), pesos.FechaFactura.Date);
                Assert.Equal("", pesos.DireccionFE);

                var dolares = new GARDELIXFac();
                dolares.LeeFactura("1003", conexion);
                Assert.Equal("USD", dolares.Moneda);
                // Invoice 1003 checks that a dollar invoice keeps its own rate, where a peso
                // invoice reports exactly 1.
                Assert.Equal(19.5m, dolares.TipoCambio);

                var inexistente = new GARDELIXFac();
                inexistente.LeeFactura("9999", conexion);
                // This message has no space after "Error.", unlike the series and folio readers,
                // so the text is pinned exactly.
                Assert.Equal("Error.No se encontró la Factura: 9999", inexistente.Error);
            }
        }

        [Fact]
        public void LeeConceptosEImpuestosDelDetalle()
        {
            // LeeConceptos takes two open connections, so two separate ones are opened from Bd.
            using (SqlConnection conexion = Bd.Abre())
            using (SqlConnection conexion1 = Bd.Abre())
            {
                var detalle = new GARDELIXFacDet();
                var conceptos = detalle.LeeConceptos("1001", 16, conexion, conexion1);
                Assert.Equal("", detalle.ErrorC);
                Assert.Equal(2, conceptos.Count);

                Assert.Equal("SERVICIO DE LIMPIEZA INDUSTRIAL", conceptos[0].Descripcion);
                Assert.Equal("SERVICIO", conceptos[0].Unidad);
                Assert.Equal("E48", conceptos[0].ClaveUnidad);
                Assert.Equal("72101500", conceptos[0].ClaveProdServ);
                Assert.Equal(1000.00m, conceptos[0].Importe);
                Assert.Equal(145.00m, conceptos[0].Descuento);
                Assert.True(conceptos[0].DescuentoSpecified);
                // First line worked through: Importe 1000.00 less Descuento 145.00 gives Base
                // 855.00, and 16% of 855.00 is 136.80; DescuentoSpecified is true because there is
                // a discount, and the second line, without one, leaves it false.
                Assert.Equal(136.80m, conceptos[0].Impuestos.Traslados[0].Importe);
                Assert.Equal(855.00m, conceptos[0].Impuestos.Traslados[0].Base);
                Assert.Equal("0.160000", conceptos[0].Impuestos.Traslados[0].TasaOCuota);

                Assert.Equal("KGM", conceptos[1].ClaveUnidad);
                Assert.Equal("12352100", conceptos[1].ClaveProdServ);
                Assert.False(conceptos[1].DescuentoSpecified);
                // The second line's 80.00 is 16% of its 500.00 share of the 1500.00 subtotal.
                Assert.Equal(80.00m, conceptos[1].Impuestos.Traslados[0].Importe);

                Assert.Equal(1500.00m, detalle.TotalSubtotal);
                Assert.Equal(145.00m, detalle.TotalDescuento);
                // LeeImpuestos uses the SubTotalIva16 that LeeConceptos left on the same instance,
                // so it must run after it; the transfer totals 136.80 + 80.00 = 216.80, also kept
                // in TotalImpuestoTrasladado.
                var traslados = detalle.LeeImpuestos("1001", detalle.SubTotalIva16, conexion);
                Assert.Equal(216.80m, traslados[0].Importe);
                Assert.Equal(216.80m, detalle.TotalImpuestoTrasladado);

                var sinDetalle = new GARDELIXFacDet();
                sinDetalle.LeeConceptos("9999", 16, conexion, conexion1);
                // An invoice with no lines reports through ErrorC, not Error.
                Assert.StartsWith("Error.Datos de la Factura", sinDetalle.ErrorC);

                try
                {
                    // A single line of 1 × 100.03 checks rounding: 16% of 100.03 is 16.0048, which
                    // comes out as 16.00, while the Base keeps both decimals.
                    Bd.Ejecuta("Insert Into GARDELIXFacDet Values ('1009', 'QUI01', 'SOSA CAUSTICA', '', 'QUIMICO', 1, 100.03, 0, 0)");
                    var traslado = new GARDELIXFacDet().LeeConceptos("1009", 16, conexion, conexion1)[0].Impuestos.Traslados[0];
                    Assert.Equal(16.00m, traslado.Importe);
                    Assert.Equal(100.03m, traslado.Base);
                }
                finally
                {
                    Bd.Ejecuta("Delete From GARDELIXFacDet Where NumFac = '1009'");
                }
            }
        }

        [Fact]
        public void LeeCobroMultipleConClaveDeMonedaYFechas()
        {
            using (SqlConnection conexion = Bd.Abre())
            using (SqlConnection conexion1 = Bd.Abre())
            {
                var cobro = new GARDELIXFactCobM();
                // Fecha and FechaPago are read as separate values, each keeping its own time of
                // day, and Moneda comes back as the currency key.
                cobro.LeeCobroM("501", conexion, conexion1);
                Assert.Equal("", cobro.Error);
                Assert.Equal("MXN", cobro.Moneda);
                Assert.Equal(new DateTime(2019, 11, 25, 10, 30, 0), cobro.Fecha);
                Assert.Equal(new DateTime(2019, 11, 24, 12, 0, 0), cobro.FechaPago);
                Assert.Equal(600.00m, cobro.Monto);
                Assert.Equal("", cobro.DireccionFE);
            }
        }
    }
}
