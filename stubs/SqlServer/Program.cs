// Stand-in for Microsoft SQL Server on this machine. It listens on 127.0.0.1 (port 1433 unless
// the first argument says otherwise), speaks the part of TDS 7.4 that Mono's SqlClient uses
// (TdsSession) and runs each statement on PostgreSQL after rewriting the T-SQL forms that this
// project sends (TSql). At each start it makes the database afresh from db/schema.sql and
// procedures.sql. STANDIN_PG may give the Npgsql connection string of the PostgreSQL server.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServer;

static class Program
{
    const string DatabaseName = "galvezo";

    static void Main(string[] args)
    {
        int iPort = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var csb = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("STANDIN_PG")
            ?? "Host=/var/run/postgresql;Username=" + Environment.UserName)
        {
            Database = "postgres",
            Options = "-c DateStyle=ISO,MDY",
        };
        using (var conn = new NpgsqlConnection(csb.ConnectionString))
        {
            conn.Open();
            Execute(conn, $"drop database if exists {DatabaseName} with (force)");
            Execute(conn, $"create database {DatabaseName} encoding 'UTF8' template template0 lc_collate 'C' lc_ctype 'C'");
        }
        csb.Database = DatabaseName;
        string sDir = AppContext.BaseDirectory;
        using (var conn = new NpgsqlConnection(csb.ConnectionString))
        {
            conn.Open();
            foreach (string sStatement in TSql.Translate(File.ReadAllText(Path.Combine(sDir, "schema.sql"))))
                Execute(conn, sStatement);
            Execute(conn, File.ReadAllText(Path.Combine(sDir, "procedures.sql")));
        }

        var listener = new TcpListener(IPAddress.Loopback, iPort);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{iPort}, database {DatabaseName}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, csb.ConnectionString).Run()) { IsBackground = true }.Start();
        }
    }

    static void Execute(NpgsqlConnection conn, string sSql)
    {
        using var cmd = new NpgsqlCommand(sSql, conn);
        cmd.ExecuteNonQuery();
    }
}
