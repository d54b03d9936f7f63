// Stand-in for SQL Server: a TDS listener on loopback that keeps each database as a SQLite file
// NAME.mdf in a folder, and answers only what Reparacion and SqlPubWiz send.
// Usage: mono ServidorSql.exe FOLDER [PORT]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

public static class ServidorSql
{
    //Nombres entre corchetes y textos entre comillas simples
    private const string Nombre = @"\[((?:[^\]]|\]\])*)\]";
    private const string Texto = @"'((?:[^']|'')*)'";

    private static string _carpeta;

    public static void Main(string[] args)
    {
        _carpeta = args[0];
        TcpListener escucha = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
        escucha.Start();
        File.AppendAllText(Path.Combine(_carpeta, "master.mdf"), "");
        while (true)
        {
            TcpClient cliente = escucha.AcceptTcpClient();
            new Thread(() =>
            {
                try
                {
                    Atender(cliente);
                }
                catch (IOException)
                {
                    //El cliente corto la conexion
                }
            }).Start();
        }
    }

    //Archivo de la base, sin distinguir mayusculas
    private static string RutaBase(string nombre, bool debeExistir = true)
    {
        string ruta = Directory.GetFiles(_carpeta, "*.mdf").FirstOrDefault(r => string.Equals(Path.GetFileNameWithoutExtension(r), nombre, StringComparison.OrdinalIgnoreCase));
        if (ruta == null && debeExistir)
        {
            throw new Exception("Database '" + nombre + "' does not exist.");
        }
        return ruta;
    }

    private static SqliteConnection Abrir(string nombre)
    {
        SqliteConnection conn = new SqliteConnection("Data Source=" + RutaBase(nombre));
        conn.Open();
        return conn;
    }

    private static void Atender(TcpClient cliente)
    {
        using (cliente)
        {
            BinaryReader lector = new BinaryReader(cliente.GetStream());
            string baseDatos = null;
            while (true)
            {
                //Un mensaje puede venir en varios paquetes; el ultimo tiene el bit 0x01
                MemoryStream mensaje = new MemoryStream();
                byte[] cabecera;
                do
                {
                    cabecera = lector.ReadBytes(8);
                    if (cabecera.Length < 8)
                    {
                        return;
                    }
                    int largo = (cabecera[2] << 8 | cabecera[3]) - 8;
                    mensaje.Write(lector.ReadBytes(largo), 0, largo);
                } while ((cabecera[1] & 1) == 0);
                byte[] datos = mensaje.ToArray();
                MemoryStream respuesta = new MemoryStream();
                BinaryWriter w = new BinaryWriter(respuesta);
                try
                {
                    if (cabecera[0] == 0x12)
                    {
                        //PRELOGIN: version, y cifrado no soportado
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (cabecera[0] == 0x10)
                    {
                        // Only the database name is taken from the login, and the user and
                        // password are never checked, unlike SQL Server, which rejects wrong
                        // credentials.
                        baseDatos = Encoding.Unicode.GetString(datos, BitConverter.ToUInt16(datos, 68), 2 * BitConverter.ToUInt16(datos, 70));
                        RutaBase(baseDatos);
                        w.Write(new byte[] { 0xAD, 12, 0, 1, 0x74, 0, 0, 4, 1, (byte)'S', 0, 1, 0, 0, 0 });
                        Done(w, 0, 0);
                    }
                    else
                    {
                        int salto = BitConverter.ToInt32(datos, 0);
                        if (cabecera[0] == 0x0E)
                        {
                            //Inicio (5), confirmacion (7) o reversion (8) de una transaccion
                            int tipo = BitConverter.ToUInt16(datos, salto);
                            // Transaction requests are only acknowledged: no SQLite transaction is
                            // begun, committed or rolled back, so a rollback undoes nothing,
                            // unlike SQL Server.
                            w.Write(tipo == 5 ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 11, 0, (byte)(tipo == 7 ? 9 : 10), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
                        }
                        else
                        {
                            Lote(w, Encoding.Unicode.GetString(datos, salto, datos.Length - salto), baseDatos);
                        }
                        Done(w, 0, 0);
                    }
                }
                catch (Exception ex)
                {
                    respuesta.SetLength(0);
                    w.Write((byte)0xAA);
                    w.Write((ushort)(16 + 2 * ex.Message.Length));
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)ex.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(ex.Message));
                    w.Write(new byte[] { 1, (byte)'S', 0, 0, 0, 0, 0, 0 });
                    Done(w, 2, 0);
                }
                Enviar(cliente.GetStream(), respuesta.ToArray());
            }
        }
    }

    //La respuesta en paquetes de 4096 bytes a lo sumo
    private static void Enviar(Stream red, byte[] datos)
    {
        for (int pos = 0; pos == 0 || pos < datos.Length; pos += 4088)
        {
            int n = Math.Min(4088, datos.Length - pos);
            byte[] paquete = new byte[n + 8];
            paquete[0] = 4;
            paquete[1] = (byte)(pos + n == datos.Length ? 1 : 0);
            paquete[2] = (byte)((n + 8) >> 8);
            paquete[3] = (byte)(n + 8);
            Array.Copy(datos, pos, paquete, 8, n);
            red.Write(paquete, 0, paquete.Length);
        }
    }

    private static void Lote(BinaryWriter w, string sql, string baseDatos)
    {
        Match m;
        if ((m = Coincide(sql, @"DBCC\s+CHECKDB\s*\(\s*" + Texto)).Success)
        {
            //Cada problema es una fila, y el error que corte la revision; una base sana no da filas
            List<string> problemas = new List<string>();
            try
            {
                using (SqliteConnection conn = Abrir(m.Groups[1].Value.Replace("''", "'")))
                using (SqliteDataReader lector = new SqliteCommand("PRAGMA integrity_check", conn).ExecuteReader())
                {
                    while (lector.Read())
                    {
                        problemas.Add(lector.GetString(0).Replace("*** in database main ***\n", ""));
                    }
                }
            }
            catch (SqliteException ex)
            {
                problemas.Add(ex.Message);
            }
            // SQL Server's DBCC CHECKDB reports through informational and error messages, while
            // this stub answers with a result set of one Error column built from SQLite's
            // integrity_check.
            Resultado(w, new[] { "Error" }, problemas.Where(p => p != "ok").Select(p => new[] { p }).ToList());
        }
        else if ((m = Coincide(sql, @"ALTER\s+DATABASE\s+" + Nombre + @"\s+SET\s+EMERGENCY")).Success)
        {
            // SET EMERGENCY only checks that the database exists, and unlike SQL Server it changes
            // neither the database's state nor who may use it.
            RutaBase(m.Groups[1].Value.Replace("]]", "]"));
        }
        else if ((m = Coincide(sql, @"CREATE\s+DATABASE\s+" + Nombre)).Success)
        {
            string nombre = m.Groups[1].Value.Replace("]]", "]");
            if (RutaBase(nombre, false) != null)
            {
                throw new Exception("Database '" + nombre + "' already exists.");
            }
            File.WriteAllBytes(Path.Combine(_carpeta, nombre + ".mdf"), new byte[0]);
        }
        else if ((m = Coincide(sql, @"BACKUP\s+DATABASE\s+" + Nombre + @"\s+TO\s+DISK\s*=\s*" + Texto)).Success)
        {
            // BACKUP copies the SQLite file byte for byte to the given path instead of writing a
            // SQL Server backup set.
            File.Copy(RutaBase(m.Groups[1].Value.Replace("]]", "]")), m.Groups[2].Value.Replace("''", "'"), true);
        }
        else if (sql.Trim() != "")
        {
            //Una vista o un disparador abre su lote
            if ((m = Regex.Match(sql, @"\S[\s\S]*\b(CREATE\s+(VIEW|TRIGGER))\b", RegexOptions.IgnoreCase)).Success)
            {
                throw new Exception("'" + m.Groups[1].Value + "' must be the first statement in a query batch.");
            }
            // Any other batch runs as SQLite SQL, not T-SQL, so T-SQL-only syntax fails with
            // SQLite's message.
            using (SqliteConnection conn = Abrir(baseDatos))
            using (SqliteDataReader lector = new SqliteCommand(sql, conn).ExecuteReader())
            {
                do
                {
                    IEnumerable<int> columnas = Enumerable.Range(0, lector.FieldCount);
                    List<string[]> filas = new List<string[]>();
                    while (lector.Read())
                    {
                        filas.Add(columnas.Select(i => lector.IsDBNull(i) ? null : Convert.ToString(lector.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
                    }
                    if (lector.FieldCount > 0)
                    {
                        Resultado(w, columnas.Select(lector.GetName).ToArray(), filas);
                    }
                } while (lector.NextResult());
            }
        }
    }

    private static Match Coincide(string sql, string patron)
    {
        return Regex.Match(sql, @"^\s*" + patron, RegexOptions.IgnoreCase);
    }

    //Un resultado con todas sus columnas como NVARCHAR
    private static void Resultado(BinaryWriter w, string[] columnas, List<string[]> filas)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columnas.Length);
        foreach (string columna in columnas)
        {
            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)columna.Length });
            w.Write(Encoding.Unicode.GetBytes(columna));
        }
        foreach (string[] fila in filas)
        {
            w.Write((byte)0xD1);
            foreach (string valor in fila)
            {
                w.Write((ushort)(valor == null ? 0xFFFF : 2 * valor.Length));
                w.Write(Encoding.Unicode.GetBytes(valor ?? ""));
            }
        }
        Done(w, 0x11, filas.Count);
    }

    private static void Done(BinaryWriter w, int estado, long filas)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)estado);
        w.Write((ushort)0);
        w.Write(filas);
    }
}
