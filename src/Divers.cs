/*
 * Formats quantities with the configured number of decimals, and checks a location id against the
 * store chosen by Globals.config.validation, with a synchronous and an async entry point.
 */
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

using TorlevikApi;
using TorlevikExtensions;

namespace AlsaLia
{
    static class Divers
    {
        #region trasformQ
        // transformation du format des quantités
        internal static string transformQ(decimal q)
        {
            // The invariant culture always prints '.' as the decimal separator. With N_DEC_Q = 0
            // the pattern is "#######0", so 2.6m prints "3" and 0m prints "0".
            return q.ToString("#######0" + (Globals.N_DEC_Q == 0 ? "" : "." + Api.Replicate("0", Globals.N_DEC_Q)), NumberFormatInfo.InvariantInfo);
        }
        #endregion


        #region checkMplace
        internal static bool checkMplace(string id_mplace, out string error)
        {
            if (Globals.config.validation == Config.ValidationEnum.SqlServer)
                return DataSqlHelper.checkMplace(id_mplace, out error);

            if (Globals.config.validation == Config.ValidationEnum.Sqlite)
                return DataSqlite.checkMplace(id_mplace, out error);

            error = null;
            // Any other validation mode accepts every location and reports no error.
            return true;    // no validation
        }
        internal static async Task<(bool found, string? error)> checkMplaceAsync(string id_mplace)
        {
            if (Globals.config.validation == Config.ValidationEnum.SqlServer)
                return await DataSqlHelper.checkMplaceAsync(id_mplace);

            // The SQLite branch runs synchronously on the calling thread; only the SQL Server
            // branch awaits.
            if (Globals.config.validation == Config.ValidationEnum.Sqlite)
                return (DataSqlite.checkMplace(id_mplace, out var error), error);

            return (true, null);    // no validation
        }
        #endregion
    }
}
