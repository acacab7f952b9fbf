/*
 * Describes a module by description, code and a ModulosAsociados text field, and lists the
 * ModuloLicencia rows that grant it; that list starts empty.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Modulo
    {
        public Modulo()
        {
            this.ModuloLicencias = new HashSet<ModuloLicencia>();
        }
    
        public System.Guid idModulo { get; set; }
        public string Descripcion { get; set; }
        public string CodigoModulo { get; set; }
        public string ModulosAsociados { get; set; }
    
        public virtual ICollection<ModuloLicencia> ModuloLicencias { get; set; }
    }
}
