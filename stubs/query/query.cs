// stubs/query: the small working replacement of the venue's schedule service (query.php), not the service.
// It serves GET /shows/query.php?r=9$SQL$1 on a loopback port, runs the SQL on an SQLite database made from
// schedule.sql, and answers a lone BLOB as its raw bytes, else "*OKI*" and the rows (fields joined by '^',
// rows by "%%"), or an SQL error as its message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

public class query : IDisposable
{
    readonly SqliteConnection db = new("Data Source=:memory:");
    readonly HttpListener listener = new();

    public query(int port)
    {
        db.Open();
        answer("$" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schedule.sql")) + "$");
        listener.Prefixes.Add($"http://127.0.0.1:{port}/shows/");
        listener.Start();
        new Thread(serve) { IsBackground = true }.Start();
    }

    // r as the request names it: the SQL stands between its first and its last '$'
    public byte[] answer(string r)
    {
        lock (db)
            try
            {
                using var command = db.CreateCommand();
                command.CommandText = r[(r.IndexOf('$') + 1)..r.LastIndexOf('$')];
                using var reader = command.ExecuteReader();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                if (rows.Count == 1 && rows[0] is [byte[] blob]) return blob;
                return Encoding.UTF8.GetBytes("*OKI*" + string.Join("%%", rows.Select(row => string.Join('^', row))));
            }
            catch (Exception e) { return Encoding.UTF8.GetBytes(e.Message); }
    }

    void serve()
    {
        while (listener.IsListening)
            try
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(answer(context.Request.QueryString["r"]));
                context.Response.Close();
            }
            catch (Exception) { } // a client gone before its answer, or the service stopped
    }

    public void Dispose()
    {
        listener.Close();
        db.Dispose();
    }

    static void Main(string[] args)
    {
        new query(int.Parse(args[0]));
        Console.WriteLine($"query: serving http://127.0.0.1:{args[0]}/shows/query.php");
        Thread.Sleep(Timeout.Infinite);
    }
}
