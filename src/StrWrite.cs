/*
 * WriteStr appends one line to the named file, creating it if it does not exist: the local date
 * and time, a hyphen, then the message.
 */
using System;
using System.IO;

namespace GarvoLin
{
    class StrWrite
    {
        private string S;
        
        public StrWrite()
        {
             S = "";
        }
        public StrWrite(string S,string Archivo)
        {
            this.S =S;
            
        }
        public void WriteStr(string Mensaje, string Archivo)
        {
            StreamWriter vStreamWriter = File.AppendText(Archivo);
            vStreamWriter.WriteLine(DateTime.Now.ToString() + "-" + Mensaje);
            vStreamWriter.Close();
        }
    }
}
