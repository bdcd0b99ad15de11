/*
 * Looks up the folio range row for a series in GARDELIXFacSerieF and copies its bounds and Llave
 * into public fields. Failures are recorded as text in Error rather than thrown.
 */
using System;
using System.Data.SqlClient;


namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFacSerieF
    {
        public string Error = "";
        public string Llave = "";
        public int FolioInicial = 0;
        public int FolioFinal = 0;
        public int AprobacionNumero = 0;
        public int AprobacionAge = 0;

        public void LeeGARDELIXFacSerieF(string Serie, string FolioFacturaC, SqlConnection Coneccion)
        {

            try
            {

                SqlDataReader myReader = null;
            // Matches the row whose SerieCFD equals Serie and whose range contains the folio: with
            // FolioInicial 1 and FolioFinal 500, folio 120 matches. The folio is sent as VarChar
            // and converted by SQL Server for the comparison.
            SqlCommand myCommand = new SqlCommand("Select * From GARDELIXFacSerieF " +
                    " Where SerieCFD = @SerieCFD" +
                    "   And FolioInicial <= @Folio" +
                    "   And FolioFinal >= @Folio", Coneccion);
            myCommand.Parameters.Add("@SerieCFD", System.Data.SqlDbType.VarChar).Value = Serie ?? "";
            myCommand.Parameters.Add("@Folio", System.Data.SqlDbType.VarChar).Value = FolioFacturaC.ToString();
            myReader = myCommand.ExecuteReader();

            if (myReader.HasRows)
            {
                myReader.Read();
                // Only the first row is read. The casts need int columns, so another type or a
                // NULL ends in the catch. Error is not cleared on success.
                FolioInicial = (int)myReader["FolioInicial"];
                FolioFinal = (int)myReader["FolioFinal"];
                Llave =  myReader["Llave"].ToString();
            }
            else
            {
                Error = "Error. No se encontró el Folio de la Serie " + Serie;
            }
            myReader.Close();

            }
            catch (Exception ex)
            {
                Error = "Error." + ex.Message;
            }
            finally
            {
            }

            

        }



    }
}
