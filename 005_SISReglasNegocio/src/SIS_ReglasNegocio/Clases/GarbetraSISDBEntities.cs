/*
 * Is the Entity Framework context the business layer uses to reach the database: each DbSet
 * exposes one entity type for queries, adds and removes, which SaveChanges commits. The
 * constructor and OnModelCreating together make the model come from the mapping named in the
 * connection string rather than from these classes.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Garbetra.SIS.ReglasNegocio
{
    using System;
    
    public class GarbetraSISDBEntities : DbContext
    {
        /// <summary>
        /// The name= form makes Entity Framework read the connection string called
        /// GarbetraSISDBEntities from the application configuration, and it fails if that entry is
        /// absent.
        /// </summary>
        public GarbetraSISDBEntities()
            : base("name=GarbetraSISDBEntities")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entity Framework calls this only when it would build a Code First model, so throwing
            // here stops the context from running against a connection string that carries no
            // mapping metadata.
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// Other code queries these property names, such as AdicionModuloes, so renaming any of
        /// them breaks those callers.
        /// </summary>
        public DbSet<Ciudad> Ciudads { get; set; }
        public DbSet<ContactoCliente> ContactoClientes { get; set; }
        public DbSet<IdentificacionLicencia> IdentificacionLicencias { get; set; }
        public DbSet<Licencia> Licencias { get; set; }
        public DbSet<Modulo> Moduloes { get; set; }
        public DbSet<ModuloLicencia> ModuloLicencias { get; set; }
        public DbSet<Pai> Pais { get; set; }
        public DbSet<RegistroClienteServer> RegistroClienteServers { get; set; }
        public DbSet<TipoDocumento> TipoDocumentoes { get; set; }
        public DbSet<TipoLicencia> TipoLicencias { get; set; }
        public DbSet<UsoLicencia> UsoLicencias { get; set; }
        /// <summary>
        /// Qualified so the set holds this namespace's Version type, not System.Version.
        /// </summary>
        public DbSet<Garbetra.SIS.ReglasNegocio.Version> Versions { get; set; }
        public DbSet<CondicionLicencia> CondicionLicencias { get; set; }
        public DbSet<Grupo> Grupoes { get; set; }
        public DbSet<GrupoOpcionMenu> GrupoOpcionMenus { get; set; }
        public DbSet<OpcionMenu> OpcionMenus { get; set; }
        public DbSet<UsuarioGrupo> UsuarioGrupoes { get; set; }
        public DbSet<ConfiguracionGlobal> ConfiguracionGlobals { get; set; }
        public DbSet<ReglasValidacion> ReglasValidacions { get; set; }
        public DbSet<TipoLicenciaReglasValidacion> TipoLicenciaReglasValidacions { get; set; }
        public DbSet<Usuario> Usuarios { get; set; }
        public DbSet<RegistroBitacora> RegistroBitacoras { get; set; }
        public DbSet<RegistroDetalleBitacora> RegistroDetalleBitacoras { get; set; }
        public DbSet<SemillaEstructuraSI> SemillaEstructuraSIS { get; set; }
        public DbSet<AdjuntoLicencia> AdjuntoLicencias { get; set; }
        public DbSet<EjecutivoVenta> EjecutivoVentas { get; set; }
        public DbSet<ContactoRegistroCliente> ContactoRegistroClientes { get; set; }
        public DbSet<Cuota> Cuotas { get; set; }
        public DbSet<Negociacion> Negociacions { get; set; }
        public DbSet<AdicionModulo> AdicionModuloes { get; set; }
    }
}
