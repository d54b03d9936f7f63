/*
 * Command-line front end for Reparacion. The first argument picks one operation, and the next four
 * fill the server, user, password and database. Any exception raised inside the switch is printed
 * by its message only.
 */
using System;
using SuspectDataBase;

//Hace de vista: Ejemplo ACCION SERVIDOR USUARIO CONTRASENA BASEDATOS [SOSPECHOSA]
public static class Ejemplo
{
    public static void Main(string[] args)
    {
        // Arguments 1 to 4 are read before the try, so fewer than five arguments raises an
        // exception that the catch below never sees.
        Reparacion reparacion = new Reparacion { Servidor = args[1], Usuario = args[2], Contrasena = args[3], BaseDatos = args[4] };
        try
        {
            // An action that matches no case does nothing, and the program ends without output.
            switch (args[0])
            {
                case "diagnosticar":
                    Console.WriteLine(reparacion.VerDiagnostico());
                    break;
                case "reparar":
                    // Only "reparar" reads a sixth argument, the suspect database to script, while
                    // BaseDatos names the target.
                    reparacion.BaseDatosReparar = args[5];
                    reparacion.RepararBaseDatosSospechosa(reparacion.BaseDatos, reparacion.BaseDatosReparar);
                    // Waits for Enter before the program ends.
                    Console.ReadLine();
                    break;
                case "recuperar":
                    reparacion.RecuperarBaseDatos();
                    break;
                case "respaldar":
                    reparacion.RespaldarBaseDatos();
                    break;
                case "servidores":
                    Console.WriteLine(string.Join("\n", reparacion.ObtenerServidores()));
                    break;
                case "conexion":
                    Console.WriteLine(reparacion.CrearCadenaConexion(reparacion.BaseDatos));
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
}
