using System;
using System.Linq;
using Garbetra.SIS.ReglasNegocio;
using Garbetra.SIS.ReglasNegocio.Model;
using Xunit;

namespace Tests.Sis
{
    [Collection("Sis")]
    public class ModeloTests : SeguimientoTest
    {
        [Theory]
        [InlineData("Ciudads", "Ciudad")]
        [InlineData("ContactoClientes", "ContactoCliente")]
        [InlineData("IdentificacionLicencias", "IdentificacionLicencia")]
        [InlineData("Licencias", "Licencia")]
        [InlineData("Moduloes", "Modulo")]
        [InlineData("ModuloLicencias", "ModuloLicencia")]
        [InlineData("Pais", "Pais")]
        [InlineData("RegistroClienteServers", "RegistroCliente")]
        [InlineData("TipoDocumentoes", "TipoDocumento")]
        [InlineData("TipoLicencias", "TipoLicencia")]
        [InlineData("UsoLicencias", "UsoLicencia")]
        [InlineData("Versions", "Version")]
        [InlineData("CondicionLicencias", "CondicionLicencia")]
        [InlineData("Grupoes", "Grupo")]
        [InlineData("GrupoOpcionMenus", "GrupoOpcionMenu")]
        [InlineData("OpcionMenus", "OpcionMenu")]
        [InlineData("UsuarioGrupoes", "UsuarioGrupo")]
        [InlineData("ConfiguracionGlobals", "ConfiguracionGlobal")]
        [InlineData("ReglasValidacions", "ReglasValidacion")]
        [InlineData("TipoLicenciaReglasValidacions", "TipoLicenciaReglasValidacion")]
        [InlineData("Usuarios", "Usuario")]
        [InlineData("RegistroBitacoras", "RegistroBitacora")]
        [InlineData("RegistroDetalleBitacoras", "RegistroDetalleBitacora")]
        [InlineData("SemillaEstructuraSIS", "SemillaEstructuraSIS")]
        [InlineData("AdjuntoLicencias", "AdjuntoLicencia")]
        [InlineData("EjecutivoVentas", "EjecutivoVenta")]
        [InlineData("ContactoRegistroClientes", "ContactoRegistroCliente")]
        [InlineData("Cuotas", "Cuota")]
        [InlineData("Negociacions", "Negociacion")]
        [InlineData("AdicionModuloes", "AdicionModulo")]
        public void ConsultaDeCadaConjunto_LeeSuTabla(string conjunto, string tabla)
        {
            using (var contexto = new GarbetraSISDBEntities())
            {
                var consulta = (IQueryable<object>)typeof(GarbetraSISDBEntities).GetProperty(conjunto).GetValue(contexto);

                string sql = consulta.Take(1).ToString();

                Assert.Contains("FROM [dbo].[" + tabla + "] AS [", sql);
            }
        }

        [Fact]
        public void Navegaciones_UnenPorSusLlavesForaneas()
        {
            using (var contexto = new GarbetraSISDBEntities())
            {
                string sql = contexto.CondicionLicencias
                    .Where(c => c.Licencia.RegistroCliente.Ciudad.Pai1.Nombre == "Colombia")
                    .Select(c => new { c.NumeroContrato, Aprueba = c.Usuario1.Nombre, Modulos = c.ModuloLicencias.Count() })
                    .ToString();

                Assert.Contains("[dbo].[Licencia] AS [Extent2] ON [Extent1].[idLicencia] = [Extent2].[idLicencia]", sql);
                Assert.Contains("[dbo].[RegistroCliente] AS [Extent3] ON [Extent2].[idCliente] = [Extent3].[idRegistroCliente]", sql);
                Assert.Contains("[dbo].[Ciudad] AS [Extent4] ON [Extent3].[idCiudad] = [Extent4].[idCiudad]", sql);
                Assert.Contains("[dbo].[Pais] AS [Extent5] ON [Extent4].[IdPais] = [Extent5].[idPais]", sql);
                Assert.Contains("LEFT OUTER JOIN [dbo].[Usuario] AS [Extent6] ON [Extent1].[idQuienAprueba] = [Extent6].[idUsuario]", sql);
                Assert.Contains("WHERE [Extent1].[idCondicionLicencia] = [Extent7].[idCondicionLicencia]", sql);
            }
        }

        [Fact]
        public void ConsultarCiudad_SinServidor_TerminaEnSuError()
        {
            var error = Assert.Throws<Exception>(() => CiudadModel.Consultar(Guid.NewGuid()));

            string log = LeerLog();
            Assert.Contains("Genero error metodo consultar de CiudadModel ", log);
            Assert.Contains(error.Message, log);
        }

        [Fact]
        public void ConsultarXCiudad_SinServidor_TerminaEnElErrorDeAccesoSQL()
        {
            // AccesoSQL takes the store connection out of the entity connection string of App.config.
            var error = Assert.Throws<Exception>(() => CiudadModel.ConsultarXCiudad(Guid.NewGuid()));

            Assert.NotEmpty(error.Message);
        }
    }
}
