/*
 * Produces the printable output for a document. The three GeneraCBB methods build a query string
 * from RFCEmisor, RFCReceptor, the total and the UUID, draw it as a QR image and save the image to
 * rutaImagen. ActualizaXsl copies a stylesheet template, replacing its placeholder markers with
 * document values. GeneraPDF transforms an XML file with a stylesheet and writes the bytes
 * returned by the ApacheFop Engine as the PDF. The static methods report failure by returning
 * false and send exception details to Str.WriteStr with the file name CFDILog.txt.
 */
using GarvoLin;
using System;
using System.Linq;
using ApacheFop;
using ThoughtWorks.QRCode.Codec;
using System.Drawing;
using System.Drawing.Imaging;

namespace GarvoLin
{
    class EspecialesPdf
    {

        /// <summary>
        /// Encodes the query string in byte mode with error-correction level M and 3-pixel modules,
        /// then saves it as a JPEG at rutaImagen. Of the three encoders, only this one writes the
        /// total with six decimals. It returns true once the image is saved, and false after
        /// logging any exception from encoding or saving.
        /// </summary>
        public static bool GeneraCBB(string RFCEmisor, string RFCReceptor, Double Total, string UUID, string rutaImagen)
        {
            StrWrite Str = new StrWrite ();
            string nameLogFile = "CFDILog.txt";

            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            encoder.QRCodeScale = 3;
            // Fixing the version at 7 fixes the symbol at 45×45 modules (17 + 4 × 7), so at scale
            // 3 the modules span 135 pixels whatever the payload. The text must fit within that
            // version's capacity at level M.
            encoder.QRCodeVersion = 7;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;

            // Uses six decimals and the current culture's separator, so a Total of 1234.5 becomes
            // 1234.500000.
            string Total1 = string.Format("{0:0.000000}", Total);
            // Values are joined as given, without URL escaping, and a null contributes nothing.
            // For example, AAA, BBB and 1234.5 give ?re=AAA&rr=BBB&tt=1234.500000&id= followed by
            // the UUID.
            string QR = "?re=" + RFCEmisor + "&rr=" + RFCReceptor + "&tt=" + Total1 + "&id=" + UUID;

            try
            {
                Image img = encoder.Encode(QR);

                img.Save(rutaImagen, ImageFormat.Jpeg);

                img.Dispose();
                return true;
            }
            catch (Exception exepcion)
            {
                // The message, the inner exception, Source and TargetSite each go to Str.WriteStr
                // in a separate call; the caller sees only false.
                Str.WriteStr(exepcion.Message, nameLogFile);
                if (exepcion.InnerException != null) { Str.WriteStr(exepcion.InnerException.ToString(), nameLogFile); }
                Str.WriteStr(exepcion.Source, nameLogFile);
                Str.WriteStr(exepcion.TargetSite.ToString(), nameLogFile);
                return false;
            }
        }

        /// <summary>
        /// Same steps as GeneraCBB, but it saves a BMP and formats Total with two decimals, so
        /// 1234.5 appears as tt=1234.50.
        /// </summary>
        public static bool GeneraCBBbmp(string RFCEmisor, string RFCReceptor, Double Total, string UUID, string rutaImagen)
        {
            StrWrite Str = new StrWrite();
            string nameLogFile = "CFDILog.txt";

            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            encoder.QRCodeScale = 3;
            encoder.QRCodeVersion = 7;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;

            string Total1 = string.Format("{0:0.00}", Total);
            string QR = "?re=" + RFCEmisor + "&rr=" + RFCReceptor + "&tt=" + Total1 + "&id=" + UUID;

            try
            {
                Image img = encoder.Encode(QR);

                img.Save(rutaImagen, ImageFormat.Bmp);

                img.Dispose();
                return true;
            }
            catch (Exception exepcion)
            {
                Str.WriteStr(exepcion.Message, nameLogFile);
                if (exepcion.InnerException != null) { Str.WriteStr(exepcion.InnerException.ToString(), nameLogFile); }
                Str.WriteStr(exepcion.Source, nameLogFile);
                Str.WriteStr(exepcion.TargetSite.ToString(), nameLogFile);
                return false;
            }
        }

        /// <summary>
        /// Same as GeneraCBBbmp except that the output is JPEG and the scale is 2, so the 45-module
        /// symbol spans 90 pixels instead of 135.
        /// </summary>
        public static bool GeneraCBBjpeg(string RFCEmisor, string RFCReceptor, Double Total, string UUID, string rutaImagen)
        {
            StrWrite Str = new StrWrite();
            string nameLogFile = "CFDILog.txt";

            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            encoder.QRCodeScale = 2;
            encoder.QRCodeVersion = 7;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;

            string Total1 = string.Format("{0:0.00}", Total);

            string QR = "?re=" + RFCEmisor + "&rr=" + RFCReceptor + "&tt=" + Total1 + "&id=" + UUID;

            try
            {
                Image img = encoder.Encode(QR);

                img.Save(rutaImagen, ImageFormat.Jpeg);

                img.Dispose();
                return true;
            }
            catch (Exception exepcion)
            {
                Str.WriteStr(exepcion.Message, nameLogFile);
                if (exepcion.InnerException != null) { Str.WriteStr(exepcion.InnerException.ToString(), nameLogFile); }
                Str.WriteStr(exepcion.Source, nameLogFile);
                Str.WriteStr(exepcion.TargetSite.ToString (), nameLogFile );
                return false;
            }
        }
        
        /// <summary>
        /// Copies the template named by NombreXsl line by line into a file named "Temp" +
        /// NombreXsl, so plantilla.xsl becomes Tempplantilla.xsl, with each marker replaced by its
        /// argument. Lines keep their order. On an exception, only the message is logged and the
        /// method returns false.
        /// </summary>
        public static Boolean ActualizaXsl(string ubicacionArchivoXSL, string RutaCodigoQR, int Tipo, string NombreXsl,
            string TipoDocumento, string TotalLetra, string Vendedor, string Referencia, string Comentario, string Telefono,
            string Telefono1, string CFDDirectorioAPI, string Regalos, string Cliente, string FolioDocumento, string Descuento,
            string OrdCompra, string TipoCliente, string ClasificacionCliente)
        {

            StrWrite Str = new StrWrite ();

            System.IO.StreamReader objReader = new System.IO.StreamReader(NombreXsl);
            // Constructing the StreamWriter creates the output file, or truncates an existing one,
            // before any line is read.
            System.IO.StreamWriter objWriter = new System.IO.StreamWriter("Temp" + NombreXsl);

            try
            {
                while (!objReader.EndOfStream)
                {
                    string newText = objReader.ReadLine ();
                    // The replacements run in the order written, each on the previous result, so
                    // order decides the outcome wherever one marker's text lies inside another or
                    // an inserted value contains a marker. A null value removes its marker.
                    // UUID_REPLACE receives RutaCodigoQR.
                    newText  = newText.Replace("UUID_REPLACE", RutaCodigoQR);
                    newText  = newText.Replace("TIPODOCUMENTO_REPLACE", TipoDocumento);
                    newText  = newText.Replace("TOTALLETRA_REPLACE", TotalLetra);
                    newText  = newText.Replace("VENDEDOR_REPLACE", Vendedor);
                    newText  = newText.Replace("REFERENCIA_REPLACE", Referencia);
                    newText  = newText.Replace("COMENTARIO_REPLACE", Comentario);
                    newText  = newText.Replace("TELEFONO_REPLACE", Telefono);
                    newText  = newText.Replace("TELEFONO1_REPLACE", Telefono1);
                    newText = newText.Replace("LOGO_PATH_REPLACE", CFDDirectorioAPI);
                    newText  = newText.Replace("CLIENTE_REPLACE", Cliente);
                    newText  = newText.Replace("FOLIO_REPLACE", FolioDocumento);
                    newText  = newText.Replace("DESCUENTO_REPLACE", Descuento);
                    newText  = newText.Replace("REGALOS_REPLACE", Regalos);
                    newText  = newText.Replace("OCC_REPLACE", OrdCompra);
                    newText = newText.Replace("TIPOCLIENTE_REPLACE", TipoCliente);
                    newText = newText.Replace("CLASIFICACIONCLIENTE_REPLACE", ClasificacionCliente);
                    
                    objWriter.WriteLine(newText);
                }

                // Closing the writer flushes its buffer; the copy is complete only after this
                // call.
                objReader.Close();
                objWriter.Close();
                return true;
            }
            catch (Exception e)
            {
                Str.WriteStr(e.Message, "CFDILog.txt");
                return false;
            }
        }

        /// <summary>
        /// Loads the XML and the stylesheet, runs the transform into a string, passes that string
        /// to Engine.Run and writes the returned bytes to ubicacionDestinoPDF joined directly to
        /// nombrePDF. Because nothing is inserted between them, out/ plus F1.pdf gives out/F1.pdf,
        /// while out plus F1.pdf gives outF1.pdf.
        /// </summary>
        public static Boolean GeneraPDF(string ubicacionArchivoCFD, string ubicacionArchivoXSL, string ubicacionDestinoPDF, string nombrePDF)
        {
            StrWrite Str = new StrWrite ();
            string nameLogFile = "CFDILog.txt";
            System.IO.StringWriter stringWriter = null;
            System.IO.FileStream s = null;
            sbyte[] pdfBytes = null;
            int l = 0;

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.Xsl.XslCompiledTransform XslT = new System.Xml.Xsl.XslCompiledTransform();


            try
            {
                Engine engine = new Engine();

                xmlDoc.Load(ubicacionArchivoCFD);
                // XslCompiledTransform compiles the stylesheet on Load, so stylesheet errors
                // surface here, before the transform runs.
                XslT.Load(ubicacionArchivoXSL);

                stringWriter = new System.IO.StringWriter();

                // No argument list is passed, so the stylesheet receives no external parameters.
                XslT.Transform(xmlDoc, null, stringWriter);

                pdfBytes = engine.Run(stringWriter.ToString());
                l = pdfBytes.Length;

                // FileMode.Create overwrites any existing file with the same name.
                s = new System.IO.FileStream(String.Format("{0}{1}", ubicacionDestinoPDF, nombrePDF), System.IO.FileMode.Create, System.IO.FileAccess.Write);
                System.IO.BinaryWriter w = new System.IO.BinaryWriter(s);

                // Each Write(sbyte) call emits exactly one byte, so the file length equals l.
                for (int i = 0; i < l; i++)
                {
                    w.Write(pdfBytes[i]);
                }
                s.Close();
                w.Close();
                s.Dispose();
                return true;
            }
            catch (Exception exepcion)
            {
                Str.WriteStr(exepcion.Message, nameLogFile);
                if (exepcion.InnerException != null) { Str.WriteStr(exepcion.InnerException.ToString(), nameLogFile); }
                Str.WriteStr(exepcion.Source, nameLogFile);
                Str.WriteStr(exepcion.TargetSite.ToString(), nameLogFile);
                return false;
            }
        }
        
       /// <summary>
       /// Saves the image into a memory stream as GIF and returns the stream's bytes; imageIn is
       /// not disposed here.
       /// </summary>
       public byte[] imageToByteArray(System.Drawing.Image imageIn)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
            return ms.ToArray();
        }

       public byte[] imageToByteArraybmp(System.Drawing.Image imageIn)
       {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            return ms.ToArray();
       }

       /// <summary>
       /// JPEG is lossy, so decoding these bytes does not reproduce the original pixels exactly.
       /// </summary>
       public byte[] imageToByteArrayjpeg(System.Drawing.Image imageIn)
       {
           System.IO.MemoryStream ms = new System.IO.MemoryStream();
           imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
           return ms.ToArray();
       }

    }
}
