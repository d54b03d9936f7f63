using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace SuspectDataBase.Tests
{
    [Collection("Servidor")]
    public class TrabajosTests
    {
        private const string Consulta = "SELECT * FROM Clientes ORDER BY Id; SELECT * FROM Pagos ORDER BY Id";

        private readonly ServidorFixture _servidor;

        public TrabajosTests(ServidorFixture servidor)
        {
            this._servidor = servidor;
        }

        [Fact]
        public void DiagnosticoDeBaseSanaDanadaYDesconocida()
        {
            this._servidor.CrearBase("Diagnostico");
            Reparacion reparacion = this._servidor.Nueva("Diagnostico");
            Assert.Equal("No se encontro ningún problema con la base de datos indicada.", reparacion.VerDiagnostico());

            //Se dañan los punteros a las celdas de la pagina 2
            using (FileStream archivo = File.OpenWrite(Path.Combine(this._servidor.Carpeta, "Diagnostico.mdf")))
            {
                archivo.Seek(4104, SeekOrigin.Begin);
                archivo.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 8);
            }
            Assert.StartsWith("La razón de la perdida de la Base de Datos es la siguiente: \nOn tree page 2", reparacion.VerDiagnostico());

            Exception ex = Assert.Throws<Exception>(() => this._servidor.Nueva("NoExiste").VerDiagnostico());
            Assert.StartsWith("Database 'NoExiste' does not exist.", ex.Message);
        }

        [Fact]
        public void RespaldoGuardaLasMismasFilas()
        {
            this._servidor.CrearBase("Respaldo");
            this._servidor.Nueva("Respaldo").RespaldarBaseDatos();

            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Respaldo.bak"), Path.Combine(this._servidor.Carpeta, "Copia.mdf"));
            Assert.Equal(this._servidor.Filas("Respaldo", Consulta), this._servidor.Filas("Copia", Consulta));
        }

        [Fact]
        public void EstadoDeEmergenciaDeBaseDesconocidaLanza()
        {
            Reparacion reparacion = this._servidor.Nueva("master");
            reparacion.BaseDatosReparar = "NoExiste";
            Assert.Throws<SqlException>(() => reparacion.CambiarEstadoBaseDatos());
        }
    }
}
