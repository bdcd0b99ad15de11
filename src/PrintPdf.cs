/*
 * Builds the QR image for a stamped document and, for the PDF path, chains three EspecialesPdf
 * steps: make a jpeg QR named after the UUID, update the stylesheet with document and display
 * data, then render a PDF from a temporary XML. Each step runs only if the previous one returned
 * true, and the first failure leaves a message in Error. The loaded image is kept in CodigoQR so
 * callers can read or convert it after the call. Paths are built by plain concatenation, so
 * location arguments must end with a directory separator.
 */
using System.IO;
using GarvoLin.dbGARDELIX;
using System.Drawing;

namespace GarvoLin
{
    class PrintPdf
    {     
        /// <summary>
        /// Message of the step of ConstruirPdf that failed; an empty string after a call means
        /// every step returned true. The QR-only builders never touch it.
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Image last loaded by any of the three builders, or null when generation returned false.
        /// </summary>
        public Image CodigoQR;

        public void ConstruirPdf( string archivo, string ubicacion, string nombre, string RFCEmisor, string RFCReceptor, decimal Total, int Tipo, string NombreXsl,
                                  string UUID, string TipoDocumento, string TotalLetra, string Vendedor, string Referencia, string Comentario, string Telefono, string Telefono1,
                                  string CFDDirectorioAPI, string Regalos, string Cliente, string FolioDocumento, string Descuento, string OrdCompra, string TipoCliente, string ClasificacionCliente )
        {
            // Reset first so a message from an earlier call does not survive a successful run.
            Error = "";
            bool res = EspecialesPdf.GeneraCBBjpeg(RFCEmisor, RFCReceptor, (double)Total, UUID, ubicacion + UUID + ".jpg");
            if( res == true )
            {
                // Loaded as soon as generation succeeds and kept even if a later step fails, so
                // CodigoQR can hold an image while Error is set.
                CodigoQR = Image.FromFile(ubicacion + UUID + ".jpg");
                res = EspecialesPdf.ActualizaXsl(ubicacion, ubicacion + UUID + ".jpg", Tipo, NombreXsl, TipoDocumento, TotalLetra, Vendedor, Referencia, Comentario, Telefono, Telefono1,
                                                 CFDDirectorioAPI, Regalos, Cliente, FolioDocumento, Descuento, OrdCompra, TipoCliente, ClasificacionCliente);
                if( res == true )
                {
                    // The caller must already have written nombre plus Temp.xml into ubicacion;
                    // the stylesheet is passed only as the Temp-prefixed name, with no directory.
                    res = EspecialesPdf.GeneraPDF(ubicacion + nombre + "Temp.xml", "Temp" + NombreXsl, ubicacion, nombre + ".pdf");
                    if( res != true )
                    {
                        Error = "No se generó el archivo pdf";
                    }
                    else
                    {
                        // Temporary inputs are removed only after a successful PDF and stay on
                        // disk on failure; the stylesheet name has no directory, so its deletion
                        // resolves against the current working directory.
                        File.Delete(ubicacion + nombre + "Temp.xml");
                        File.Delete("Temp" + NombreXsl);
                    }
                }
                else
                {
                    Error = "No se actualizó el archivo xsl";
                }
            }
            else
            {
                CodigoQR = null;
                Error = "No se generó el Código Bidimensional";
            }
        }
        /// <summary>
        /// Writes a .bmp named after UUID into Ubicacion, loads it, and both returns it and keeps
        /// it in CodigoQR; null is returned and stored when generation reports false.
        /// </summary>
        public Image ConstruirQRbmp(string RFCEmisor, string RFCReceptor, decimal Total, string UUID, string Ubicacion)
        {
            bool res = EspecialesPdf.GeneraCBBbmp(RFCEmisor, RFCReceptor, (double)Total, UUID, Ubicacion + UUID + ".bmp");
            if (res == true)
            {
                CodigoQR = Image.FromFile(Ubicacion + UUID + ".bmp");
                return CodigoQR;
            }
            else 
            {
                CodigoQR = null;
                return CodigoQR;
            }
        }
        public Image ConstruirQRjpeg(string RFCEmisor, string RFCReceptor, decimal Total, string UUID, string Ubicacion)
        {
            bool res = EspecialesPdf.GeneraCBBjpeg(RFCEmisor, RFCReceptor, (double)Total, UUID, Ubicacion + UUID + ".jpg");
            if (res == true)
            {
                CodigoQR = Image.FromFile(Ubicacion + UUID + ".jpg");
                return CodigoQR;
            }
            else
            {
                CodigoQR = null;
                return CodigoQR;
            }
        }
    }
}
