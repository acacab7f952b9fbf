/*
 * Grants one Modulo under a CondicionLicencia, with a user count, license value, active and
 * approved flags and the creating user. The license, negotiation and discount are optional.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class ModuloLicencia 
    {
        public ModuloLicencia()
        {
            this.AdicionModuloes = new HashSet<AdicionModulo>();
        }
    
        public System.Guid idModuloLicencia { get; set; }
        public System.Guid idCondicionLicencia { get; set; }
        public System.Guid idModulo { get; set; }
        public int NumeroUsuario { get; set; }
        public decimal ValorLicencia { get; set; }
        public System.Guid idUsuario { get; set; }
        public Nullable<System.Guid> idLicencia { get; set; }
        public bool Activo { get; set; }
        public bool Aprobado { get; set; }
        /// <summary>
        /// Nullable, so a module license can exist with no Negociacion. When set, it places the row
        /// in that negotiation's ModuloLicencias.
        /// </summary>
        public Nullable<System.Guid> IdNegociacion { get; set; }
        public Nullable<decimal> PorcentajeDescuento { get; set; }
    
        public virtual Modulo Modulo { get; set; } 
        public virtual CondicionLicencia CondicionLicencia { get; set; }
        public virtual Licencia Licencia { get; set; }
        public virtual Usuario Usuario { get; set; }
        /// <summary>
        /// AdicionModuloModel reads and writes these additions by IdModuloLicencia.
        /// </summary>
        public virtual ICollection<AdicionModulo> AdicionModuloes { get; set; }
        public virtual Negociacion Negociacion { get; set; }
    }
}
