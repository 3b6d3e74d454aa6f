/*
 * Checks that Config.Read rejects its file at each check: a missing file, a wrong version on the
 * first line, and then a hash line that does not match. It also checks that ToString on a rejected
 * config gives its error.
 */
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class ConfigTests
{
    [Fact]
    public void Read_refuses_a_missing_file_a_wrong_version_and_a_wrong_hash()
    {
        string file = Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.cfg");
        File.Delete(file);
        Assert.Equal("File TorlevikPda.cfg not found !", Config.Read().error);

        // Only a first line is written: 101 fails the version check, while the full file below
        // starts with 100 and gets as far as the hash.
        File.WriteAllText(file, "101\n");
        Assert.Equal("Config file content is not valid ! (version)", Config.Read().error);

        string[] lines = ["100", "10.0.0.5", "F", "server=127.0.0.1,1;database=db;Connect Timeout=1", "MFACT", "user", "1", "Sqlite",
            "", "+10.0.0.5+", "NON", "2", "", "", "not the hash", "EOF"];
        File.WriteAllLines(file, lines);
        Config config = Config.Read();
        Assert.Equal("Config file content is not valid ! (hash)", config.error);
        Assert.Equal(config.error, config.ToString());
        File.Delete(file);
    }
}
