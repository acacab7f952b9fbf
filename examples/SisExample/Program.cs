using System;
using System.Configuration;
using System.Data;
using System.Linq;
using Garbetra.SIS.ReglasNegocio;
using Garbetra.SIS.ReglasNegocio.Model;

namespace SisExample
{
    // Calls a few jobs of the Garbetra SIS business rules as the security agent of a client does.
    // The jobs that need the SQL Server of App.config or WMI end in their own error path, which is printed.
    public static class Program
    {
        public static void Main()
        {
            var cliente = new RegistroClienteCentralModel
            {
                Nombre = "Garbetra S.A.",
                IdTributario = "900123456",
                Licencia = new LicenciaModel { IdLicencia = Guid.NewGuid() }
            };
            var control = new ControlSeguridad(ConfigurationManager.ConnectionStrings["GarbetraEnterprise"].ConnectionString, cliente);

            // The notice of the agent's run, as the log entries sent to the central server.
            foreach (var bitacora in control.EnvioNotificacionEjecucionAgenteSIS(cliente))
            {
                Console.WriteLine("Bitacora: {0} {1} {2} {3} licencia {4}", bitacora.Nit, bitacora.Cliente, bitacora.Modulo, bitacora.CodigoMensajeAlerta, bitacora.IdLicencia);
            }

            // A table of the local log turned into XML.
            var tabla = new DataTable("bitacora");
            tabla.Columns.Add("Idbitacorarenting", typeof(int));
            tabla.Columns.Add("Modulo", typeof(string));
            tabla.Rows.Add(1, "Nomina");
            Console.WriteLine(control.ConvertirDatatableToXML(tabla));

            // The SQL that the model of GarbetraSISDBEntities makes for a query on the licences of a client.
            using (var entidades = new GarbetraSISDBEntities())
            {
                Console.WriteLine(entidades.Licencias.Where(l => l.RegistroCliente.idTributario == cliente.IdTributario).Select(l => l.NumeroLicencia));
            }

            Intentar("LicenciaModel.ConsultarXCliente", () => LicenciaModel.ConsultarXCliente(Guid.NewGuid(), 1));
            Intentar("ControlSeguridad.ObtenerNitRegistroLocal", () => control.ObtenerNitRegistroLocal());
            Intentar("ControlSeguridad.ObtenerCodigoIdentificacionPLUS", () => control.ObtenerCodigoIdentificacionPLUS());

            Utilidades.EscribirArchivoSeguimiento("SisExample terminado");
            // Utilidades appends a Windows path to the program's folder: on Linux that names a folder beside it.
            Console.WriteLine("Seguimiento escrito en la carpeta " + System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location) + @"\SeguimientoGarbetraSIS\");
        }

        private static void Intentar(string trabajo, Func<object> llamada)
        {
            try
            {
                Console.WriteLine(trabajo + ": " + llamada());
            }
            catch (Exception ex)
            {
                Console.WriteLine(trabajo + " termino en error: " + ex.Message.Split('\n')[0].Trim());
            }
        }
    }
}
