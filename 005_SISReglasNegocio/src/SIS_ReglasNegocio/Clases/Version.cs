/*
 * Names a version and lists the CondicionLicencia rows tied to it, starting empty; the context
 * exposes it as Versions.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Version
    {
        public Version()
        {
            this.CondicionLicencias = new HashSet<CondicionLicencia>();
        }
    
        public System.Guid idVersion { get; set; }
        public string Nombre { get; set; }

        public virtual ICollection<CondicionLicencia> CondicionLicencias { get; set; }
    }
}
