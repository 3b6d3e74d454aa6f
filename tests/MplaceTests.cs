/*
 * Checks Divers.checkMplace and its async form under each validation mode. Sqlite looks in the
 * local MPLACE table, NoValidation accepts anything, and SqlServer answers differently in the sync
 * and async forms when the server cannot be reached.
 */
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class MplaceTests
{
    [Fact]
    public async Task CheckMplace_follows_the_validation()
    {
        UseConfig(Config.ValidationEnum.Sqlite, mplace: true);
        MakeCatalog([], "M1");
        Assert.True(Divers.checkMplace("M1", out string error));
        Assert.Null(error);
        // An unknown location gives a plain false with no error; the error is kept for failures of
        // the lookup itself.
        Assert.False(Divers.checkMplace("M2", out error));
        Assert.Null(error);
        Assert.Equal((true, null), await Divers.checkMplaceAsync("M1"));

        // With the catalog file deleted, DataSqlite.checkMplace fails and names the MPLACE table
        // in its error.
        File.Delete(DataSqlite.dbPath);
        Assert.False(DataSqlite.checkMplace("M1", out error));
        Assert.Contains("MPLACE", error);

        Globals.config.validation = Config.ValidationEnum.NoValidation;
        Assert.True(Divers.checkMplace("anything", out error));

        // Without its server, the SQL Server check lets the location through and tells why.
        Globals.config.validation = Config.ValidationEnum.SqlServer;
        Assert.True(Divers.checkMplace("M1", out error));
        Assert.StartsWith("SQL connection : ", error);
        (bool found, string asyncError) = await Divers.checkMplaceAsync("M1");
        // The async form, with the same unreachable server, reports the location as not found and
        // gives an error.
        Assert.False(found);
        Assert.NotNull(asyncError);
    }
}
