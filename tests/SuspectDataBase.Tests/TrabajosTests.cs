/*
 * Integration tests that run Reparacion against the TDS listener. Each test instance starts
 * ServidorSql under mono in a new temporary folder on a free loopback port, then kills it and
 * deletes the folder on Dispose. Helpers create a seeded Clientes table and compare query results
 * as DataSet XML. They also read and close the message boxes the repair shows from another thread.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace SuspectDataBase.Tests
{
    //Cada prueba con su propio servidor SQL de reemplazo
    public class TrabajosTests : IDisposable
    {
        private const string Consulta = "SELECT * FROM Clientes ORDER BY Id";

        private readonly string _carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _servidor;
        private readonly int _puerto;

        public TrabajosTests()
        {
            //WinForms arranca en este hilo
            new Form().Dispose();
            Directory.CreateDirectory(this._carpeta);
            // Binding to port 0 lets the operating system choose a free port, which is released at
            // once so the server process can listen on it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            this._puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The quotes keep a folder path with spaces as one argument, and ServidorSql.exe is
            // resolved against the working directory.
            this._servidor = Process.Start("mono", "ServidorSql.exe \"" + this._carpeta + "\" " + this._puerto);
            //El servidor crea master.mdf cuando ya escucha
            while (!File.Exists(Path.Combine(this._carpeta, "master.mdf")))
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            this._servidor.Kill();
            Directory.Delete(this._carpeta, true);
        }

        private Reparacion Nueva(string baseDatos)
        {
            // "host,port" is the SqlClient data source form, and the server's login requires
            // BaseDatos to name an existing database.
            return new Reparacion { Servidor = "localhost," + this._puerto, Usuario = "sa", BaseDatos = baseDatos };
        }

        //Crea la base con una tabla y algunas filas
        private void CrearBase(string baseDatos)
        {
            this.Nueva(baseDatos).CrearBaseDatos();
            // The apostrophe and the NULL make any copy or script keep both quote escaping and
            // null values.
            this.Filas(baseDatos, "CREATE TABLE Clientes (Id INTEGER, Nombre TEXT); INSERT INTO Clientes VALUES (1, 'DIEGO'), (2, 'O''Neil'), (3, NULL)");
        }

        private string Filas(string baseDatos, string sql)
        {
            DataSet ds = new DataSet();
            // Each call opens its own connection, and comparing GetXml strings checks column
            // names, row order and values together.
            new SqlDataAdapter(sql, this.Nueva(baseDatos).CrearCadenaConexion(baseDatos)).Fill(ds);
            return ds.GetXml();
        }

        //Texto del aviso de p_Exited, cerrado en su hilo
        private string Aviso()
        {
            // Polls at most 300 times at 100 ms, about 30 seconds, until a form has a handle,
            // since Invoke needs one.
            for (int i = 0; i < 300 && (Application.OpenForms.Count == 0 || !Application.OpenForms[0].IsHandleCreated); i++)
            {
                Thread.Sleep(100);
            }
            Form aviso = Application.OpenForms[0];
            aviso.Invoke(new Action(aviso.Close));
            // If the form type has no private msgbox_text field, GetField returns null and this
            // line throws.
            return (string)aviso.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aviso);
        }

        [Fact]
        public void DiagnosticoDeBaseSanaDanadaYDesconocida()
        {
            this.CrearBase("Diagnostico");
            Reparacion reparacion = this.Nueva("Diagnostico");
            Assert.Equal("No se encontro ningún problema con la base de datos indicada.", reparacion.VerDiagnostico());

            //Se dañan los punteros a las celdas de la pagina 2
            string ruta = Path.Combine(this._carpeta, "Diagnostico.mdf");
            byte[] bytes = File.ReadAllBytes(ruta);
            // With SQLite's 4096-byte pages, offset 4104 is 8 bytes into page 2, just past a leaf
            // page header.
            bytes[4104] = bytes[4105] = 0xFF;
            File.WriteAllBytes(ruta, bytes);
            // The expected text is Reparacion's prefix followed by the first integrity_check line,
            // whose database label the server removes.
            Assert.StartsWith("La razón de la perdida de la Base de Datos es la siguiente: \nOn tree page 2", reparacion.VerDiagnostico());

            // A SqlException escaping VerDiagnostico would fail this exact-type check.
            Assert.Throws<Exception>(() => this.Nueva("NoExiste").VerDiagnostico());
        }

        [Fact]
        public void RespaldoGuardaLasMismasFilas()
        {
            this.CrearBase("Respaldo");
            this.Nueva("Respaldo").RespaldarBaseDatos();

            // The backup is expected as Respaldo.bak in the test's base directory, and since the
            // server's BACKUP copies the file, placing it as Copia.mdf serves it as database
            // Copia.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Respaldo.bak"), Path.Combine(this._carpeta, "Copia.mdf"));
            Assert.Equal(this.Filas("Respaldo", Consulta), this.Filas("Copia", Consulta));
        }

        [Fact]
        public void ReparacionYRecuperacionDevuelvenLasMismasFilas()
        {
            this.CrearBase("Sospechosa");
            // The server accepts CREATE VIEW only at the start of a batch, so the view gets its
            // own call.
            this.Filas("Sospechosa", "CREATE VIEW Vista AS SELECT * FROM Clientes");
            Reparacion reparacion = this.Nueva("Sospechosa");
            reparacion.BaseDatosReparar = "Sospechosa";
            reparacion.RepararBaseDatosSospechosa("Recuperada", reparacion.BaseDatosReparar);
            Assert.EndsWith("Recuperada.sql", this.Aviso());
            reparacion.BaseDatos = "Recuperada";

            //Cierra el mensaje modal de la recuperacion
            Timer cierre = new Timer { Interval = 100 };
            cierre.Tick += (origen, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
            cierre.Start();
            reparacion.RecuperarBaseDatos();
            cierre.Stop();
            Assert.Equal(this.Filas("Sospechosa", Consulta), this.Filas("Recuperada", "SELECT * FROM Vista ORDER BY Id"));
        }

        [Fact]
        public void ReparacionDeBaseDesconocidaLanzaYDeIlegibleAvisa()
        {
            Reparacion reparacion = this.Nueva("Nueva");
            reparacion.BaseDatosReparar = "NoExiste";
            // An unknown source database is expected to surface as SqlException from the repair
            // call itself.
            Assert.Throws<SqlException>(() => reparacion.RepararBaseDatosSospechosa(reparacion.BaseDatos, reparacion.BaseDatosReparar));

            // The file exists, so its name is accepted, but SQLite cannot read it, and the failed
            // script is expected as a message box rather than an exception.
            File.WriteAllText(Path.Combine(this._carpeta, "Ilegible.mdf"), "dañada");
            reparacion.BaseDatosReparar = "Ilegible";
            reparacion.RepararBaseDatosSospechosa(reparacion.BaseDatos, reparacion.BaseDatosReparar);
            Assert.Equal("No se pudo crear el script.", this.Aviso());
        }
    }
}
