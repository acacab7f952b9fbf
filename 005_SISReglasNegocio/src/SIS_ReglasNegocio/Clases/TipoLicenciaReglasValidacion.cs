/*
 * Joins one TipoLicencia to one ReglasValidacion and adds OrdenEjecucion, an order kept per
 * pairing besides the rule's own OrdenEjecucion.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class TipoLicenciaReglasValidacion
    {
        public System.Guid idTipoLicenciaReglaValidacion { get; set; }
        public System.Guid idTipoLicencia { get; set; }
        public System.Guid idReglaValidacion { get; set; }
        public int OrdenEjecucion { get; set; }
    
        public virtual ReglasValidacion ReglasValidacion { get; set; }
        public virtual TipoLicencia TipoLicencia { get; set; }
    }
}
