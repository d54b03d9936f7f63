/*
 * Tests of Reparacion.CrearCadenaConexion that need no server. They check the exact string built
 * from its properties and argument, and the Spanish message thrown for a blank server, database
 * name or user.
 */
using System;
using Xunit;

namespace SuspectDataBase.Tests
{
    public class CadenaConexionTests
    {
        [Fact]
        public void DatosCompletosDanCadenaConEsosValores()
        {
            // A null Contrasena is expected to appear as an empty Password= value, and the catalog
            // comes from the argument, not from BaseDatos.
            Reparacion reparacion = new Reparacion { Servidor = "localhost,1433", Usuario = "sa", Contrasena = null };
            Assert.Equal("Data Source=localhost,1433;Initial Catalog=Ventas;User ID=sa;Password=", reparacion.CrearCadenaConexion("Ventas"));
        }

        [Theory]
        [InlineData(" ", "Ventas", "sa", "Debe indicar el nombre del Servidor de Base de Datos.")]
        [InlineData("localhost", " ", "sa", "Debe indicar el Nombre de la Base de Datos.")]
        [InlineData("localhost", "Ventas", " ", "Debe indicar el Usuario de la Base de Datos.")]
        public void DatoEnBlancoLanzaMensajeDelCodigo(string servidor, string nombreBD, string usuario, string mensaje)
        {
            Reparacion reparacion = new Reparacion { Servidor = servidor, Usuario = usuario };
            // Assert.Throws needs the exact type Exception, so a derived exception such as
            // ArgumentException would fail these cases.
            Exception ex = Assert.Throws<Exception>(() => reparacion.CrearCadenaConexion(nombreBD));
            Assert.Equal(mensaje, ex.Message);
        }
    }
}
