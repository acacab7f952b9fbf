/*
 * Describes a license type by description, numeric code and an XML validation template. It reaches
 * the licenses of that type and, through TipoLicenciaReglasValidacion, its validation rules.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class TipoLicencia
    {
        public TipoLicencia()
        {
            this.Licencias = new HashSet<Licencia>();
            this.TipoLicenciaReglasValidacions = new HashSet<TipoLicenciaReglasValidacion>();
        }
    
        public System.Guid idTipoLicencia { get; set; }
        public string Descripcion { get; set; }
        public int Codigo { get; set; }
        public string PlantillaXMLValidacion { get; set; }
    
        public virtual ICollection<Licencia> Licencias { get; set; }
        public virtual ICollection<TipoLicenciaReglasValidacion> TipoLicenciaReglasValidacions { get; set; }
    }
}
