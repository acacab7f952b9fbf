/*
 * Describes a validation rule run by a stored procedure, with its version, execution settings,
 * retry count and order. It has three message tiers: informative and warning ranges bounded by INI
 * and FIN values, and a restrictive cap. TipoLicenciaReglasValidacion rows attach it to license
 * types.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class ReglasValidacion
    {
        public ReglasValidacion(){
            this.TipoLicenciaReglasValidacions = new HashSet<TipoLicenciaReglasValidacion>();
        }
        public System.Guid idReglaValidacion { get; set; }
        public string Nombre { get; set; }
        public string SPValidacion { get; set; }
        public int Ejecucion { get; set; }
        public int VersionSP { get; set; }
        /// <summary>
        /// The range bounds are nullable, so a rule can leave a tier undefined.
        /// </summary>
        public Nullable<int> InformativoRangoINI { get; set; }
        public Nullable<int> InformativoRangoFIN { get; set; }
        public string InformativoMensaje { get; set; }
        public Nullable<int> AdvertenciaRangoINI { get; set; }
        public Nullable<int> AdvertenciaRangoFIN { get; set; }
        public string AdvertenciaMensaje { get; set; }
        public Nullable<int> RestrictivoTOPE { get; set; }
        public string RestrictivoMensaje { get; set; }
        public int CodigoMensaje { get; set; }
        public int NumeroIntento { get; set; }
        public string NombreSP { get; set; }
        public int OrdenEjecucion { get; set; }
        public bool MuestraMensajeCliente { get; set; }
    
        public virtual ICollection<TipoLicenciaReglasValidacion> TipoLicenciaReglasValidacions { get; set; }
    }
}
