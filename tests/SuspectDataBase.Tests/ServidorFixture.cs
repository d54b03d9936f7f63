using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SuspectDataBase.Tests
{
    //Arranca el servidor SQL de reemplazo en un puerto y una carpeta propios
    public class ServidorFixture : IDisposable
    {
        private readonly Process _proceso;
        private readonly int _puerto;

        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ServidorFixture()
        {
            Directory.CreateDirectory(this.Carpeta);
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            this._puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            this._proceso = Process.Start("mono", "ServidorSql.exe \"" + this.Carpeta + "\" " + this._puerto);
            while (!File.Exists(Path.Combine(this.Carpeta, "master.mdf")))
            {
                Thread.Sleep(100);
            }
        }

        public Reparacion Nueva(string baseDatos)
        {
            return new Reparacion { Servidor = "localhost," + this._puerto, Usuario = "sa", BaseDatos = baseDatos };
        }

        //Crea la base con dos tablas y algunas filas
        public void CrearBase(string baseDatos)
        {
            this.Nueva(baseDatos).CrearBaseDatos();
            this.Filas(baseDatos, "CREATE TABLE Clientes (Id INTEGER, Nombre TEXT); CREATE TABLE Pagos (Id INTEGER, Monto REAL);"
                + " INSERT INTO Clientes VALUES (1, 'DIEGO'), (2, 'O''Neil'), (3, NULL); INSERT INTO Pagos VALUES (1, 10.5), (2, 7)");
        }

        //Las filas de cada resultado del lote, con sus valores separados por |
        public string Filas(string baseDatos, string sql)
        {
            List<string> filas = new List<string>();
            using (SqlConnection conn = new SqlConnection(this.Nueva(baseDatos).CrearCadenaConexion(baseDatos)))
            {
                conn.Open();
                SqlDataReader lector = new SqlCommand(sql, conn).ExecuteReader();
                do
                {
                    while (lector.Read())
                    {
                        object[] valores = new object[lector.FieldCount];
                        lector.GetValues(valores);
                        filas.Add(string.Join("|", valores));
                    }
                } while (lector.NextResult());
            }
            return string.Join("\n", filas);
        }

        public void Dispose()
        {
            this._proceso.Kill();
            Directory.Delete(this.Carpeta, true);
        }
    }

    [CollectionDefinition("Servidor")]
    public class ServidorCollection : ICollectionFixture<ServidorFixture>
    {
    }
}
