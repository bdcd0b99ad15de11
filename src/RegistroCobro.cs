/*
 * Builds, signs and stamps a CFDI 3.3 payment document for one cobro múltiple, then records the
 * result in the database. GeneraCobro reads six positional arguments, resolves the database
 * through Conexion and opens three connections. It then loads parameters, the series, the folio
 * and license data, the certificate, the collection header, the client and every related invoice
 * payment, filling the Comprobante, Emisor, Receptor, one Concepto and one Pagos/Pago with a
 * DoctoRelacionado per payment row. The document goes through FirmarComprobante and then
 * TimbrarComprobante, is written as XML plus a UUID-named QR image, read back from disk, and
 * stored with InsertaCfdi, ActualizaCobroM and ActualizaFacSerie. Each step reports failure
 * through an Error string, and the finally block disposes all three connections on every return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.Sql;
using System.IO;

using Scisa.eFact.SDK3;
using Scisa.eFact.SDK3.CFDI;
using Scisa.eFact.SDK.Comun;

using GarvoLin.dbGARDELIX;

namespace GarvoLin
{
    /// <summary>
    /// Keeps the last failure text in Error, so a caller that gets false from GeneraCobro can read
    /// why; Error is reset to empty near the start of each run.
    /// </summary>
    class RegistroCobro
    {
        /// <summary>
        /// Empty means success. The final result is Error == "", and database failures after
        /// stamping are appended with += rather than replacing it, so several messages can end up
        /// concatenated.
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Expects args in this order: database, series, cobro múltiple number, user id,
        /// certificate password, numeric type. Returns true only when the document was stamped and
        /// all three database writes left their Error empty. Any failure before signing logs, sets
        /// Error and returns false without contacting the stamping service.
        /// </summary>
        public bool GeneraCobro(string[] args)
        {
            StrWrite Log = new StrWrite();
            // The connections start with an empty connection string so the finally block can
            // dispose them even when the method returns before the real string is known.
            SqlConnection MiCon = new SqlConnection("");
            SqlConnection MiCon2 = new SqlConnection("");
            SqlConnection MiCon3 = new SqlConnection("");
            try
            {
                string aBase;
                string aSerie;
                string aCobroMultiple;
                string aUserId;
                string aCFDICertificadoPass;

                string ArchivoLog;
                string RutaCobros;
                string CFDDirectorio;
                string CFDCertificado;
                string CFDLlavePrivada;
                int CFDIFormatoPDF;
                string CFDIVersion;
                int aTipo;

                bool TestMode;

                ArchivoLog = Globales.ArchivoLog;
                TestMode = Globales.TestMode;
                Globales GP = new Globales();
                CFDIVersion = Globales.CFDIVersion;

                Error = "";

                string SerieCob;
                string FolioCob;

                string DirFE;
                string Cliente;

                string Calle;
                string RutaXML;

                string FormaDePago;
                string Ano;
                string Mes;
                string Dia;

                string Capturo;

                string NombreArchivo;
                string xml;
                string Sello;
                string CadenaOriginal;
                string Certificado;
                string FechaTimbrado;
                string UUID;
                string CertificadoSAT;
                string SelloSAT;
                string NumerodePago;

                string IdDocumento;

                decimal Monto;

                DateTime Dt;

                Decimal MontoTotalCobro = 0;

                byte[] QR = null;
                System.Drawing.Image newImage;

                dbGARDELIX.Conexion Conn = new dbGARDELIX.Conexion();

                try
                {
                    // Fewer than six args throws IndexOutOfRangeException, and a non-numeric
                    // args[5] throws FormatException; both are caught below and become a false
                    // return. After this point aUserId and aTipo are only written to the log.
                    aBase = args[0];
                    aSerie = args[1];
                    aCobroMultiple = args[2];
                    aUserId = args[3];
                    aCFDICertificadoPass = args[4];
                    aTipo = Convert.ToInt32(args[5]);
                    // The certificate password is replaced by asterisks in the log line.
                    Log.WriteStr("CM:" + aCobroMultiple + ",CobroMultiple:" + aCobroMultiple + " Base:" + aBase + " Serie:" + aSerie +
                        " CobroMultiple:" + aCobroMultiple + " UserId:" + aUserId + " CFDICertificadoPass: ****" + " Tipo: " + aTipo.ToString(), ArchivoLog);
                }
                catch (Exception ex)
                {
                    Error = "Error al leer los parámetros." + ex.Message;
                    return false;
                }

                // LeeBaseDeDatos resolves aBase against the global connection. A non-empty
                // Conn.Error stops the run before any connection opens; otherwise MiConeccionS2 is
                // used for all three connections.
                Conn.LeeBaseDeDatos(Globales.MiConeccionS, aBase);
                if (Conn.Error != "")
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".No se ha podido establecer el ODBC de la Base." + Conn.Error, ArchivoLog);
                    Error = "CobroMultiple:" + aCobroMultiple + ".No se ha podido establecer el ODBC de la Base." + Conn.Error;
                    return false;
                }
                Log.WriteStr("CM:" + aCobroMultiple + "." + Conn.BaseValor, ArchivoLog);

                // MiCon serves header reads and all writes, MiCon2 serves currency lookups and
                // LeeCobroM's second connection, and MiCon3 carries the payment reader that stays
                // open through the loop.
                MiCon = new SqlConnection(Conn.MiConeccionS2);
                MiCon2 = new SqlConnection(Conn.MiConeccionS2);
                MiCon3 = new SqlConnection(Conn.MiConeccionS2);

                try
                {
                    MiCon.ConnectionString = Conn.MiConeccionS2;
                    MiCon.Open();

                    MiCon2.ConnectionString = Conn.MiConeccionS2;
                    MiCon2.Open();

                    MiCon3.ConnectionString = Conn.MiConeccionS2;
                    MiCon3.Open();
                }
                catch (Exception ex)
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".No se ha podido establecer la conexión con el servidor." + ex.Message, ArchivoLog);

                    // If Open fails partway, Close on a connection that never opened does nothing,
                    // so all three can be closed unconditionally.
                    MiCon.Close();
                    MiCon.Dispose();

                    MiCon2.Close();
                    MiCon2.Dispose();

                    MiCon3.Close();
                    MiCon3.Dispose();

                    Error = "CobroMultiple:" + aCobroMultiple + ".No se ha podido establecer la conexión con el servidor." + ex.Message;
                    return false;
                }
                // These SDK objects are filled piece by piece below and assembled into CFD just
                // before signing.
                Scisa.eFact.SDK.Comun.Licencia SCCIDemo = new Scisa.eFact.SDK.Comun.Licencia();
                Scisa.eFact.SDK3.CFDI.Comprobante CFD = new Scisa.eFact.SDK3.CFDI.Comprobante();
                Scisa.eFact.SDK.Comun.CertificadoSelloDigital CSD = new Scisa.eFact.SDK.Comun.CertificadoSelloDigital();
                Scisa.eFact.SDK3.CFDI.ComprobanteEmisor CFDEmi = new Scisa.eFact.SDK3.CFDI.ComprobanteEmisor();
                Scisa.eFact.SDK3.CFDI.ComprobanteReceptor CFDRec = new Scisa.eFact.SDK3.CFDI.ComprobanteReceptor();
                Scisa.eFact.SDK3.CFDI.ComprobanteConcepto CFDConc = new Scisa.eFact.SDK3.CFDI.ComprobanteConcepto();
                Scisa.eFact.SDK3.CFDI.Pagos CFDPagos = new Scisa.eFact.SDK3.CFDI.Pagos();
                Scisa.eFact.SDK3.CFDI.PagosPago CFDPago = new Scisa.eFact.SDK3.CFDI.PagosPago();

                Scisa.eFact.SDK3.CFDI.Comprobante comprobante = null;
                Scisa.eFact.SDK3.CFDI.Comprobante comprobanteConTimbreFiscalDigital = null;

                dbGARDELIX.GARDELIXParam Para = new GARDELIXParam();
                dbGARDELIX.GARDELIXFactCobM FC = new GARDELIXFactCobM();
                dbGARDELIX.GARDELIXFactCob FCD = new GARDELIXFactCob();
                dbGARDELIX.GARDELIXCliente Cli = new dbGARDELIX.GARDELIXCliente();
                dbGARDELIX.GARDELIXFacSerie FacS = new dbGARDELIX.GARDELIXFacSerie();
                dbGARDELIX.GARDELIXFacSerieF FacSF = new dbGARDELIX.GARDELIXFacSerieF();
                dbGARDELIX.GARDELIXFactCobMCFD FCDCFD = new GARDELIXFactCobMCFD();

                Xml LeeXML = new Xml();
                PrintPdf pPdf = new PrintPdf();
                EspecialesPdf FE = new EspecialesPdf();
                EspaciosBlanco Esp = new EspaciosBlanco();

                Log.WriteStr("CM:" + aCobroMultiple + ".VersionAPI:" + Globales.VersionFecha + " DBVersionFecha: NA, CFDI 3.3",ArchivoLog); 

                // Para supplies the root output folder and the switch for monthly subfolders used
                // when the file path is built.
                Para.LeeParametros(MiCon);
                if (Para.Error != "")
                {
                    Log.WriteStr("CM:" + aCobroMultiple + "." + Para.Error, ArchivoLog); 
                    MiCon.Close();
                    MiCon.Dispose();
                    Error = Para.Error;
                    return false;
                }


                // The trailing backslash lets file names be concatenated directly onto the folder.
                RutaCobros = Para.RutaArchivosCobro + "\\";

                try
                {
                    // The series record supplies the issuer RFC, name, place of issue and fiscal
                    // regime, the certificate folder and file names, the PDF format and the PAC
                    // credentials. FolioCob is used only for the FacSF lookup and the final
                    // ActualizaFacSerie call.
                    FacS.LeeGARDELIXFacSerie(aSerie, MiCon);
                    if (FacS.Error == "")
                    {
                        SerieCob = FacS.SerieC;
                        FolioCob = FacS.FolioFacturaC.ToString();

                        CFDIFormatoPDF = FacS.CFDIFormatoPDF;
                        CFDEmi.Rfc = FacS.RFCC;

                        CFDEmi.Nombre = Esp.QuitaEspaciosBlanco(FacS.Nombre);
                        CFD.LugarExpedicion = Esp.QuitaEspaciosBlanco(FacS.LugarExpedicion); ; ;
                        CFDEmi.RegimenFiscal = FacS.RegimenFiscal;

                        CFDDirectorio = FacS.CFDDirectorio + "\\";
                        RutaXML = FacS.CFDDirectorioAPI + "\\";
                        CFDCertificado = FacS.CFDCertificado;
                        CFDLlavePrivada = FacS.CFDLlavePrivada;
                        Log.WriteStr("CM:" + aCobroMultiple + ".RFC: " + CFDEmi.Rfc, ArchivoLog);
                    }
                    else
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".savfacserie.LeeGARDELIXFacSerie.Error al leer los folios de la serie." + FacS.Error, ArchivoLog);
                        MiCon.Close();
                        MiCon.Dispose();
                        Error = FacS.Error;
                        return false;
                    }

                }
                catch (Exception EE)
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".Error al leer los folios de la serie." + EE.Message, ArchivoLog);
                    Log.WriteStr("CM:" + aCobroMultiple + "." + EE.Message, ArchivoLog);
                    MiCon.Close();
                    MiCon.Dispose();

                    Error = EE.Message;
                    return false;
                }

                // The folio range and key from FacSF, with the issuer RFC and the PAC user and
                // password from FacS, fill the Licencia object that is passed to both signing and
                // stamping.
                FacSF.LeeGARDELIXFacSerieF(aSerie, FolioCob, MiCon);

                if (FacSF.Error == "")
                {
                    SCCIDemo.RFC = CFDEmi.Rfc;
                    SCCIDemo.Serie = aSerie;
                    SCCIDemo.FolioInicial = (long)FacSF.FolioInicial;
                    SCCIDemo.FolioFinal = (long)FacSF.FolioFinal;
                    SCCIDemo.ClaveLicenciaSDK = FacSF.Llave;
                    SCCIDemo.PACUsuario = FacS.PACUsuario;
                    SCCIDemo.PACContraseña = FacS.PACContraseña;

                    // A missing certificate folder is only logged here. It then also fails the
                    // check below, so the run stops with the "no certificate data" error.
                    bool ExisteDirectorio = Directory.Exists(CFDDirectorio);
                    if (!ExisteDirectorio)
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".No existen la Ruta:" + CFDDirectorio, ArchivoLog);
                    }
                    if (CFDDirectorio != "" && ExisteDirectorio)
                    {
                        try
                        {
                            // The certificate and key file names are resolved inside CFDDirectorio
                            // and opened with the password from args[4]. Any load failure ends the
                            // run before the document is built.
                            CSD = CertificadoSelloDigital.CargarDesdeArchivo(CFDDirectorio + CFDCertificado,
                                 CFDDirectorio + CFDLlavePrivada, aCFDICertificadoPass);
                        }
                        catch (Exception EE)
                        {
                            Log.WriteStr("CM:" + aCobroMultiple + ".Error al Leer el Certificado." + EE.Message, ArchivoLog);
                            MiCon.Close();
                            MiCon.Dispose();
                            Error = "Error al Leer el Certificado." + EE.Message;
                            return false;
                        }
                    }
                    else
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".No existen los datos del Certificado para generar El Sello Digital", ArchivoLog);
                        MiCon.Close();
                        MiCon.Dispose();
                        Error = "CobroMultiple:" + aCobroMultiple + ".No existen los datos del Certificado para generar El Sello Digital";
                        return false;
                    }
                }
                else
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".savfacserief.LeeGARDELIXFacSerieF. Error al Leer la llave.", ArchivoLog);
                    Log.WriteStr("CM:" + aCobroMultiple + "." + FacSF.Error, ArchivoLog);

                    Log.WriteStr("CM: SerieC: " + SerieCob, ArchivoLog);
                    Log.WriteStr("CM: FolioC: " + FolioCob, ArchivoLog);

                    MiCon.Close();
                    MiCon.Dispose();

                    Error = "CobroMultiple:" + aCobroMultiple + ".Error. Error al Leer Los Folios.";
                    return false;
                }

                // Folio takes the cobro múltiple number from args, not FolioCob. The same number
                // names the files and keys the payment queries.
                CFD.Version = "3.3";
                CFD.Serie = aSerie;
                CFD.Folio = aCobroMultiple;

                // Comprobante
                try
                {
                    // LeeCobroM receives both MiCon and MiCon2. On success its fields supply the
                    // header date, the single Pago and Capturo, which is stored with the CFDI.
                    FC.LeeCobroM(aCobroMultiple, MiCon, MiCon2);
                    if (FC.Error == "")
                    {

                        CFD.TipoDeComprobante = "I";
                        // Subtracting a zero TimeSpan leaves the date unchanged.
                        CFD.Fecha = FC.Fecha.Subtract(
                            new TimeSpan(0, 0, 0));
                        // Month and day are padded to two digits (3 becomes "03"), so the file
                        // name carries yyyyMMdd and the monthly folder yyyy-MM.
                        Ano = FC.Fecha.Year.ToString();
                        Mes = FC.Fecha.Month.ToString();
                        if (Mes.Length == 1)
                        {
                            Mes = "0" + Mes;
                        }
                        Dia = FC.Fecha.Day.ToString();
                        if (Dia.Length == 1)
                        {
                            Dia = "0" + Dia;
                        }
                        // Header amounts are zero, and discount and exchange rate are marked
                        // unspecified. The later TipoDeComprobante "P" overwrites the "I" set
                        // above, so "P" is what gets signed.
                        CFD.SubTotal = 0;
                        CFD.Descuento = 0;
                        CFD.DescuentoSpecified = false;
                        CFD.Total = 0;
                        CFD.TipoDeComprobante = "P";
                        CFD.Moneda = "XXX";
                        CFD.TipoCambio = 0;
                        CFD.TipoCambioSpecified = false;

                        Cliente = FC.Cliente;
                        DirFE = FC.DireccionFE;
                        FormaDePago = FC.FormaDePago;
                        Monto = FC.Monto;
                        CFDPago.FechaPago = FC.FechaPago.Subtract(new TimeSpan(0, 0, 0)); ;
                        CFDPago.FormaDePagoP = FormaDePago;
                        CFDPago.MonedaP = FC.Moneda;
                        CFDPago.TipoCambioP = FC.TipoCambio;
                        // TipoCambioP is forced to 1 for MXN, and its Specified flag is true only
                        // above 1. For example, a USD payment at 19.5 emits the rate, while MXN
                        // emits none; any other currency with a rate of 1 or less also emits none.
                        if (CFDPago.MonedaP == "MXN")
                            CFDPago.TipoCambioP = 1;
                        CFDPago.TipoCambioPSpecified = CFDPago.TipoCambioP > 1;
                        CFDPago.Monto = Monto;

                        // The Pago is added now, and its DoctoRelacionado list is filled later in
                        // the payment loop. Because CFDPagos holds the same object, those later
                        // additions still reach it.
                        CFDPagos.Pago.Add(CFDPago);
                        Capturo = FC.Capturo;
                    }
                    else
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".savfactcobm.LeeCobroM." + FC.Error, ArchivoLog);
                        MiCon.Close();
                        MiCon.Dispose();
                        Error = FC.Error;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".savfactcobm.LeeCobroM." + ex.Message, ArchivoLog);
                    MiCon.Close();
                    MiCon.Dispose();
                    Error = ex.Message;
                    return false;
                }

                // Example: issuer RFC R, series "C" and cobro "45" give R_COB_C000045_ followed by
                // the eight-digit date. PadLeft leaves a number with six or more digits unchanged.
                NombreArchivo = CFDEmi.Rfc + "_COB_" + aSerie + aCobroMultiple.PadLeft(6, '0') + "_" + Ano + Mes + Dia;

                // When this parameter is on, output goes to a yyyy-MM subfolder under
                // RutaArchivosCobro, which is created if missing; the date comes from the
                // collection header.
                if (Para.DirectorioCobroElectronicoAgeM)
                {
                    RutaCobros = RutaCobros + Ano + "-" + Mes + "\\";
                    if (!Directory.Exists(RutaCobros))
                    {
                        Directory.CreateDirectory(RutaCobros);
                    }
                }

                // Receptor
                Cli.LeeCliente(Cliente, DirFE, MiCon);
                // The receiver is read by the collection's client and DireccionFE, and its RFC and
                // name go into CFDRec with a fixed UsoCFDI. Calle is built as street, then
                // exterior number after a space, then interior number after a comma, for example
                // "Reforma 10, B".
                if (Cli.Error == "")
                {
                    CFDRec.Rfc = Esp.QuitaEspaciosBlanco(Cli.RFC);

                    CFDRec.Nombre = Esp.QuitaEspaciosBlanco(Cli.Nombre);

                    CFDRec.UsoCFDI = "P01";

                    Calle = Esp.QuitaEspaciosBlanco(Cli.Calle);
                    if (Cli.NumExterior != "")
                    {
                        Calle = Calle + " " + Esp.QuitaEspaciosBlanco(Cli.NumExterior);
                    }
                    if (Cli.NumInterior != "")
                    {
                        Calle = Calle + ", " + Esp.QuitaEspaciosBlanco(Cli.NumInterior);
                    }
                    if (Cli.Colonia != "")
                    {
                        Esp.QuitaEspaciosBlanco(Cli.Colonia);
                    }
                    Esp.QuitaEspaciosBlanco(Cli.CP);
                    Esp.QuitaEspaciosBlanco(Cli.Ciudad);
                    Esp.QuitaEspaciosBlanco(Cli.Estado);
                    Esp.QuitaEspaciosBlanco(Cli.Pais);
                }
                else
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".savcliente.LeeCliente:" + Cli.Error, ArchivoLog);
                    MiCon.Close();
                    MiCon.Dispose();
                    Error = Cli.Error;
                    return false;
                }

                // The single concept has quantity 1, zero unit value and zero amount, with
                // discount unspecified, matching the zero header totals set earlier.
                CFDConc.ClaveProdServ = "84111506";
                CFDConc.Cantidad = 1;
                CFDConc.ClaveUnidad = "ACT";
                CFDConc.Descripcion = "Pago";
                CFDConc.ValorUnitario = 0;
                CFDConc.Importe = 0;
                CFDConc.Descuento = 0;
                CFDConc.DescuentoSpecified = false;
                CFD.Conceptos.Add(CFDConc);
                try
                {
                    PagosPagoDoctoRelacionado PDR = new PagosPagoDoctoRelacionado();
                    // A fresh list is assigned before the loop, so only rows from the query below
                    // are related to the Pago.
                    CFDPago.DoctoRelacionado = new List<PagosPagoDoctoRelacionado>();

                    SqlDataReader DR6 = null;
                    // Sums every payment of this cobro múltiple that joins to an invoice. IsNull
                    // makes an empty set return 0, so one row always comes back, and the total,
                    // rounded to 2 decimals, feeds the exchange-rate calculation in the loop.
                    SqlCommand Com6 = new SqlCommand("Select IsNull(Sum(A.Monto),0) As MontoTotal From GARDELIXFacPago A , GARDELIXFac B "+
                        "   Where A.NumFac = B.NumFac " +
                        "     And A.CobroMultiple = @CobroMultiple ", MiCon3);
                    Com6.Parameters.AddWithValue("@CobroMultiple", aCobroMultiple);
                    DR6 = Com6.ExecuteReader();
                    if (DR6.HasRows)
                    {
                        DR6.Read();
                        MontoTotalCobro = Math.Round((decimal)DR6["MontoTotal"], 2);
                    }
                    DR6.Close();

                    DR6 = null;
                    // The same join as above, now read row by row; null balances come back as 0
                    // through IsNull.
                    Com6 = new SqlCommand("Select A.NumPagoFac, A.Fecha, A.Monto, A.Parcialidad, A.Moneda, 1 As Paridad, B.Total,  " +
                        "  B.MetodoDePago, B.UUID As UUID, IsNull(A.SaldoAnterior,0) As SaldoAnterior, IsNull(A.SaldoPendiente,0) As SaldoPendiente,  " +
                        "  A.SerieCFD, A.FacturaCFD " +
                        "  From GARDELIXFacPago A , GARDELIXFac B " +
                        "  Where A.NumFac = B.NumFac " +
                        "    And A.CobroMultiple = @CobroMultiple ", MiCon3);
                    Com6.Parameters.AddWithValue("@CobroMultiple", aCobroMultiple);
                    DR6 = Com6.ExecuteReader();
                    if (DR6.HasRows)
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".Inicia Ciclo Cobros", ArchivoLog);
                        ///////// CICLO COBROS RELACIONADOS ////////
                        while (DR6.Read())
                        {
                            // Each row becomes one DoctoRelacionado, with the invoice UUID as
                            // IdDocumento and the payment amount rounded to 2 decimals.
                            IdDocumento = DR6["UUID"].ToString();
                            NumerodePago = DR6["NumPagoFac"].ToString();
                            Monto = Math.Round((decimal)DR6["Monto"], 2);

                            try
                            {
                                PDR = new PagosPagoDoctoRelacionado();
                                PDR.IdDocumento = IdDocumento;
                                PDR.Serie = DR6["SerieCFD"].ToString();
                                PDR.Folio = DR6["FacturaCFD"].ToString();
                                // The currency name is turned into its SAT key on MiCon2, because
                                // MiCon3 still has DR6 open and SqlClient rejects a second command
                                // on a connection with an open reader unless MARS is enabled. An
                                // unknown name yields "", which differs from MonedaP and so enters
                                // the exchange-rate branch.
                                PDR.MonedaDR = ObtieneClaveMoneda(DR6["Moneda"].ToString(), MiCon2);
                                if (CFDPago.MonedaP != PDR.MonedaDR)
                                {
                                    // The rate is the total of all payments divided by this Pago's
                                    // amount, rounded to six decimals, plus 0.000001. For example,
                                    // a total of 1850.00 and a Pago of 100.00 give 18.5, stored as
                                    // 18.500001. A zero Pago amount would throw
                                    // DivideByZeroException, which the handler below turns into a
                                    // false return.
                                    PDR.TipoCambioDR = Math.Round((MontoTotalCobro / CFDPago.Monto), 6) + 0.000001M;
                                    PDR.TipoCambioDRSpecified = true;
                                }
                                PDR.MetodoDePagoDR = "PPD";
                                PDR.ImpPagado = Monto;
                                // ImpPagado is emitted only when positive, ImpSaldoAnt only when
                                // the unrounded SaldoAnterior is positive, and ImpSaldoInsoluto
                                // always, so a remaining balance of zero is still written.
                                PDR.ImpPagadoSpecified = PDR.ImpPagado > 0;
                                // MetodoDePagoDR is set to "PPD" just above, so this block runs
                                // for every row.
                                if (PDR.MetodoDePagoDR == "PPD")
                                {
                                    PDR.NumParcialidad = DR6["Parcialidad"].ToString();
                                    PDR.ImpSaldoAnt = Math.Round((decimal)DR6["SaldoAnterior"], 2);
                                    PDR.ImpSaldoAntSpecified = (decimal)DR6["SaldoAnterior"] > 0;
                                    PDR.ImpSaldoInsoluto = Math.Round((decimal)DR6["SaldoPendiente"], 2);
                                    PDR.ImpSaldoInsolutoSpecified = true;
                                }

                                CFDPago.DoctoRelacionado.Add(PDR);
                            }
                            catch (Exception EE)
                            {
                                Error = EE.Message;
                                Log.WriteStr("CM:" + aCobroMultiple + ".Error en Ciclo Cobros Relacionados." + Error, ArchivoLog);
                                return false;
                            }
                        }
                        // The complement is attached only when at least one payment row exists. An
                        // empty result closes the reader and fails with a message naming the
                        // cobro.
                        CFD.AgregarComplementoPagos(CFDPagos);
                        Log.WriteStr("CM:" + aCobroMultiple + ".Término de Ciclo Cobros", ArchivoLog);
                    }
                    else
                    {
                        DR6.Close();
                        Error = "Error. No existen Cobros relacionados en el Cobro Múltiple." + aCobroMultiple;
                        return false;
                    }
                    DR6.Close();
                    Log.WriteStr("CM:" + aCobroMultiple + ".Fin Ciclo Cobros", ArchivoLog);
                }

                catch (Exception EE)
                {
                    Error = EE.Message;
                    Log.WriteStr("CM:" + aCobroMultiple + ".Error Cobros Relacionados." + Error, ArchivoLog);
                    return false;
                }

                // Emitter and receiver are assigned last, right before signing.
                CFD.Emisor = CFDEmi;

                CFD.Receptor = CFDRec;

                try
                {
                    Log.WriteStr("CM:" + aCobroMultiple + ".Firmado del Comprobante", ArchivoLog);

                    // TestMode is a static setting on the SDK class, so it is set explicitly in
                    // both directions on each run. In test mode the version string stored with the
                    // CFDI becomes "3300" instead of the global value.
                    if (TestMode)
                    {
                        Scisa.eFact.SDK3.eFact.TestMode = true;
                        CFDIVersion = "3300";
                    }
                    else
                        Scisa.eFact.SDK3.eFact.TestMode = false;

                    // Signing comes first, and its result is kept in comprobante because it is the
                    // input both to TimbrarComprobante and to the recovery call in the catch. The
                    // signed XML is written to the final path and then overwritten there by the
                    // stamped version.
                    comprobante = Scisa.eFact.SDK3.eFact.FirmarComprobante(SCCIDemo, CSD, CFD);
                    xml = comprobante.Serialize(false);
                    comprobante.GuardarArchivo(RutaCobros + NombreArchivo + ".xml", false);

                    Log.WriteStr("CM:" + aCobroMultiple + ".Timbrado del Comprobante", ArchivoLog);
                    comprobanteConTimbreFiscalDigital = Scisa.eFact.SDK3.eFact.TimbrarComprobante(SCCIDemo, comprobante);

                    Log.WriteStr("CM:" + aCobroMultiple + ".Resultado Timbre del Comprobante", ArchivoLog);
                    xml = comprobanteConTimbreFiscalDigital.Serialize(false);

                    Log.WriteStr("CM:" + aCobroMultiple + ".Guarda Comprobante Timbre", ArchivoLog);
                    comprobanteConTimbreFiscalDigital.GuardarArchivo(RutaCobros + NombreArchivo + ".xml", false);

                    // The UUID from the timbre names the QR image, which GenerarQC writes next to
                    // the XML.
                    TimbreFiscalDigital Timbre = TimbreFiscalDigital.Deserialize(comprobanteConTimbreFiscalDigital);
                    CadenaOriginal = Timbre.CadenaOriginalTimbreFiscalDigital;
                    UUID = Timbre.UUID;
                    Scisa.eFact.SDK3.eFact.GenerarQC(comprobanteConTimbreFiscalDigital, Path.Combine(RutaCobros, UUID + ".jpg"), FormatoQR.ConSello);


                    //Obtiene los datos directo del XML timbrado
                    LeeXML.LeeXml(RutaCobros + NombreArchivo + ".xml");
                    // The stamped XML is re-read from disk. The seal, certificate numbers, stamp
                    // date and CadenaOriginal that get stored come from this read, replacing the
                    // CadenaOriginal taken from the timbre. Ano, Mes and Dia are recomputed from
                    // the emission date for storage; the file name was already fixed earlier.
                    // DateTime.Parse uses the current culture.
                    Dt = DateTime.Parse(LeeXML.FechaEmision);
                    Sello = LeeXML.Sello;
                    Certificado = LeeXML.NoCertificado;
                    FechaTimbrado = LeeXML.FechaTimbrado;
                    CertificadoSAT = LeeXML.NoCertificadoSAT;
                    SelloSAT = LeeXML.SelloSAT;
                    CadenaOriginal = LeeXML.CadenaOriginal;
                    Ano = Dt.Year.ToString();
                    Mes = Dt.Month.ToString();
                    if (Mes.Length == 1)
                    {
                        Mes = "0" + Mes;
                    }
                    Dia = Dt.Day.ToString();
                    if (Dia.Length == 1)
                    {
                        Dia = "0" + Dia;
                    }

                    // Image.FromFile keeps the file locked until the image is disposed, which
                    // happens right after its bytes are taken.
                    newImage = System.Drawing.Image.FromFile(RutaCobros + UUID + ".jpg");
                    QR = FE.imageToByteArrayjpeg(newImage);
                    newImage.Dispose();
                    Log.WriteStr("CM:" + aCobroMultiple + ".Cobro Multiple generado: " + aSerie + "-" + aCobroMultiple, ArchivoLog);

                    // Stores the series and cobro (each twice), seal, final XML, CadenaOriginal,
                    // certificate number, Capturo, header date, the zero total, FC.IVA, the stamp
                    // data, the date parts, the file name, the QR bytes and the version string,
                    // all through MiCon.
                    FCDCFD.InsertaCfdi(aSerie,
                        aCobroMultiple,
                        aSerie,
                        aCobroMultiple,
                        Sello,
                        xml,
                        CadenaOriginal,
                        Certificado,
                        Capturo,
                        CFD.Fecha,
                        CFD.Total,
                        FC.IVA,
                        UUID,
                        FechaTimbrado,
                        CertificadoSAT,
                        SelloSAT,
                        "",
                        Ano,
                        Mes,
                        Dia,
                        NombreArchivo,
                        QR, 0, CFDIVersion,
                        MiCon);
                    // From here a failure no longer aborts. Each write's error is logged and
                    // appended to Error while the remaining writes still run, so a stamped
                    // document can end with partial database updates and a false return.
                    if (FCDCFD.Error != "")
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".Error al insertar información en GARDELIXFactCobMCFD." + FCDCFD.Error, ArchivoLog);
                        Error += FCDCFD.Error;
                    }

                    // Records the series, version string and UUID against the cobro múltiple.
                    FC.ActualizaCobroM(aCobroMultiple,
                            aSerie,
                            aCobroMultiple, CFDIVersion, UUID, MiCon);
                    if (FC.Error != "")
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".Error al actualizar el Cobro Múltiple." + FC.Error, ArchivoLog);
                        Error += FC.Error;
                    }

                    // Called with the folio read from the series at the start of the run.
                    FacS.ActualizaFacSerie(aSerie, FolioCob, MiCon);
                    if (FacS.Error != "")
                    {
                        Log.WriteStr("CM:" + aCobroMultiple + ".Error al actualizar las Series." + FacS.Error, ArchivoLog);
                        Error += FacS.Error;
                    }

                    Log.WriteStr("CM:" + aCobroMultiple + ".Se ha generado el Sello de forma correcta", ArchivoLog);

                }
                catch (Exception EE)
                {
                    // A message containing "Codigo=003" is handled as a document already stamped,
                    // as the log line below states. The handler reopens MiCon and MiCon2, fetches
                    // the stamped copy with CFDIRecoveryComprobante from the same signed
                    // comprobante, and repeats the save, QR, re-read and three writes of the
                    // normal path.
                    if (EE.Message.Contains("Codigo=003"))
                    {
                        try
                        {
                            // Close followed by Open resets both connections before the writes.
                            // MiCon3 is left as is because it is not used again.
                            MiCon.Close();
                            MiCon2.Close();
                            MiCon.Open();
                            MiCon2.Open();

                            Log.WriteStr("CM:" + aCobroMultiple + ".Documento repetido ya timbrado.", ArchivoLog);

                            comprobanteConTimbreFiscalDigital = Scisa.eFact.SDK3.eFact.CFDIRecoveryComprobante(SCCIDemo, comprobante);

                            comprobanteConTimbreFiscalDigital.GuardarArchivo(RutaCobros + NombreArchivo + ".xml", false);
                            xml = comprobanteConTimbreFiscalDigital.Serialize(false);

                            LeeXML.LeeXml(RutaCobros + NombreArchivo + ".xml");

                            Dt = DateTime.Parse(LeeXML.FechaEmision);
                            Sello = LeeXML.Sello;
                            Certificado = LeeXML.NoCertificado;
                            FechaTimbrado = LeeXML.FechaTimbrado;
                            // On this path the UUID comes from the re-read XML instead of a
                            // TimbreFiscalDigital, and it names the QR image generated just below.
                            UUID = LeeXML.UUID;
                            Scisa.eFact.SDK3.eFact.GenerarQC(comprobanteConTimbreFiscalDigital, Path.Combine(RutaCobros, UUID + ".jpg"), FormatoQR.ConSello);

                            CertificadoSAT = LeeXML.NoCertificadoSAT;
                            SelloSAT = LeeXML.SelloSAT;
                            CadenaOriginal = LeeXML.CadenaOriginal;
                            Ano = Dt.Year.ToString();
                            Mes = Dt.Month.ToString();
                            if (Mes.Length == 1)
                            {
                                Mes = "0" + Mes;
                            }
                            Dia = Dt.Day.ToString();
                            if (Dia.Length == 1)
                            {
                                Dia = "0" + Dia;
                            }
                            newImage = System.Drawing.Image.FromFile(RutaCobros + UUID + ".jpg");
                            QR = FE.imageToByteArrayjpeg(newImage);
                            newImage.Dispose();
                            Log.WriteStr("CM:" + aCobroMultiple + ".Cobro Multiple generado: " + SerieCob + "-" + aCobroMultiple, ArchivoLog);

                            FCDCFD.InsertaCfdi(aSerie,
                            aCobroMultiple,
                            aSerie,
                            aCobroMultiple,
                            Sello,
                            xml,
                            CadenaOriginal,
                            Certificado,
                            Capturo,
                            CFD.Fecha,
                            CFD.Total,
                            FC.IVA,
                            UUID,
                            FechaTimbrado,
                            CertificadoSAT,
                            SelloSAT,
                            "",
                            Ano,
                            Mes,
                            Dia,
                            NombreArchivo,
                            QR, 0, CFDIVersion,
                            MiCon);
                            if (FCDCFD.Error != "")
                            {
                                Log.WriteStr("CM:" + aCobroMultiple + ".Error al insertar información en GARDELIXFactCobMCFD." + FCDCFD.Error, ArchivoLog);
                                Error += FCDCFD.Error;
                            }

                            FC.ActualizaCobroM(aCobroMultiple,
                                     aSerie,
                                     aCobroMultiple, CFDIVersion, UUID, MiCon);                         
                            if (FC.Error != "")
                            {
                                Log.WriteStr("CM:" + aCobroMultiple + ".Error al actualizar el Cobro Múltiple." + FC.Error, ArchivoLog);
                                Error += FC.Error;
                            }

                            FacS.ActualizaFacSerie(aSerie, FolioCob, MiCon);
                            if (FacS.Error != "")
                            {
                                Log.WriteStr("CM:" + aCobroMultiple + ".Error al actualizar las Series." + FacS.Error, ArchivoLog);
                                Error += FacS.Error;
                            }
                            Log.WriteStr("CM:" + aCobroMultiple + ".Se ha generado el Sello repetido de forma correcta", ArchivoLog);
                            Log.WriteStr("---------------------------------------------------------------------------", ArchivoLog);
                            // Returns here so the generic error text below is not applied; the
                            // result follows the same rule as the normal path.
                            return Error == "";
                        }
                        catch (Exception e)
                        {
                            Log.WriteStr("Error:"+e.ToString(), ArchivoLog);
                            Error = e.Message;
                            return false;
                        }
                    }

                    // Any other failure during signing, stamping, file handling or the writes
                    // replaces Error with the message, stack trace, inner exception and source.
                    this.Error = "Message:" + EE.Message + ",StackTrace:" + EE.StackTrace + ",InnerException:" + EE.InnerException + ",Source:" + EE.Source;
                    return false;

                }
                return Error == "";
            }

            catch (Exception EE)
            {
                // Catches anything thrown outside the inner handlers, such as in the parameter,
                // client or certificate-folder steps, and keeps only the message.
                Error = EE.Message;
                return false;
            }
            finally
            {
                // Runs on every return, including early ones that already closed and disposed
                // MiCon; calling Dispose again on a SqlConnection is allowed.
                MiCon.Dispose();
                MiCon2.Dispose();
                MiCon3.Dispose();
            }
        }

        /// <summary>
        /// Returns the ClaveSAT of the first GARDELIXMoneda row whose Nombre matches. It returns ""
        /// both when no row matches and when the query throws, so the caller cannot tell the two
        /// apart. The caller passes MiCon2, because MiCon3 has a reader open at that point.
        /// </summary>
        private string ObtieneClaveMoneda(string Moneda, SqlConnection Coneccion)
        {
            string Mon = "";
            try
            {
                SqlDataReader DR3 = null;
                SqlCommand Com3 = new SqlCommand("Select ClaveSAT From GARDELIXMoneda Where Nombre = @Nombre ", Coneccion);
                Com3.Parameters.AddWithValue("@Nombre", Moneda);
                DR3 = Com3.ExecuteReader();
                // The reader is closed on both the found and not-found paths before returning.
                if (DR3.HasRows)
                {
                    DR3.Read();
                    Mon = DR3["ClaveSAT"].ToString();
                    DR3.Close();
                    return Mon;
                }

                DR3.Close();
                return Mon;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
