/*
 * Names a document type with a description and a Consecutivo counter, and lists the
 * CondicionLicencia rows using it, empty for a new instance.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class TipoDocumento
    {
        public TipoDocumento()
        {
            this.CondicionLicencias = new HashSet<CondicionLicencia>();
        }
    
        public System.Guid idTipoDocumento { get; set; }
        public string Descripcion { get; set; }
        public int Consecutivo { get; set; }
    
        public virtual ICollection<CondicionLicencia> CondicionLicencias { get; set; }
    }
}
