/*
 * Holds a user with name, email, password bytes, Celuar and a nullable active flag. It reaches the
 * rows that reference the user: identification approvals, licenses, module licenses and group
 * memberships.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Usuario
    {
        public Usuario()
        {
            this.IdentificacionLicencias = new HashSet<IdentificacionLicencia>();
            this.Licencias = new HashSet<Licencia>();
            this.ModuloLicencias = new HashSet<ModuloLicencia>();
            this.UsuarioGrupoes = new HashSet<UsuarioGrupo>();
            this.CondicionLicencias = new HashSet<CondicionLicencia>();
            this.CondicionLicencias1 = new HashSet<CondicionLicencia>();
        }
    
        public System.Guid idUsuario { get; set; }
        public string Nombre { get; set; }
        public string eMail { get; set; }
        /// <summary>
        /// Stored as raw bytes rather than text.
        /// </summary>
        public byte[] password { get; set; }
        public string Celuar { get; set; }
        public Nullable<bool> Activo { get; set; }
    
        public virtual ICollection<IdentificacionLicencia> IdentificacionLicencias { get; set; }
        public virtual ICollection<Licencia> Licencias { get; set; }
        public virtual ICollection<ModuloLicencia> ModuloLicencias { get; set; }
        public virtual ICollection<UsuarioGrupo> UsuarioGrupoes { get; set; }
        public virtual ICollection<CondicionLicencia> CondicionLicencias { get; set; }
        /// <summary>
        /// These are two separate CondicionLicencia collections, so the user takes part in two
        /// distinct relationships with that entity, and they are not interchangeable.
        /// </summary>
        public virtual ICollection<CondicionLicencia> CondicionLicencias1 { get; set; }
    }
}
