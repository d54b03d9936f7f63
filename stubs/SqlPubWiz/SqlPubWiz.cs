// Stand-in for the publishing wizard SqlPubWiz.exe, not the wizard: `script -d DATABASE -S SERVER FILE`
// reads the database through the stand-in SQL Server and writes a script of its tables and rows.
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
            cadena.DataSource = args[Array.IndexOf(args, "-S") + 1];
            cadena.InitialCatalog = args[Array.IndexOf(args, "-d") + 1];
            cadena.UserID = Environment.UserName;
            StringBuilder script = new StringBuilder();
            using (SqlConnection conn = new SqlConnection(cadena.ConnectionString))
            {
                conn.Open();
                foreach (string[] tabla in Leer(conn, "SELECT name, sql FROM sqlite_master WHERE type = 'table'"))
                {
                    string nombre = "[" + tabla[0].Replace("]", "]]") + "]";
                    script.Append(tabla[1] + ";\nGO\n");
                    foreach (string[] fila in Leer(conn, "SELECT * FROM " + nombre))
                    {
                        script.Append("INSERT INTO " + nombre + " VALUES (" + string.Join(", ", fila.Select(v => v == null ? "NULL" : "'" + v.Replace("'", "''") + "'")) + ");\nGO\n");
                    }
                }
            }
            //El archivo aparece entero al final, pues quien llama toma su aparicion como el fin
            string ruta = args[args.Length - 1];
            File.WriteAllText(ruta + ".tmp", script.ToString());
            File.Delete(ruta);
            File.Move(ruta + ".tmp", ruta);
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
