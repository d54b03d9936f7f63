/*
 * Repairs a SQL Server database through SQL commands and an external scripting tool. The caller
 * fills the server, login and database properties, and each database call builds its connection
 * string from them through CrearCadenaConexion, mostly against master. The repair path starts with
 * RepararBaseDatosSospechosa, which puts the damaged database into emergency state and starts the
 * tool to write its schema and data as a .sql file in the program folder. RecuperarBaseDatos later
 * creates a new database and runs that file batch by batch. Diagnosis, full backup and listing
 * network servers are separate single calls, and results reach the user through message boxes or
 * returned text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Data.Sql;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SuspectDataBase
{   //class INTERMEDIO ENTRE LA VISTA Y LA BASE DE DATOS
    /// <summary>
    /// Holds settings that callers set before any operation; each method opens and closes its own
    /// connection, so no connection is kept between calls.
    /// </summary>
    public class Reparacion
    {
        /// <summary>
        /// Servidor, Usuario and Contrasena feed every connection string; BaseDatos names the
        /// database that is checked, created, restored or backed up, and BaseDatosReparar names the
        /// one switched to emergency.
        /// </summary>
        private string _servidor;
        private string _usuario;
        private string _contrasena;
        private string _baseDatos;
        private string _baseDatosReparar;
        private string _rutaMdf;
        private string _rutaSql;

        public string Servidor { get { return _servidor; } set { _servidor = value; } }
        public string Usuario { get { return _usuario; } set { _usuario = value; } }
        public string Contrasena { get { return _contrasena; } set { _contrasena = value; } }
        public string BaseDatos { get { return _baseDatos; } set { _baseDatos = value; } }
        public string BaseDatosReparar { get { return _baseDatosReparar; } set { _baseDatosReparar = value; } }
        public string RutaSql { get { return _rutaSql; } set { _rutaSql = value; } }
        public string RutaMdf { get { return _rutaMdf; } set { _rutaMdf = value; } }

        //Nombre de objeto SQL entre corchetes
        private static string CitarNombre(string nombre)
        {
            // Doubles any closing bracket so the name stays one identifier, e.g. a]b becomes
            // [a]]b]; null gives [].
            return "[" + (nombre ?? "").Replace("]", "]]") + "]";
        }

        //Texto para literal SQL entre comillas simples
        private static string CitarTexto(string texto)
        {
            // Doubles single quotes but adds no outer quotes, which the caller writes, e.g. O'Neil
            // becomes O''Neil.
            return (texto ?? "").Replace("'", "''");
        }

        //Valor para argumento de linea de comandos entre comillas dobles
        private static string CitarArgumento(string valor)
        {
            // Removes double quotes instead of escaping them, so a value can't end its own
            // quoting, e.g. my"db becomes "mydb".
            return "\"" + (valor ?? "").Replace("\"", "") + "\"";
        }

        public string VerDiagnostico()
        {
            // NO_INFOMSGS suppresses informational output so only errors remain.
            string query = "DBCC CHECKDB ('" + CitarTexto(this.BaseDatos) + "') WITH NO_INFOMSGS, ALL_ERRORMSGS";

            using (SqlConnection conn = new SqlConnection(CrearCadenaConexion("Master")))
            {

                conn.Open();


                SqlTransaction transaccion = conn.BeginTransaction();


                SqlCommand comand = conn.CreateCommand();
                comand.Connection = conn;
                comand.CommandType = CommandType.Text;
                // CommandTimeout counts seconds; 900000 is about ten days.
                comand.CommandTimeout = 900000;
                comand.CommandText = query;
                comand.Transaction = transaccion;

                try
                {
                    // ExecuteScalar gives the first column of the first row, or null when no rows
                    // come back; a non-null value is reported as the cause.
                    object resultado = comand.ExecuteScalar();
                    if (resultado != null)
                    {
                        return "La razón de la perdida de la Base de Datos es la siguiente: \n" + resultado.ToString();

                    }
                    else
                    {
                        return "No se encontro ningún problema con la base de datos indicada.";
                    }
                }
                catch (Exception ex)
                {
                    // The failure is rolled back and rethrown as a plain Exception carrying only
                    // the message, so the SqlException type and error numbers don't reach the
                    // caller.
                    transaccion.Rollback();
                    throw new Exception(ex.Message);
                }
            }
        }


        public void CambiarEstadoBaseDatos()
        {
            // Targets the BaseDatosReparar property, not BaseDatos; EMERGENCY gives read-only
            // access to a suspect database so it can still be scripted.
            string query = "ALTER DATABASE " + CitarNombre(this.BaseDatosReparar) + " SET EMERGENCY;";

            SqlConnection conn = new SqlConnection(CrearCadenaConexion("Master"));
            conn.Open();


            SqlCommand comand = conn.CreateCommand();
            comand.Connection = conn;
            comand.CommandType = CommandType.Text;
            comand.CommandTimeout = 900000;
            comand.CommandText = query;

            try
            {
                comand.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
            }
        }

        private string LeerArchivo(string ruta)
        {
            // A missing file yields an empty string rather than an error.
            if (File.Exists(ruta))
            {
                return File.ReadAllText(ruta);
            }
            else
            {
                return "";
            }
        }

        public void CrearBaseDatos()
        {
            // Creates BaseDatos with server defaults; CREATE DATABASE fails if the name already
            // exists, and that SqlException reaches the caller.
            string query = " CREATE DATABASE " + CitarNombre(BaseDatos) + " \n";

            SqlConnection conn = new SqlConnection(CrearCadenaConexion("Master"));
            conn.Open();

            SqlCommand comand = conn.CreateCommand();
            comand.Connection = conn;
            comand.CommandType = CommandType.Text;
            comand.CommandTimeout = 999999999;
            comand.CommandText = query;

            try
            {
                comand.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Rebuilds BaseDatos from &lt;program folder&gt;&lt;BaseDatos&gt;.sql, which is the file
        /// RepararBaseDatosSospechosa writes when nombreBDNueva equals BaseDatos; that file exists
        /// only after the tool has exited.
        /// </summary>
        public void RecuperarBaseDatos()
        {

            //Reset para Limpiar conexiones activas
            SqlConnection.ClearAllPools();

            //Archivo .SQL de Repaldo de la Base de Datos.
            string query = LeerArchivo(this.ObtenerRutaSistema() + this._baseDatos + ".sql");

            //Separar en lotes por los comandos GO.
            string[] lotes = Regex.Split(query, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline);
   
            //Crear BD
            CrearBaseDatos();
            DataSet ds;
            //Ejecutar Comando Script
            try
            {
                // Opening and closing once checks that the new database accepts the login before
                // any batch runs.
                SqlConnection conn = new SqlConnection(this.CrearCadenaConexion(this.BaseDatos));
                conn.Open();
                conn.Close();

                ds = new DataSet();
                // GO is not SQL, so each piece runs as its own command through its own adapter and
                // connection; a GO counts only when alone on its line, with optional spaces or
                // tabs. For example, CREATE TABLE T(a int), a GO line, then INSERT T VALUES(1)
                // gives two batches.
                foreach (string lote in lotes)
                {
                    SqlDataAdapter Adap = new SqlDataAdapter(lote, this.CrearCadenaConexion(this.BaseDatos));
                    Adap.Fill(ds);
                }

                MessageBox.Show("La base de datos se reparó.", "Resultado de diagnóstico.", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A failing batch stops the remaining ones and surfaces with only its message.
                throw new Exception(ex.Message);
            }
        }


        public string ObtenerRutaSistema()
        {
            // Script paths and the scripting tool are resolved from the running program's base
            // directory.
            return AppDomain.CurrentDomain.BaseDirectory + @"\";
        }

        /// <summary>
        /// Returns as soon as the tool process starts; p_Exited reports the outcome later. The
        /// emergency state applies to the BaseDatosReparar property, while the script is taken from
        /// nombreBdReparar.
        /// </summary>
        public void RepararBaseDatosSospechosa(string nombreBDNueva, string nombreBdReparar)
        {
            try
            {
                //Cambiar estado a Emergencia para Sacrficar la base de datos antes de proceder.
                this.CambiarEstadoBaseDatos();
                
                // Kept on the instance so p_Exited can show the path after the process ends.
                this.RutaSql = this.ObtenerRutaSistema() + nombreBDNueva + ".sql";
                //Eliminar Ultimo Script si existe.
                if (File.Exists(this.RutaSql))
                {
                    // Deleting first means a script found after exit comes from this run.
                    File.Delete(this.RutaSql);
                }

                //Argumento de Comando SQLPubWiz
                string arg = "script -d " + CitarArgumento(nombreBdReparar) + " -S " + CitarArgumento(this.Servidor) + " " + CitarArgumento(this.RutaSql);

                //Proceso que ejecuta el comando.
                Process p = new Process();
                // Exited is raised only when EnableRaisingEvents is true, so it is set before
                // Start.
                p.EnableRaisingEvents = true;
                p.StartInfo.FileName = this.ObtenerRutaSistema() + @"SqlPublish\SqlPubWiz.exe";
                p.StartInfo.Arguments = arg;
                p.StartInfo.CreateNoWindow = true;
                p.Exited += new EventHandler(this.p_Exited);
                p.Start();
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs when the tool ends, on a thread-pool thread unless a synchronizing object is set;
        /// exit code 0 is treated as success and any other code as failure, and the process is
        /// disposed only after its exit code has been read.
        /// </summary>
        private void p_Exited(object sender, EventArgs e)
        {
            try
            {
                Process p = (Process)sender;
                MessageBox.Show(p.ExitCode != 0 ? "No se pudo crear el script." : "Se creó un script con los datos en la siguiente ruta: " + this.RutaSql, "Resultado de diagnóstico.", MessageBoxButtons.OK, p.ExitCode != 0 ? MessageBoxIcon.Error : MessageBoxIcon.Information);
                p.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string CrearCadenaConexion(string nombreBD)
        {
            // Servidor, nombreBD and Usuario must be non-blank; each blank one fails with its own
            // message before any connection is tried.
            if (this.Servidor.Trim() == "")
            {
                throw new Exception("Debe indicar el nombre del Servidor de Base de Datos.");
            }
            if (nombreBD.Trim() == "")
            {
                throw new Exception("Debe indicar el Nombre de la Base de Datos.");
            }
            if (this.Usuario.Trim() == "")
            {
                throw new Exception("Debe indicar el Usuario de la Base de Datos.");
            }
            // Uses SQL Server authentication with Usuario and Contrasena; a null password becomes
            // empty.
            SqlConnectionStringBuilder cadena = new SqlConnectionStringBuilder();
            cadena.DataSource = this.Servidor;
            cadena.InitialCatalog = nombreBD;
            cadena.UserID = this.Usuario;
            cadena.Password = this.Contrasena ?? "";
            return cadena.ConnectionString;
        }

        //Hace un respaldo completo de la Base de Datos seleccionada
        public void RespaldarBaseDatos()
        {
            using (SqlConnection conect = new SqlConnection(this.CrearCadenaConexion("Master")))
            {
                // The .bak path is resolved by the server on its own file system; INIT overwrites
                // earlier backup sets in that file, and STATS=10 reports progress every 10
                // percent.
                SqlCommand comand = new SqlCommand(@"BACKUP DATABASE " + CitarNombre(this.BaseDatos) + " TO DISK='" + CitarTexto(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.BaseDatos + ".bak")) + @"' WITH INIT,STATS=10", conect);
                comand.Connection.Open();
                comand.CommandTimeout = 900000;
                comand.ExecuteNonQuery();
                comand.Connection.Close();
                comand.Dispose();
            }
        }

        /// <summary>
        /// Lists SQL Server instances that answer the network enumeration, sorted by name.
        /// </summary>
        public IList<string> ObtenerServidores()
        {
            SqlDataSourceEnumerator ds = SqlDataSourceEnumerator.Instance;
            DataTable dt = ds.GetDataSources();
            IList<string> servers = new List<string>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string name = "";
                // An empty InstanceName means the default instance, named by server alone;
                // otherwise, e.g., PC1 with SQLEXPRESS gives PC1\SQLEXPRESS.
                if (dt.Rows[i]["InstanceName"].ToString().Length > 0)
                {
                    name = dt.Rows[i]["ServerName"].ToString() + "\\" + dt.Rows[i]["InstanceName"].ToString();
                }
                else
                {
                    name = dt.Rows[i]["ServerName"].ToString();
                }
                servers.Add(name);
            }

            return servers.OrderBy(x => x).ToList();
        }
    }
}
