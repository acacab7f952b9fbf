/*
 * Describes a sales executive with name, phone, email and a nullable active flag, and exposes the
 * CondicionLicencia rows linked to it.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class EjecutivoVenta
    {
        /// <summary>
        /// The collection starts empty, so code can add to it at once without a null check.
        /// </summary>
        public EjecutivoVenta()
        {
            this.CondicionLicencias = new HashSet<CondicionLicencia>();
        }
    
        public System.Guid idEjecutivoVenta { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public Nullable<bool> Activo { get; set; }
        public string Email { get; set; }
    
        public virtual ICollection<CondicionLicencia> CondicionLicencias { get; set; }
    }
}
