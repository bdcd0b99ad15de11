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
        public StrWrite(string S,string R)
        {
            this.S =S;
            
        }
        public void WriteStr(string S, string R)
        {
            StreamWriter vStreamWriter = File.AppendText(R);
            vStreamWriter.WriteLine(DateTime.Now.ToString() + "-" + S);
            vStreamWriter.Close();
        }
    }
}
