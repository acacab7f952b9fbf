using System;
using System.Data;
using System.IO;
using Garbetra.SIS.ReglasNegocio;
using Garbetra.SIS.ReglasNegocio.Model;
using Xunit;

namespace Tests.Sis
{
    [Collection("Sis")]
    public class ControlSeguridadTests : SeguimientoTest
    {
        [Fact]
        public void ConvertirDatatableToXML_DaLasFilasDeLaTabla()
        {
            var tabla = new DataTable("bitacora");
            tabla.Columns.Add("Idbitacorarenting", typeof(int));
            tabla.Columns.Add("Modulo", typeof(string));
            tabla.Rows.Add(7, "Nomina & <Pagos>");
            tabla.Rows.Add(8, "Contabilidad");

            string xml = new ControlSeguridad().ConvertirDatatableToXML(tabla);

            Assert.Contains("<bitacora>", xml);
            Assert.Contains("Nomina &amp; &lt;Pagos&gt;", xml);
            var leido = new DataSet();
            leido.ReadXml(new StringReader(xml));
            DataTable filas = leido.Tables["bitacora"];
            Assert.Equal(2, filas.Rows.Count);
            Assert.Equal("7", filas.Rows[0]["Idbitacorarenting"]);
            Assert.Equal("Nomina & <Pagos>", filas.Rows[0]["Modulo"]);
            Assert.Equal("Contabilidad", filas.Rows[1]["Modulo"]);
        }

        [Fact]
        public void EnvioNotificacionEjecucionAgenteSIS_DaUnaBitacoraDelAgente()
        {
            var licencia = new LicenciaModel { IdLicencia = Guid.NewGuid() };
            var cliente = new RegistroClienteCentralModel { Nombre = "Garbetra S.A.", IdTributario = "900123456", Licencia = licencia };
            var control = new ControlSeguridad();

            var conLicencia = Assert.Single(control.EnvioNotificacionEjecucionAgenteSIS(cliente));
            Assert.Equal("Garbetra S.A.", conLicencia.Cliente);
            Assert.Equal("900123456", conLicencia.Nit);
            Assert.Equal("AgenteSIS", conLicencia.Empresa);
            Assert.Equal("EjecucionAGENTESIS", conLicencia.Modulo);
            Assert.Equal("90000", conLicencia.CodigoMensajeAlerta);
            Assert.Equal(2, conLicencia.TipoBitacora);
            Assert.Equal(1, conLicencia.ID);
            Assert.Equal(0, conLicencia.IDAnterior);
            Assert.Equal(licencia.IdLicencia.ToString(), conLicencia.IdLicencia);

            cliente.Licencia = null;
            var sinLicencia = Assert.Single(control.EnvioNotificacionEjecucionAgenteSIS(cliente));
            Assert.Equal("Sin licencia Asignada", sinLicencia.IdLicencia);
        }

        [Fact]
        public void ObtenerCodigoIdentificacion_SinWMI_TerminaEnSuError()
        {
            // WMI is not there (System.Management is not implemented on Mono): the code logs and rethrows.
            var error = Assert.ThrowsAny<Exception>(() => new ControlSeguridad().ObtenerCodigoIdentificacion());

            Assert.Contains("Genero error metodo ObtenerCodigoIdentificacion " , LeerLog());
            Assert.Contains(error.Message, LeerLog());
        }

        [Fact]
        public void ObtenerNitRegistroLocal_SinServidor_TerminaEnElErrorDeAccesoSQL()
        {
            var control = new ControlSeguridad("Data Source=127.0.0.1;Initial Catalog=GarbetraEnterprise;Integrated Security=True;Connect Timeout=5");

            var error = Assert.Throws<Exception>(() => control.ObtenerNitRegistroLocal());

            Assert.NotEmpty(error.Message);
            string log = LeerLog();
            Assert.Contains("Buscar nit en tabla de registro: ", log);
            Assert.DoesNotContain("Extrajo nit", log);
        }
    }
}
