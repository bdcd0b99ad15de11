/*
 * Cancels a previously stamped CFDI, either an invoice (Tipo 10) or a credit note (Tipo 40), named
 * by positional arguments. GeneraCancelacion opens connections to the chosen base and reads the
 * document's CFD record to get its folio, its stored file name and whether a folio exists. It then
 * reads the serie for the RFC, certificate paths and PAC credentials, and the folio-range record
 * for the SDK license key. It loads the stored XML to choose the 3.3 or 3.2 SDK, loads the signing
 * certificate and sends the cancellation, marking the record cancelled only when the response
 * holds the expected status element. Progress and most failures go to the log file.
 */
using System;
using System.Data.SqlClient;
using Scisa.eFact.SDK.Comun;
using GarvoLin.dbGARDELIX;

namespace GarvoLin
{
    /// <summary>
    /// Holds the working state of one cancellation in instance fields, which GeneraCancelacion
    /// fills from its arguments and the database.
    /// </summary>
    class Cancelacion
    {
        StrWrite Str = new StrWrite();
        /// <summary>
        /// Copied from the static Globales.ArchivoLog when the instance is created, so a later
        /// change to that static value is not seen by this instance.
        /// </summary>
        string ArchivoLog = Globales.ArchivoLog;
        Globales globales = new Globales();
        private string Base = "";
        private string Serie = "";
        private string Factura = "";
        private string NotaCredito = "";
        private string UserId = "";
        private string CFDCertificadoPass = "";
        private string CFDDirectorio = "";
        private string CFDDirectorioAPI = "";
        private string FolioFacturaArchivo = "";
        private string y = "";
        private string m = "";
        private string d = "";
        private string SerieC = "";
        private string CFDCertificado = "";
        private string CFDLlavePrivada = "";
        private string LeyendaProceso = "";
        private string RutaArchivo = "";
        private string NombreArchivo = "";
        private string RequestXml = "";
        private string FolioDocumento = "";
        private string NombreXsl = "";
        private int Tipo;
        /// <summary>
        /// The only public result besides the return value. It is set when the arguments cannot be
        /// read or an exception reaches the outer handler; the other failure paths only write to
        /// the log.
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Fiscal folio parsed from the CFD record's FolioC; it keys the folio-range lookup and is
        /// zero-padded to six digits for the success log.
        /// </summary>
        private int FolioDocumentoC;
        /// <summary>
        /// Copied from the CFD record reader; when false nothing is sent and the method ends with
        /// false.
        /// </summary>
        private bool ExisteFolio;
        /// <summary>
        /// Expects args as base name, serie, document number, user id, certificate password and
        /// numeric Tipo, in that order. Returns true only when the response contains the expected
        /// status element and the record update has been issued. A missing connection, a failed
        /// open or a failed certificate load ends the whole process with exit code 1 instead of
        /// returning.
        /// </summary>
        public bool GeneraCancelacion(string[] args)
        {
            Error = "";
            // Placeholder connections let the finally block dispose both objects even when the
            // method leaves before the real ones are created.
            SqlConnection Coneccion = new SqlConnection("");
            SqlConnection Coneccion2 = new SqlConnection("");

            try
            {
                //Parametros
                try
                {
                    // Fewer than six arguments, or a Tipo that is not an integer, throws here; the
                    // catch below turns that into Error and false before anything is logged or
                    // opened.
                    FolioDocumento = args[2];
                    Base = args[0];
                    Serie = args[1];
                    UserId = args[3];
                    CFDCertificadoPass = args[4];
                    Tipo = Convert.ToInt32(args[5]);
                    CFDDirectorio = "";
                    // Tipo 10 is handled as an invoice and 40 as a credit note, each with its own
                    // XSL name and request file name. For example, Tipo 10 with document "123"
                    // gives RequestXml "FAC_123requestC.xml".
                    switch (Tipo)
                    {
                        case 10:
                            Factura = args[2];
                            LeyendaProceso = " Factura: " + Factura;
                            NombreXsl = "GARDELIX71-CFDI.xsl";
                            RequestXml = "FAC_" + FolioDocumento + "requestC.xml";
                            break;

                        case 40:
                            NotaCredito = args[2];
                            LeyendaProceso = " Nota de Crédito: " + NotaCredito;
                            NombreXsl = "GARDELIX71-CFDI-NC.xsl";
                            RequestXml = "NCred_" + FolioDocumento + "requestC.xml";
                            break;

                        case 20:
                            break;

                        case 30:
                            break;
                    }

                }
                catch (Exception err)
                {
                    Error = "No se tienen los parametros necesarios para el proceso." + err.Message;
                    return false;
                }
                // The certificate password is written as the literal Ok rather than its value, so
                // the log never holds it.
                Str.WriteStr(" Base:" + Base + " TipoComprobante:" + Serie + " " + LeyendaProceso + " UserId:" + UserId + " CFDICertificadoPass: Ok  Tipo: " + Tipo.ToString(), ArchivoLog);
                Conexion Conexion = new Conexion();
                // Resolves the named base from the main connection string into
                // Conexion.MiConeccionS2.
                Conexion.LeeBaseDeDatos(Globales.MiConeccionS, Base);
                if (Conexion.Error != "")
                {
                    Str.WriteStr("No se ha podido establecer el ODBC de la Base." + Conexion.Error, ArchivoLog);
                    // Exit code 1 ends the process, so the caller gets no return value on this
                    // path.
                    Environment.Exit(1);
                }
                else
                {
                    Str.WriteStr(Conexion.BaseValor, ArchivoLog);
                    // Both connections are built and opened on the same resolved connection
                    // string.
                    Coneccion = new SqlConnection(Conexion.MiConeccionS2);
                    Coneccion2 = new SqlConnection(Conexion.MiConeccionS2);
                    try
                    {
                        Coneccion.ConnectionString = Conexion.MiConeccionS2;
                        Coneccion.Open();
                        Coneccion2.ConnectionString = Conexion.MiConeccionS2;
                        Coneccion2.Open();
                    }
                    catch (Exception err)
                    {
                        Str.WriteStr("No se ha podido establecer la conexión con el servidor." + err.Message, ArchivoLog);
                        Coneccion.Close();
                        Coneccion.Dispose();
                        Coneccion2.Close();
                        Coneccion2.Dispose();
                        Environment.Exit(1);
                    }
                }
                //Licencia
                Licencia Licencia = new Licencia();
                CertificadoSelloDigital certificadoSelloDigital = new CertificadoSelloDigital();
                Scisa.eFact.SDK3.eFact MiCFD2 = new Scisa.eFact.SDK3.eFact();
                Scisa.eFact.SDK.eFact MiCFD = new Scisa.eFact.SDK.eFact();

                Scisa.eFact.SDK3.CFDI.Comprobante Comprobante2 = new Scisa.eFact.SDK3.CFDI.Comprobante();
                Scisa.eFact.SDK.CFDI.Comprobante Comprobante = new Scisa.eFact.SDK.CFDI.Comprobante();

                Scisa.eFact.SDK3.CFDI.ComprobanteEmisor Emisor2 = new Scisa.eFact.SDK3.CFDI.ComprobanteEmisor();
                Scisa.eFact.SDK.CFDI.ComprobanteEmisor Emisor = new Scisa.eFact.SDK.CFDI.ComprobanteEmisor();

                string Respuesta = "";
                GARDELIXParam GARDELIXParam = new GARDELIXParam();
                GARDELIXFacCFD GARDELIXFacCFD = new GARDELIXFacCFD();
                SAVNCredCFD SAVNCredCFD = new SAVNCredCFD();
                GARDELIXFac GARDELIXFac = new GARDELIXFac();
                SAVNCred SAVNCred = new SAVNCred();
                GARDELIXFacSerie GARDELIXFacSerie = new GARDELIXFacSerie();
                GARDELIXFacSerieF GARDELIXFacSerieF = new GARDELIXFacSerieF();

                Xml Xml = new Xml();
                // The parameters row gives the folder where stored CFD files live; a backslash is
                // appended so file names can be concatenated directly.
                GARDELIXParam.LeeParametros(Coneccion);
                RutaArchivo = GARDELIXParam.RutaArchivos + "\\";
                Str.WriteStr("RutaArchivo:" + RutaArchivo, ArchivoLog);
                switch (Tipo)
                {
                    case 10:
                        // The CFD record gives the folio-exists flag, the folio as text, the
                        // stored file name and the creation date. int.Parse throws on a
                        // non-numeric folio, and that exception ends in the outer handler.
                        GARDELIXFacCFD.LeeFacCFD(Factura, Coneccion);
                        ExisteFolio = GARDELIXFacCFD.ExisteFolio;
                        FolioDocumentoC = int.Parse(GARDELIXFacCFD.FolioC);
                        NombreArchivo = GARDELIXFacCFD.NombreCFD;
                        y = GARDELIXFacCFD.FechaAlta.Year.ToString();
                        m = GARDELIXFacCFD.FechaAlta.Month.ToString();
                        // Month and day are padded to two digits: a creation date in month 3 on
                        // day 9 gives m = "03" and d = "09".
                        if (m.Length == 1) m = "0" + m;
                        d = GARDELIXFacCFD.FechaAlta.Day.ToString();
                        if (d.Length == 1) d = "0" + d;
                        break;

                    case 40:
                        SAVNCredCFD.LeeNCredCFD(NotaCredito, Coneccion);
                        ExisteFolio = SAVNCredCFD.ExisteFolio;
                        // For a credit note with no CFD row, SAVNCredCFD keeps its FolioC default
                        // of "0", so this parses to 0 and ExisteFolio stays false.
                        FolioDocumentoC = int.Parse(SAVNCredCFD.FolioC);
                        NombreArchivo = SAVNCredCFD.NombreCFD;
                        y = SAVNCredCFD.FechaAlta.Year.ToString();
                        m = SAVNCredCFD.FechaAlta.Month.ToString();
                        if (m.Length == 1) m = "0" + m;
                        d = SAVNCredCFD.FechaAlta.Day.ToString();
                        if (d.Length == 1) d = "0" + d;
                        break;

                    case 20:
                        break;

                    case 30:
                        break;
                }

                // A folio of 123 becomes "000123"; this padded form appears only in the success
                // log lines.
                FolioFacturaArchivo = FolioDocumentoC.ToString().PadLeft(6, '0');
                // The stored name is the PDF's; swapping every ".pdf" for ".xml" points to the XML
                // with the same base name under RutaArchivo.
                NombreArchivo = NombreArchivo.Replace(".pdf", ".xml");
                // LeeXml fills Xml.Version, which later picks between the 3.3 and 3.2 SDK paths.
                Xml.LeeXml(RutaArchivo + NombreArchivo);

                // The serie record gives the issuer RFC, the certificate folder and file names,
                // and the PAC credentials. If this lookup reports an error, the method returns
                // false without cancelling.
                GARDELIXFacSerie.LeeGARDELIXFacSerie(Serie, Coneccion);
                if (GARDELIXFacSerie.Error == "")
                {
                    SerieC = GARDELIXFacSerie.SerieC;
                    Emisor2.Rfc = GARDELIXFacSerie.RFCC;
                    Emisor.rfc = GARDELIXFacSerie.RFCC;
                    CFDDirectorio = GARDELIXFacSerie.CFDDirectorio + "\\";
                    CFDCertificado = GARDELIXFacSerie.CFDCertificado;
                    CFDLlavePrivada = GARDELIXFacSerie.CFDLlavePrivada;
                    Str.WriteStr("RFC: " + GARDELIXFacSerie.RFCC + " Serie:" + SerieC, ArchivoLog);
                }
                else
                {
                    Str.WriteStr(GARDELIXFacSerie.Error, ArchivoLog);
                    Coneccion.Close();
                    Coneccion.Dispose();
                    return false;
                }
                // Looks up the folio-range record for this serie and folio; its bounds and key
                // become the SDK license fields below.
                GARDELIXFacSerieF.LeeGARDELIXFacSerieF(Serie, FolioDocumentoC.ToString(), Coneccion);
                if (globales.Error == "")
                {
                    Licencia.RFC = GARDELIXFacSerie.RFCC;
                    Licencia.Serie = SerieC;
                    Licencia.FolioInicial = GARDELIXFacSerieF.FolioInicial;
                    Licencia.FolioFinal = GARDELIXFacSerieF.FolioFinal;
                    Licencia.ClaveLicenciaSDK = GARDELIXFacSerieF.Llave;
                    Licencia.PACUsuario = GARDELIXFacSerie.PACUsuario;
                    Licencia.PACContraseña = GARDELIXFacSerie.PACContraseña;

                    // A missing certificate folder is logged first; the check below then stops the
                    // process because no certificate can be loaded.
                    bool Existe = System.IO.Directory.Exists(CFDDirectorio);
                    if (Existe == false)
                    {
                        Str.WriteStr("No existen la Ruta:" + CFDDirectorio, ArchivoLog);
                    }
                    if (CFDDirectorio != "" && Existe == true)
                    {
                        //Carga del Certificado del Emisor
                        try
                        {
                            // Loads the certificate and private key from the serie's folder with
                            // the password from args[4]; a load failure also ends the process with
                            // exit code 1.
                            certificadoSelloDigital =
                                Scisa.eFact.SDK.Comun.CertificadoSelloDigital.CargarDesdeArchivo(
                                    CFDDirectorio + CFDCertificado,
                                    CFDDirectorio + CFDLlavePrivada,
                                    CFDCertificadoPass);
                        }
                        catch (Exception err)
                        {
                            Str.WriteStr("Error al Leer el Certificado." + err.Message, ArchivoLog);
                            Coneccion.Close();
                            Coneccion.Dispose();
                            Environment.Exit(1);
                        }
                    }
                    else
                    {
                        Str.WriteStr("No existen los datos del Certificado para generar El Sello Digital", ArchivoLog);
                        Coneccion.Close();
                        Coneccion.Dispose();
                        Environment.Exit(1);
                    }
                }
                else
                {
                    Str.WriteStr("Error. Error al Leer Los Folios.", ArchivoLog);
                    Str.WriteStr(globales.Error, ArchivoLog);
                    Coneccion.Close();
                    Coneccion.Dispose();
                    return false;
                }

                //Inicializa los datos del Comprobante
                if (Xml.Version == "3.3") {
                    Comprobante2.Version = "3.3";
                    Comprobante2.Serie = SerieC;
                    Comprobante2.Folio = FolioDocumentoC.ToString();
                }
                else {
                    Comprobante.version = "3.2";
                    Comprobante.serie = SerieC;
                    Comprobante.folio = FolioDocumentoC.ToString();
                }
                //CANCELA

                if (ExisteFolio == true)
                {
                    try
                    {
                        Str.WriteStr("Cancela Comprobante", ArchivoLog);
                        //Cancela CFDI v3.3
                        if (Xml.Version == "3.3") { 
                            // The comprobante to cancel is reloaded from the stored XML with the
                            // SDK generation matching its version. It is sent together with the
                            // license and certificate prepared above.
                            Scisa.eFact.SDK3.CFDI.Comprobante comprobante =
                                Scisa.eFact.SDK3.CFDI.Comprobante.CargarArchivo(System.IO.Path.Combine(RutaArchivo, NombreArchivo));

                            Respuesta = Scisa.eFact.SDK3.eFact.CancelarComprobante(Licencia, certificadoSelloDigital, comprobante);


                        }
                        else {
                            Scisa.eFact.SDK.CFDI.Comprobante comprobante =
                                Scisa.eFact.SDK.CFDI.Comprobante.CargarArchivo(System.IO.Path.Combine(RutaArchivo, NombreArchivo));

                            Respuesta = Scisa.eFact.SDK.eFact.CancelarComprobante(Licencia, certificadoSelloDigital, comprobante);
                        }
                        // The full response is logged before it is inspected, so both outcomes
                        // leave it in the log.
                        Str.WriteStr("Cadena de Respuesta. " + Respuesta, ArchivoLog);

                        // Success is decided by a plain substring search for this exact element.
                        // Any other status, different spacing or an empty response counts as a
                        // failed cancellation.
                        if (Respuesta.IndexOf("<EstatusUUID>201</EstatusUUID>") != -1)
                        {


                            // Flags the CFD record as cancelled on the same connection, keyed by
                            // the document number rather than the fiscal folio.
                            switch (Tipo)
                            {
                                case 10:
                                    GARDELIXFacCFD.ActualizaFacCFDCancelacion(Factura, Coneccion);
                                    break;

                                case 40:
                                    SAVNCredCFD.ActualizaNCredCFDCancelacion(NotaCredito, Coneccion);
                                    break;

                                case 20:
                                    break;

                                case 30:
                                    break;
                            }




                            // Any Tipo other than 40 is logged as an invoice.
                            if (Tipo == 40)
                            {
                                Str.WriteStr("Nota de Crédito cancelada: " + SerieC + "-" + FolioFacturaArchivo, ArchivoLog);
                            }
                            else
                            {
                                Str.WriteStr("Factura cancelada: " + SerieC + "-" + FolioFacturaArchivo, ArchivoLog);
                            }
                            return true;
                        }
                        else
                        {
                            Str.WriteStr("Error al Cancelar el Documento." + Respuesta, ArchivoLog);
                            Coneccion.Close();
                            Coneccion.Dispose();
                            return false;
                        }
                    }
                    catch (Exception err)
                    {
                        Str.WriteStr("Error al cancelar el Cfdi." + err.Message, ArchivoLog);
                        Coneccion.Close();
                        Coneccion.Dispose();
                        return false;
                    }
                }//Folio existente
                else
                {
                    Str.WriteStr("No existe el Folio del Documento a cancelar", ArchivoLog);
                }

            }
            catch (Exception err)
            {
                // Catches anything not handled inside, such as a non-numeric folio from int.Parse,
                // and reports it through Error.
                Error = err.Message;
                return false;
            }
            finally
            {
                // Runs on every returning path, so both connections are released even when an
                // inner branch has already closed Coneccion.
                Coneccion.Dispose();
                Coneccion2.Dispose();
            }
            // Reached only when ExisteFolio is false.
            return false;
        }

    }
}
