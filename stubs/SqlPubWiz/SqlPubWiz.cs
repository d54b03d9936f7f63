// Stand-in for the publishing wizard SqlPubWiz.exe: `script -d DATABASE -S SERVER FILE` reads the
// database through the stand-in SQL Server and writes it as a script.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

public static class SqlPubWiz
{
    public static int Main(string[] args)
    {
        try
        {
            SqlConnectionStringBuilder cadena = new SqlConnectionStringBuilder();
            // Only -S, -d and the last argument are read, so options the wizard accepts, such as
            // -U and -P, are ignored and the connection carries no credentials.
            cadena.DataSource = args[Array.IndexOf(args, "-S") + 1];
            cadena.InitialCatalog = args[Array.IndexOf(args, "-d") + 1];
            StringBuilder script = new StringBuilder();
            using (SqlConnection conn = new SqlConnection(cadena.ConnectionString))
            {
                conn.Open();
                foreach (string[] objeto in Leer(conn, "SELECT name, sql, type FROM sqlite_master WHERE sql NOT NULL ORDER BY type <> 'table'"))
                {
                    string nombre = "[" + objeto[0].Replace("]", "]]") + "]";
                    script.Append(objeto[1] + ";\nGO\n");
                    if (objeto[2] == "table")
                    {
                        foreach (string[] fila in Leer(conn, "SELECT * FROM " + nombre))
                        {
                            script.Append("INSERT INTO " + nombre + " VALUES (" + string.Join(", ", fila.Select(v => v == null ? "NULL" : "'" + v.Replace("'", "''") + "'")) + ");\nGO\n");
                        }
                    }
                }
            }
            File.WriteAllText(args[args.Length - 1], script.ToString());
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
    }

    private static List<string[]> Leer(SqlConnection conn, string sql)
    {
        List<string[]> filas = new List<string[]>();
        using (SqlDataReader lector = new SqlCommand(sql, conn).ExecuteReader())
        {
            while (lector.Read())
            {
                filas.Add(Enumerable.Range(0, lector.FieldCount).Select(i => lector.IsDBNull(i) ? null : lector.GetString(i)).ToArray());
            }
        }
        return filas;
    }
}
