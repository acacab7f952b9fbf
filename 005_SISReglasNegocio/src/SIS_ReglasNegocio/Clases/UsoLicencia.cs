/*
 * Names a license use by description and lists the licenses with that use, empty for a new
 * instance.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class UsoLicencia
    {
        public UsoLicencia()
        {
            this.Licencias = new HashSet<Licencia>();
        }
    
        public System.Guid idUsoLicencia { get; set; }
        public string Descripcion { get; set; }

        public virtual ICollection<Licencia> Licencias { get; set; }
    }
}
