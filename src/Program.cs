/*
 * Console entry point that, from positional arguments, either records a payment, cancels an
 * electronic folio, or issues an electronic invoice (type 1) or credit note (type 4). For issuing,
 * it resolves the database, opens two SQL connections, reads series, folio range and certificate
 * data, fills a Comprobante from the document header and detail rows, reconciles totals and builds
 * a shared output file name. If the document already has a stored CFDI, that XML is rewritten to
 * disk and a QR image may be saved; otherwise the document is signed and stamped through eFact,
 * written as XML, QR and optional PDF, then stored in the CFD tables and the series is updated.
 * Most read and setup failures end the process at once with Environment.Exit(1), while failures in
 * the final database updates only set the exit code so the remaining updates still run.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Scisa.eFact.SDK.Comun;
using Scisa.eFact.SDK3;
using Scisa.eFact.SDK3.CFDI;
using GarvoLin.dbGARDELIX;
using System.Drawing;

namespace GarvoLin
{
    class Program
    {
        /// <summary>
        /// Positional arguments as read below: args[0] database, args[1] series, args[2] document
        /// number, args[3] user id, args[4] password that opens the private key, args[5] numeric
        /// type.
        /// </summary>
        static void Main(string[] args)
        {
            StrWrite miFile = new StrWrite();
            string Ruta = Globales.ArchivoLog;
            Globales miGLobales = new Globales();
            // Read once here; it later decides the static test flag of eFact and which version
            // string is written back to the document row.
            bool TestMode = Globales.TestMode;
            string CFDIVersion = Globales.CFDIVersion;
            miFile.WriteStr("-----------------------------------------", Ruta);

            miFile.WriteStr("Proceso Inicializado. TestMode:" + TestMode, Ruta);
            
            System.Console.WriteLine(Globales.Msj);

            string Base = "";
            string Serie = "";
            string NumFac = "";
            string NCredito = "";
            string UserId = "";
            string UserPwd = "";
            string RutaArchivosXML = "";
            string CFDDirectorioAPI = "";
            string DescripcionDocumento = "";
            string Ano = "";
            string Mes = "";
            string Dia = "";
            string SerieCFD = "";
            string CFDCertificado = "";
            string CFDLlavePrivada = "";
            string xmlAutorizado = "";
            string Directorio = "";
            string TipoDocumento = "";
            string TotalLetra = "";
            string xmlCalculado = "";
            string FolioCFD = "";
            string miFolio = "";
            string Archivo = "";
            string UUID = "";
            string Tabla = "";
            string Where = "";
            string sello = "";
            string noCertificadoSAT = "";
            string selloSAT = "";
            string FechaTimbrado = "";
            string noCertificado = "";
            string cadenaOriginalSAT = "";
            string Vendedor = "";
            string Referencia = "";
            string OrdCompra = "";
            string Cliente = "";
            string Comentario = "";
            string Descuento = "";
            string DireccionFE = "";
            string NombreXsl = "";
            string Documento = "";
            string Telefono = "";
            string Telefono1 = "";
            string TipoProceso = "";

            int FolioFacturaF = 0;
            int FolioFacturaC = 0;
            int cformatopdf = 0;

            DateTime dFechaEmision;

            // Bytes of the QR image that end up in the CFD table.
            byte[] Img = null;
            Image file;
            int Tipo = 0;
            // Stays false unless the CFD lookup below finds a stored CFDI, which sends the run to
            // signing and stamping.
            bool ExisteFolio = false;
            // Detail sums filled only by the invoice branch; for every other type they stay 0,
            // which turns off the total reconciliation.
            decimal TotalSub = 0;
            decimal TotalDescuento = 0;
            decimal TotalImpuesto = 0;
            // With no arguments nothing is processed; only a log line is written and the process
            // ends with the default exit code.
            if (args.Length > 0)
            {
                try 
                {
                    // The type is parsed first because it selects the whole flow; fewer than six
                    // arguments or a non-numeric value reach the catch and end the process with
                    // code 1.
                    Tipo = Convert.ToInt32(args[5]);
                }
                catch (Exception errorrr)
                {
                    miFile.WriteStr("Tipo no válido." + errorrr.Message, Ruta);
                    Environment.Exit(1);
                }
                // Payment registration and cancellation get the raw argument array and return
                // after logging, so only the remaining types reach the invoicing code below.
                TipoProceso = miGLobales.ObtieneTipoProceso(Tipo);
                if (TipoProceso == "REGISTROPAGO")
                {
                    miFile.WriteStr("Registro de Cobro", Ruta);
                    RegistroCobro miRegistroCobro = new RegistroCobro();
                    if (miRegistroCobro.GeneraCobro(args))
                    {
                        miFile.WriteStr("Se ha realizado el Registro de Cobro de la Factura", Ruta);
                        miFile.WriteStr("-----------------------------------------", Ruta);
                        return;
                    }
                    else
                    {
                        miFile.WriteStr("No se ha registrado el Cobro de la Factura de forma correcta." + miRegistroCobro.Error, Ruta);
                        miFile.WriteStr("-----------------------------------------", Ruta);
                        return;
                    }
                }
                else if (miGLobales.EsCancelacion(Tipo))
                {
                    miFile.WriteStr("Cancelación", Ruta);
                    Cancelacion miCancelacion = new Cancelacion();
                    // Cancellation is chosen by EsCancelacion on the numeric type, after the
                    // payment check, so a type mapped to REGISTROPAGO never reaches it.
                    if (miCancelacion.GeneraCancelacion(args))
                    {
                        miFile.WriteStr("Se ha cacelado el Folio Electrónico de forma correcta", Ruta);
                        miFile.WriteStr("-----------------------------------------", Ruta);
                        return;
                    }
                    else
                    {
                        miFile.WriteStr("No se ha cancelado el Folio Electrónico de forma correcta." + miCancelacion.Error, Ruta);
                        miFile.WriteStr("-----------------------------------------", Ruta);
                        return;
                    }
                }
                miFile.WriteStr("Facturación", Ruta);
                try
                {
                    // The type is parsed a second time here together with the other arguments;
                    // missing entries fail in the same way as above.
                    Base = args[0];
                    Serie = args[1];
                    Documento = args[2];
                    UserId = args[3];
                    UserPwd = args[4];
                    Tipo = Convert.ToInt32(args[5]);
                    RutaArchivosXML = "";
                    // Only types 1 and 4 set a document number, description and stylesheet; any
                    // other type passes with those values left empty.
                    switch (Tipo)
                    {
                        case 1:
                            NumFac = args[2];
                            DescripcionDocumento = " Factura: " + NumFac;
                            NombreXsl = "GARDELIX71-CFDI.xsl";
                            break;
                        case 4:
                            NCredito = args[2];
                            DescripcionDocumento = " Nota de Crédito: " + NCredito;
                            NombreXsl = "GARDELIX71-CFDI-NC.xsl";
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception error2)
                {
                    miFile.WriteStr("No se tienen los parametros necesarios para el proceso." + error2.Message, Ruta);
                    Environment.Exit(1);
                }
                // The password value is not logged; the line only states that it was received.
                miFile.WriteStr(" Base:" + Base + " Serie:" + Serie + " " + DescripcionDocumento + " UserId:" + UserId + " CFDCertificadoPass: Ok  Tipo:" + Tipo, Ruta);
                dbGARDELIX.Conexion miConexion = new dbGARDELIX.Conexion();
                // Conexion reports failures through its Error string rather than exceptions; a
                // non-empty value stops the run before any SQL connection is opened.
                miConexion.LeeBaseDeDatos(Globales.MiConeccionS, Base);
                // Placeholder connections exist so the close and dispose calls in the catch blocks
                // below always have objects to act on.
                SqlConnection Conexion = new SqlConnection("");
                SqlConnection ConexionClavesSAT = new SqlConnection("");
                if (miConexion.Error != "")
                {
                    miFile.WriteStr("No se ha podido establecer el ODBC de la Base." + miConexion.Error, Ruta);
                    Environment.Exit(1);
                }
                else
                {
                    miFile.WriteStr(miConexion.BaseValor, Ruta);
                    Conexion = new SqlConnection(miConexion.MiConeccionS2);
                    ConexionClavesSAT = new SqlConnection(miConexion.MiConeccionS2);
                    // Both connections use the same connection string and stay open for the whole
                    // run; the second is passed alongside the first to the invoice detail readers
                    // that take two connections.
                    try
                    {
                        Conexion.ConnectionString = miConexion.MiConeccionS2;
                        Conexion.Open();
                        ConexionClavesSAT.ConnectionString = miConexion.MiConeccionS2;
                        ConexionClavesSAT.Open();
                    }
                    catch (Exception miErrorSQL)
                    {
                        // Open failures close and dispose both connections, including one that may
                        // never have opened, before exiting.
                        miFile.WriteStr("No se ha podido establecer la conexión con el servidor." + miErrorSQL.Message, Ruta);
                        Conexion.Close();
                        Conexion.Dispose();
                        ConexionClavesSAT.Close();
                        ConexionClavesSAT.Dispose();
                        Environment.Exit(1);
                    }
                }
                Licencia datosLicencia = new Licencia();
                CertificadoSelloDigital certificado = new CertificadoSelloDigital();
                eFact miEfact = new eFact();
                Comprobante comprobante = new Comprobante();
                ComprobanteAddenda comprobanteAdenda = new ComprobanteAddenda();
                ComprobanteConcepto comprobanteConcepto = new ComprobanteConcepto();
                ComprobanteEmisor comprobanteEmisor = new ComprobanteEmisor();
                ComprobanteReceptor comprobanteReceptor = new ComprobanteReceptor();
                ComprobanteComplemento comprobanteComplemento = new ComprobanteComplemento();
                ComprobanteImpuestos comprobanteImpuestos = new ComprobanteImpuestos();
                ComprobanteImpuestosTraslado comprobanteImpuestosTraslado = new ComprobanteImpuestosTraslado();
                Comprobante miXmlFirmado = null;
                Comprobante miXmlTimbrado = null;
                GARDELIXParam Parametros = new GARDELIXParam();
                GARDELIXFacSerie Serie2 = new GARDELIXFacSerie();
                GARDELIXFacSerieF FolioSerie = new GARDELIXFacSerieF();
                GARDELIXFac Facturas = new GARDELIXFac();
                GARDELIXFacDet Det = new GARDELIXFacDet();
                GARDELIXFacCFD CFD = new GARDELIXFacCFD();
                SAVNCred NCredito2 = new SAVNCred();
                SAVNCredDet NCreditoDet = new SAVNCredDet();
                SAVNCredCFD NCreditoCFD = new SAVNCredCFD();
                GARDELIXUsuario Usuario2 = new GARDELIXUsuario();
                GARDELIXCliente Cliente2 = new GARDELIXCliente();
                Xml miXml = new Xml();
                PrintPdf pdf = new PrintPdf();
                EspecialesPdf miEspecialesPDF = new EspecialesPdf();
                AddendaBuzonFiscalType addendaBuzonFiscal = new AddendaBuzonFiscalType();
                EspaciosBlanco Cadena = new EspaciosBlanco();
                miFile.WriteStr("VersionAPI:" + Globales.VersionFecha + " DBVersionFecha: NA", Ruta);
                // Directorio always ends with a backslash, so every output file name is appended
                // to it by plain concatenation.
                Parametros.LeeParametros(Conexion);
                Directorio = Parametros.RutaArchivos + "\\";

                try
                {
                    // The series row supplies issuer RFC, name and tax regime, phones, place of
                    // issue, the folio number used for this document, the PDF format flag, and the
                    // certificate directory and file names; text fields pass through
                    // QuitaEspaciosBlanco first.
                    Serie2.LeeGARDELIXFacSerie(Serie, Conexion);
                    if (Serie2.Error == "")
                    {
                        SerieCFD = Serie2.SerieC;
                        FolioFacturaC = Serie2.FolioFacturaC;
                        cformatopdf = Serie2.CFDIFormatoPDF;
                        comprobanteEmisor.Rfc = Serie2.RFCC;
                        comprobanteEmisor.Nombre = Cadena.QuitaEspaciosBlanco(Serie2.Nombre);
                        Telefono = Cadena.QuitaEspaciosBlanco(Serie2.Telefono);
                        Telefono1 = Cadena.QuitaEspaciosBlanco(Serie2.Telefono1);
                        comprobante.LugarExpedicion = Cadena.QuitaEspaciosBlanco(Serie2.LugarExpedicion);
                        comprobanteEmisor.RegimenFiscal = Serie2.RegimenFiscal;
                        RutaArchivosXML = Serie2.CFDDirectorio;
                        // Gets a trailing backslash here; it is passed only to the PDF builder.
                        CFDDirectorioAPI = Serie2.CFDDirectorioAPI + "\\";
                        CFDCertificado = Serie2.CFDCertificado;
                        CFDLlavePrivada = Serie2.CFDLlavePrivada;
                        miFile.WriteStr("RFC: " + comprobanteEmisor.Rfc + " Serie:" + SerieCFD, Ruta);
                    }
                    else
                    {
                        miFile.WriteStr(Serie2.Error, Ruta);
                        Conexion.Close();
                        Conexion.Dispose();
                        ConexionClavesSAT.Close();
                        ConexionClavesSAT.Dispose();
                        Environment.Exit(1);
                    }
                }
                catch (Exception errorSQL1)
                {
                    miFile.WriteStr("Error al leer la Serie " + Serie + ". Verificar" + errorSQL1.Message, Ruta);
                    Conexion.Close();
                    Conexion.Dispose();
                    ConexionClavesSAT.Close();
                    ConexionClavesSAT.Dispose();
                    Environment.Exit(1);
                }
                try
                {
                    // The folio range row is looked up by series and current folio; its bounds and
                    // key, together with the series PAC credentials, fill the Licencia used for
                    // both signing and stamping.
                    FolioSerie.LeeGARDELIXFacSerieF(Serie, FolioFacturaC.ToString(), Conexion);
                    if (FolioSerie.Error == "")
                    {
                        datosLicencia.RFC = comprobanteEmisor.Rfc;
                        datosLicencia.Serie = SerieCFD;
                        datosLicencia.FolioInicial = (long)FolioSerie.FolioInicial;
                        datosLicencia.FolioFinal = (long)FolioSerie.FolioFinal;
                        datosLicencia.ClaveLicenciaSDK = FolioSerie.Llave;
                        datosLicencia.PACUsuario = Serie2.PACUsuario;
                        datosLicencia.PACContraseña = Serie2.PACContraseña;
                        // FolioFacturaF copies the series folio only to form the first argument of
                        // ConstruirPdf later.
                        FolioFacturaF = FolioFacturaC;
                        // Directory.Exists returns false for an empty path too, so a missing or
                        // empty certificate directory is logged here and then stopped by the else
                        // branch below.
                        bool dret = Directory.Exists(RutaArchivosXML);
                        if (!dret)
                        {
                            miFile.WriteStr("No existen la Ruta:" + RutaArchivosXML, Ruta);
                        }
                        if (RutaArchivosXML != "" && dret == true)
                        {
                            try
                            {
                                // Certificate and key paths are joined to RutaArchivosXML by plain
                                // concatenation, so CFDDirectorio must end with a separator; the
                                // password from args[4] opens the private key.
                                certificado = CertificadoSelloDigital.CargarDesdeArchivo(RutaArchivosXML + CFDCertificado, RutaArchivosXML + CFDLlavePrivada, UserPwd);
                            }
                            catch (Exception ess)
                            {
                                miFile.WriteStr("Error al Leer el Certificado." + ess.Message, Ruta);
                                miFile.WriteStr("CFDDirectorio:" + RutaArchivosXML, Ruta);
                                miFile.WriteStr("CFDCertificado:" + CFDCertificado, Ruta);
                                miFile.WriteStr("CFDLlavePrivada:" + CFDLlavePrivada, Ruta);
                                // The password is masked in the log while the directory and file
                                // names are written in full.
                                miFile.WriteStr("CFDCertificadoPass: ****", Ruta);
                                Conexion.Close();
                                Conexion.Dispose();
                                Environment.Exit(1);
                            }
                        }
                        else
                        {
                            miFile.WriteStr("No existen los datos del Certificado para generar El Sello Digital", Ruta);
                            Conexion.Close();
                            Conexion.Dispose();
                            Environment.Exit(1);
                        }
                    }
                    else
                    {
                        miFile.WriteStr(FolioSerie.Error, Ruta);
                        Conexion.Close();
                        Conexion.Dispose();
                        ConexionClavesSAT.Close();
                        ConexionClavesSAT.Dispose();
                        Environment.Exit(1);
                    }
                }
                catch (Exception errorSQL2)
                {
                    miFile.WriteStr("Error al leer el Folio de la Serie: " + Serie + " Folio: " + FolioFacturaC.ToString() + ". Verificar" + errorSQL2.Message, Ruta);
                    Conexion.Close();
                    Conexion.Dispose();
                    ConexionClavesSAT.Close();
                    ConexionClavesSAT.Dispose();
                    Environment.Exit(1);
                }
                // Header fields common to both types; Folio is the series counter read above, not
                // the document number from args.
                comprobante.Version = "3.3";
                comprobante.Serie = SerieCFD;
                comprobante.Folio = FolioFacturaC.ToString();
                switch (Tipo)
                {
                    case 1:
                        try
                        {
                            Facturas.LeeFactura(NumFac, Conexion);
                            if (Facturas.Error == "")
                            {
                                // Invoices use type code I; the credit-note branch below uses E.
                                comprobante.TipoDeComprobante = "I";
                                comprobante.Fecha = Facturas.FechaFactura.Subtract(new TimeSpan(0, 0, 0));
                                Ano = Facturas.FechaFactura.Year.ToString();
                                Mes = Facturas.FechaFactura.Month.ToString();
                                // Month and day are zero-padded to two digits, so month 3 becomes
                                // 03 and day 5 becomes 05, because they form the date part of the
                                // output file name.
                                if (Mes.Length == 1)
                                {
                                    Mes = "0" + Mes;
                                }
                                Dia = Facturas.FechaFactura.Day.ToString();
                                if (Dia.Length == 1)
                                {
                                    Dia = "0" + Dia;
                                }
                                comprobante.CondicionesDePago = Facturas.CondicionesDePago;
                                comprobante.MetodoPago = Facturas.MetododePago;
                                comprobante.FormaPago = Facturas.FormaDePago;
                                if (Facturas.NumCtaPago != "")
                                {
                                    Cadena.QuitaEspaciosBlanco(Facturas.NumCtaPago);
                                }
                                comprobante.SubTotal = Facturas.SubTotal;
                                // Descuento is copied only when positive, while DescuentoSpecified
                                // is taken as stored on the invoice row.
                                if (Facturas.Descuento > 0)
                                {
                                    comprobante.Descuento = Facturas.Descuento;
                                }
                                comprobante.DescuentoSpecified = Facturas.DescuentoSpecified;
                                comprobante.Total = Facturas.Total;
                                // The tax total is always copied but flagged as specified only
                                // when positive.
                                comprobante.Impuestos.TotalImpuestosTrasladados = Facturas.IVA;
                                if (Facturas.IVA > 0)
                                {
                                    comprobante.Impuestos.TotalImpuestosTrasladadosSpecified = true;
                                }
                                comprobante.Moneda = Facturas.Moneda;
                                comprobante.TipoCambio = Facturas.TipoCambio;
                                // Any positive exchange rate is flagged here; the credit-note
                                // branch flags only rates above 1, so a rate of exactly 1 is left
                                // unflagged there.
                                comprobante.TipoCambioSpecified = comprobante.TipoCambio > 0;
                                comprobanteReceptor.UsoCFDI = Facturas.UsoCFDI;
                                TipoDocumento = "FACTURA";
                                TotalLetra = Facturas.TotalLetra;
                                Vendedor = Facturas.Vendedor;
                                Referencia = Facturas.Referencia;
                                OrdCompra = Facturas.OrdCompra;
                                Cliente = Facturas.Cliente;
                                Comentario = Facturas.Comentario;
                                DireccionFE = Facturas.DireccionFE;
                                // Concepts are read with the invoice VAT rate and both
                                // connections; the tax call then reads Det.SubTotalIva16 from the
                                // same Det object after LeeConceptos has run, and the sums copied
                                // next feed the reconciliation below.
                                comprobante.Conceptos = Det.LeeConceptos(NumFac, Facturas.PorcIva, Conexion, ConexionClavesSAT);
                                comprobante.Impuestos.Traslados = Det.LeeImpuestos(NumFac, Det.SubTotalIva16, Conexion);
                                TotalSub = Det.TotalSubtotal;
                                TotalDescuento = Det.TotalDescuento;
                                TotalImpuesto = Det.TotalImpuestoTrasladado;
                                // Errors from both readers are checked only after both have run,
                                // and both messages are logged even when one of them is empty.
                                if (Det.ErrorC != "" || Det.ErrorI != "")
                                {
                                    miFile.WriteStr(Det.ErrorC, Ruta);
                                    miFile.WriteStr(Det.ErrorI, Ruta);
                                    Conexion.Close();
                                    Conexion.Dispose();
                                    ConexionClavesSAT.Close();
                                    ConexionClavesSAT.Dispose();
                                    Environment.Exit(1);
                                }
                            }
                            else
                            {
                                miFile.WriteStr(Facturas.Error, Ruta);
                                Conexion.Close();
                                Conexion.Dispose();
                                ConexionClavesSAT.Close();
                                ConexionClavesSAT.Dispose();
                                Environment.Exit(1);
                            }
                        }
                        catch (Exception errorSQL3)
                        {
                            miFile.WriteStr("Error al leer los datos generales de la Factura - GARDELIXFac." + errorSQL3.Message, Ruta);
                            Conexion.Close();
                            Conexion.Dispose();
                            ConexionClavesSAT.Close();
                            ConexionClavesSAT.Dispose();
                            Environment.Exit(1);
                        }
                        break;
                    case 4:
                        try
                        {
                            // Credit notes never copy detail sums into TotalSub, so the
                            // reconciliation below does not apply to them.
                            NCredito2.LeeNCred(NCredito, Conexion);
                            if (NCredito2.Error == "")
                            {
                                comprobante.TipoDeComprobante = "E";
                                comprobante.Fecha = NCredito2.FechaNCred.Subtract(new TimeSpan(0, 0, 0));
                                Ano = NCredito2.FechaNCred.Year.ToString();
                                Mes = NCredito2.FechaNCred.Month.ToString();
                                
                                if (Mes.Length == 1)
                                {
                                    Mes = "0" + Mes;
                                }
                                Dia = NCredito2.FechaNCred.Day.ToString();
                                if (Dia.Length == 1)
                                {
                                    Dia = "0" + Dia;
                                }
                                comprobante.CondicionesDePago = NCredito2.CondicionesDePago;
                                // Unlike the invoice branch, payment method and form are trimmed
                                // here, and Descuento is always copied but flagged only when
                                // positive.
                                comprobante.MetodoPago = Cadena.QuitaEspaciosBlanco(NCredito2.MetododePago);
                                comprobante.FormaPago = Cadena.QuitaEspaciosBlanco(NCredito2.FormaPago);
                                
                                comprobante.SubTotal = NCredito2.SubTotal;
                                comprobante.Descuento = NCredito2.Descuento;
                                comprobante.DescuentoSpecified = comprobante.Descuento > 0;
                                comprobante.Total = NCredito2.Total;
                                comprobante.Impuestos.TotalImpuestosTrasladados = NCredito2.IVA;
                                if (NCredito2.IVA > 0)
                                {
                                    comprobante.Impuestos.TotalImpuestosTrasladadosSpecified = true;
                                }
                                comprobante.Moneda = NCredito2.Moneda;
                                comprobante.TipoCambio = NCredito2.TipoCambio;
                                comprobante.TipoCambioSpecified = comprobante.TipoCambio > 1;
                                comprobanteReceptor.UsoCFDI = NCredito2.UsoCFDI;
                                TipoDocumento = "NOTA DE CREDITO";
                                TotalLetra = NCredito2.TotalLetra;
                                Vendedor = NCredito2.Vendedor;
                                Referencia = NCredito2.Referencia;
                                Comentario = NCredito2.Comentario;
                                Cliente = NCredito2.Cliente;
                                // Credit-note detail readers take only the main connection.
                                comprobante.Conceptos = NCreditoDet.LeeConceptos(NCredito, Conexion);
                                comprobante.Impuestos.Traslados = NCreditoDet.LeeImpuestos(NCredito, Conexion);
                                if (NCreditoDet.ErrorC != "" || NCreditoDet.ErrorI != "")
                                {
                                    miFile.WriteStr(NCreditoDet.ErrorC, Ruta);
                                    miFile.WriteStr(NCreditoDet.ErrorI, Ruta);
                                    Conexion.Close();
                                    Conexion.Dispose();
                                    Environment.Exit(1);
                                }
                            }
                            else
                            {
                                miFile.WriteStr(NCredito2.Error, Ruta);
                                Conexion.Close();
                                Conexion.Dispose();
                                Environment.Exit(1);
                            }
                        }
                        catch (Exception errorSQL3)
                        {
                            miFile.WriteStr("Error al leer los datos generales de la Nota de Crédito - SAVNCred." + errorSQL3.Message, Ruta);
                            Conexion.Close();
                            Conexion.Dispose();
                            Environment.Exit(1);
                        }
                        break;
                    default:
                        break;
                }
                // TotalSub is above 0 only when the invoice branch ran with a detail subtotal. If
                // the header subtotal or total disagrees with the unrounded detail sums, the
                // header is replaced by detail values rounded to two decimals and the total is
                // rebuilt from those rounded parts. Example: detail subtotal 100.004, discount 0,
                // tax 16.0006 gives SubTotal 100.00, tax 16.00 and Total 116.00.
                if (TotalSub > 0)
                {
                    if (comprobante.SubTotal != TotalSub || comprobante.Total != TotalSub - TotalDescuento + TotalImpuesto) 
                    {
                        comprobante.SubTotal = Math.Round(TotalSub, 2);
                        comprobante.Descuento = Math.Round(TotalDescuento, 2);
                        comprobante.DescuentoSpecified = TotalDescuento > 0;
                        comprobante.Impuestos.TotalImpuestosTrasladados = Math.Round(TotalImpuesto, 2);
                        comprobante.Impuestos.TotalImpuestosTrasladadosSpecified = TotalImpuesto > 0;
                        comprobante.Total = TotalSub - TotalDescuento + TotalImpuesto;
                        // Built from the already rounded header values, so the total equals
                        // SubTotal minus Descuento plus the tax total exactly as they appear in
                        // the document.
                        comprobante.Total = Math.Round(comprobante.SubTotal - comprobante.Descuento + comprobante.Impuestos.TotalImpuestosTrasladados, 2);
                    }
                }
                // Customer and billing address come from the document row; for credit notes
                // DireccionFE stays empty. RFC and name are trimmed before going into the
                // receptor.
                Cliente2.LeeCliente(Cliente, DireccionFE, Conexion);
                if (Cliente2.Error == "")
                {
                    comprobanteReceptor.Rfc = Cadena.QuitaEspaciosBlanco(Cliente2.RFC);
                    comprobanteReceptor.Nombre = Cadena.QuitaEspaciosBlanco(Cliente2.Nombre);
                }
                else
                {
                    miFile.WriteStr(Cliente2.Error, Ruta);
                    Conexion.Close();
                    Conexion.Dispose();
                    Environment.Exit(1);
                }
                comprobante.Emisor = comprobanteEmisor;
                comprobante.Receptor = comprobanteReceptor;
                // Withholdings are cleared so the document carries only the transferred-tax list.
                comprobante.Impuestos.Retenciones = null;
                switch (Tipo)
                {
                    case 1:
                        NumFac.PadLeft(6, '0');
                        break;
                    case 4:
                        NCredito.PadLeft(6, '0');
                        break;
                    default:
                        break;
                }
                comprobante.Addenda = null;
                // Looks up any CFDI already stored for this document; types 2, 3 and 4 share the
                // credit-note lookup by NCredito.
                switch (Tipo)
                {
                    case 1:
                        CFD.LeeFacCFD(NumFac, Conexion);
                        ExisteFolio = CFD.ExisteFolio;
                        FolioCFD = CFD.FolioC;
                        xmlCalculado = CFD.Xml;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        NCreditoCFD.LeeNCredCFD(NCredito, Conexion);
                        ExisteFolio = NCreditoCFD.ExisteFolio;
                        FolioCFD = NCreditoCFD.FolioC;
                        xmlCalculado = NCreditoCFD.Xml;
                        break;
                    default:
                        break;
                }
                // A stored folio takes precedence over the series counter for the file name;
                // either is left-padded to six digits, so 123 becomes 000123, and longer values
                // stay as they are.
                if (ExisteFolio == true && FolioCFD != "")
                {
                    miFolio = FolioCFD.PadLeft(6, '0');
                }
                else
                {
                    miFolio = FolioFacturaC.ToString().PadLeft(6, '0');
                }
                switch (Tipo)
                {
                    case 1:
                        // File name base: issuer RFC, _FAC_ or _NCRED_, series, six-digit folio,
                        // an underscore, then year, month and day; the .xml, Temp.xml and PDF
                        // outputs all share it.
                        Archivo = comprobanteEmisor.Rfc + "_FAC_" + SerieCFD + miFolio + "_" + Ano + Mes + Dia;
                        break;
                    case 4:
                        Archivo = comprobanteEmisor.Rfc + "_NCRED_" + SerieCFD + miFolio + "_" + Ano + Mes + Dia;
                        break;
                    default:
                        break;
                }
                // Stored CFDI: no signing or stamping happens; the stored XML is written back as
                // both the final and the temporary file, and the UUID is read from the written
                // copy.
                if (ExisteFolio == true)
                {
                    try
                    {
                        xmlAutorizado = xmlCalculado;
                        var streamer = new StreamWriter(Directorio + Archivo + ".xml");
                        streamer.WriteLine(xmlAutorizado);
                        streamer.Close();
                        streamer = new StreamWriter(Directorio + Archivo + "Temp.xml");
                        streamer.WriteLine(xmlAutorizado);
                        streamer.Close();
                        miXml.LeeXml(Directorio + Archivo + ".xml");
                        UUID = miXml.UUID;
                        // Format flag 1 only logs in this branch; any other value saves a QR image
                        // when the column is still null and removes the temporary XML. In the
                        // new-CFDI branch below, flag 1 is the value that builds a PDF.
                        if (cformatopdf == 1)
                        {
                            miFile.WriteStr("Pdf no generado: " + SerieCFD + "-" + miFolio, Ruta);
                        }
                        else
                        {
                            switch (Tipo)
                            {
                                case 1:
                                    Tabla = "GARDELIXFacCFD";
                                    // Single quotes in the document number are doubled so the
                                    // value stays inside the quoted literal of the condition
                                    // string.
                                    Where = "Where NumFac = '" + NumFac.Replace("'", "''") + "'";
                                    break;
                                case 4:
                                    Tabla = "SAVNCredCFD";
                                    Where = "Where NCredito = '" + NCredito.Replace("'", "''") + "'";
                                    break;
                                default:
                                    break;
                            }
                            if (miGLobales.EsNull(Tabla, "TimbradoCodigoQR", Where, Conexion))
                            {
                                // The QR is built from the reconciled total and the UUID of the
                                // stored XML, written as a jpeg into Directorio, then converted to
                                // bytes for the table.
                                Img = miEspecialesPDF.imageToByteArrayjpeg(pdf.ConstruirQRjpeg(comprobanteEmisor.Rfc, comprobanteReceptor.Rfc, comprobante.Total, UUID, Directorio));
                                miGLobales.ActualizaCampoImg(Tabla, "TimbradoCodigoQR", Img, Where, Conexion);
                            }
                            File.Delete(Directorio + Archivo + "Temp.xml");
                        }
                    }
                    catch (Exception QRerr)
                    {
                        miFile.WriteStr("Error.Error al crear pdf de Folio existente." + QRerr.Message, Ruta);
                        Conexion.Close();
                        Conexion.Dispose();
                        Environment.Exit(1);
                    }
                }
                else
                {
                    try
                    {
                        // Sign, then stamp, then write files: each step consumes the result of the
                        // previous one.
                        miFile.WriteStr("Firmado del Comprobante", Ruta);
                        // In test mode the static test flag of eFact is set and the version string
                        // later passed to ActualizaFactura and ActualizaNCred becomes 3300 instead
                        // of the configured value.
                        if (TestMode == true)
                        {
                            eFact.TestMode = true;
                            CFDIVersion = "3300";
                        }
                        else
                        {
                            eFact.TestMode = false;
                        }
                        miXmlFirmado = eFact.FirmarComprobante(datosLicencia, certificado, comprobante);
                        // xmlAutorizado is overwritten after stamping, so the table later receives
                        // the stamped XML; the .xml file is likewise saved twice and ends with the
                        // stamped content.
                        xmlAutorizado = miXmlFirmado.Serialize(false);
                        miXmlFirmado.GuardarArchivo(Directorio + Archivo + ".xml", false);
                        miFile.WriteStr("Timbrado del Comprobante", Ruta);
                        miXmlTimbrado = eFact.TimbrarComprobante(datosLicencia, miXmlFirmado);
                        xmlAutorizado = miXmlTimbrado.Serialize(false);
                        miFile.WriteStr("Guarda Comprobante", Ruta);
                        miXmlTimbrado.GuardarArchivo(Directorio + Archivo + ".xml", false);
                        // The Temp copy is the one handed to ReemplazaDescripcion and later to the
                        // PDF builder; that call receives only the Temp path.
                        miXmlTimbrado.GuardarArchivo(Directorio + Archivo + "Temp.xml", false);
                        switch (Tipo)
                        {
                            case 1:
                                Det.ReemplazaDescripcion(NumFac, Directorio + Archivo + "Temp.xml", Conexion, ConexionClavesSAT);
                                break;
                            case 4:
                                NCreditoDet.ReemplazaDescripcion(NCredito, Directorio + Archivo + "Temp.xml", Conexion);
                                break;
                            default:
                                break;
                        }
                        // Seal, certificate numbers, stamp date, UUID and the SAT fields are read
                        // back from the saved .xml file rather than from the in-memory objects.
                        miXml.LeeXml(Directorio + Archivo + ".xml");
                        dFechaEmision = DateTime.Parse(miXml.FechaEmision);
                        sello = miXml.Sello;
                        noCertificado = miXml.NoCertificado;
                        FechaTimbrado = miXml.FechaTimbrado;
                        UUID = miXml.UUID;
                        // The QR jpeg is named after the UUID in Directorio, the same path that is
                        // loaded below for the stored bytes.
                        eFact.GenerarQC(miXmlTimbrado, Path.Combine(Directorio, UUID + ".jpg"), FormatoQR.JPG);
                        noCertificadoSAT = miXml.NoCertificadoSAT;
                        selloSAT = miXml.SelloSAT;
                        cadenaOriginalSAT = miXml.CadenaOriginal;
                        Ano = dFechaEmision.Year.ToString();
                        Mes = dFechaEmision.Month.ToString();
                        if (Mes.Length == 1)
                        {
                            Mes = "0" + Mes;
                        }
                        Dia = dFechaEmision.Day.ToString();
                        if (Dia.Length == 1)
                        {
                            Dia = "0" + Dia;
                        }
                        if (cformatopdf == 1)
                        {
                            // Archivo is passed as the name, so ConstruirPdf reads the Temp.xml
                            // written above and writes Archivo plus .pdf into Directorio; a PDF
                            // failure is only logged and does not stop the database updates.
                            pdf.ConstruirPdf(Serie + FolioFacturaF.ToString(), Directorio, Archivo, comprobanteEmisor.Rfc, comprobanteReceptor.Rfc,
                                comprobante.Total, Tipo, NombreXsl, UUID, TipoDocumento, TotalLetra, Vendedor, Referencia, Comentario, Telefono, Telefono1, CFDDirectorioAPI, "", Cliente, Documento, Descuento, OrdCompra,"","");
                            Img = miEspecialesPDF.imageToByteArrayjpeg(pdf.CodigoQR);
                            if (pdf.Error != "")
                            {
                                miFile.WriteStr(pdf.Error, Ruta);
                            }
                        }
                        else
                        {
                            // Without a PDF the temporary XML has no further use and is removed.
                            File.Delete(Directorio + Archivo + "Temp.xml");
                        }
                        // The stored image bytes come from the UUID jpeg on disk whichever format
                        // flag was used.
                        file = Image.FromFile(Directorio + UUID + ".jpg");
                        Img = miEspecialesPDF.imageToByteArrayjpeg(file);
                        if( Tipo == 4 )
                        {
                            miFile.WriteStr("Nota de Crédito generada: " + SerieCFD + "-" + miFolio, Ruta);
                        }
                        else
                        {
                            miFile.WriteStr("Factura generada: " + SerieCFD + "-" + miFolio, Ruta);
                        }
                        switch (Tipo)
                        {
                            case 1:
                                // The CFD row gets the stamped XML, both seals and certificate
                                // numbers, stamp date, UUID, file base name and QR bytes; a
                                // failure only sets the exit code, so the document row and series
                                // are still updated.
                                CFD.InsertaCfdi(NumFac, SerieCFD, FolioFacturaC.ToString(), sello, xmlAutorizado, cadenaOriginalSAT, noCertificado, UserId, comprobante.Fecha, comprobante.Total,
                                    comprobante.Impuestos.TotalImpuestosTrasladados, UUID, FechaTimbrado, noCertificadoSAT, selloSAT, comprobanteEmisor.Rfc, Archivo, Img, Conexion);
                                if (CFD.Error != "")
                                {
                                    miFile.WriteStr("Error al insertar información en GARDELIXFacCFD." + CFD.Error, Ruta);
                                    Environment.ExitCode = 1;
                                }
                                // The document row is marked with series, folio, version string
                                // and UUID; the credit-note update below receives no UUID.
                                Facturas.ActualizaFactura(NumFac, SerieCFD, FolioFacturaC.ToString(), CFDIVersion, UUID, Conexion);
                                if (Facturas.Error != "")
                                {
                                    miFile.WriteStr("Error al actualizar la Factura." + Facturas.Error, Ruta);
                                    Environment.ExitCode = 1;
                                }
                                break;
                            case 4:
                                NCreditoCFD.InsertaCfdi(NCredito, SerieCFD, FolioFacturaC.ToString(), sello, xmlAutorizado, cadenaOriginalSAT, noCertificado, UserId, comprobante.Fecha, comprobante.Total,
                                    comprobante.Impuestos.TotalImpuestosTrasladados, UUID, FechaTimbrado, noCertificadoSAT, selloSAT, comprobanteEmisor.Rfc, Archivo, Img, Conexion);
                                if (NCreditoCFD.Error != "")
                                {
                                    miFile.WriteStr("Error al insertar información en SAVNCredCFD." + NCreditoCFD.Error, Ruta);
                                    Environment.ExitCode = 1;
                                }
                                NCredito2.ActualizaNCred(NCredito, SerieCFD, FolioFacturaC.ToString(), CFDIVersion, Conexion);
                                if (NCredito2.Error != "")
                                {
                                    miFile.WriteStr("Error al actualizar la Nota de Crédito." + NCredito2.Error, Ruta);
                                    Environment.ExitCode = 1;
                                }
                                break;
                            default:
                                break;
                        }
                        // Runs for every type after saving, with the folio just used; a failure
                        // here also only sets the exit code.
                        Serie2.ActualizaFacSerie(Serie, FolioFacturaC.ToString(), Conexion);
                        if (Serie2.Error != "")
                        {
                            miFile.WriteStr("Error al actualizar las Series." + Serie2.Error, Ruta);
                            Environment.ExitCode = 1;
                        }
                        miFile.WriteStr("Se ha generado el Sello de forma correcta", Ruta);
                        miFile.WriteStr("", Ruta);
                    }
                    catch (Exception Error3)
                    {
                        // Any exception from signing through saving is logged with its message and
                        // full stack trace before exiting with code 1.
                        miFile.WriteStr("Error al Llamar al Servicio" + Error3.Message, Ruta);
                        miFile.WriteStr(Error3.ToString(), Ruta);
                        Conexion.Close();
                        Conexion.Dispose();
                        Environment.Exit(1);
                    }
                }
            }
            else
            {
                // Reached only when no arguments were given; the exit code stays at its default of
                // 0.
                miFile.WriteStr("Datos del documento vacios", Ruta);
            }
        }
    }
}
