/*
 * Declares GARDELIXFactCob, a class with no fields or methods.
 */
using System.Data.SqlClient;

namespace GarvoLin.dbGARDELIX
{
    class GARDELIXFactCob
    {
    }
}
