using System;
using System.Data.SqlClient;
using Xunit;

namespace SuspectDataBase.Tests
{
    public class CadenaConexionTests
    {
        [Fact]
        public void DatosCompletosDanCadenaConEsosValores()
        {
            Reparacion reparacion = new Reparacion { Servidor = "localhost,1433", Usuario = "sa", Contrasena = null };
            SqlConnectionStringBuilder cadena = new SqlConnectionStringBuilder(reparacion.CrearCadenaConexion("Ventas"));
            Assert.Equal("localhost,1433", cadena.DataSource);
            Assert.Equal("Ventas", cadena.InitialCatalog);
            Assert.Equal("sa", cadena.UserID);
            Assert.Equal("", cadena.Password);
        }

        [Theory]
        [InlineData(" ", "Ventas", "sa", "Debe indicar el nombre del Servidor de Base de Datos.")]
        [InlineData("localhost", " ", "sa", "Debe indicar el Nombre de la Base de Datos.")]
        [InlineData("localhost", "Ventas", " ", "Debe indicar el Usuario de la Base de Datos.")]
        public void DatoEnBlancoLanzaMensajeDelCodigo(string servidor, string nombreBD, string usuario, string mensaje)
        {
            Reparacion reparacion = new Reparacion { Servidor = servidor, Usuario = usuario };
            Exception ex = Assert.Throws<Exception>(() => reparacion.CrearCadenaConexion(nombreBD));
            Assert.Equal(mensaje, ex.Message);
        }
    }
}
