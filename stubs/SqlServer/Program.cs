// Stands in for SQL Server, which can't be had on these machines: listens on 127.0.0.1 and hands
// what Microsoft.Data.SqlClient sends to the SQLite file that holds the tables.
// dotnet run --project stubs/SqlServer -- <file.sqlite> [port]
using SqlServerStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SqlServer <file.sqlite> [port]");
    return 1;
}
TdsServer server = new TdsServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{server.Port}, tables in {Path.GetFullPath(args[0])}");
Thread.Sleep(Timeout.Infinite);
return 0;
