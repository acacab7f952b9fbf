/*
 * Records one identification code presented for a Licencia, with the IP it connected from, its
 * registration date and an approval state: a flag, the approving Usuario, and separate dates and
 * reasons for approval and for rejection.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class IdentificacionLicencia
    {
        public System.Guid idIdentificacionLicencia { get; set; }
        public System.Guid idLicencia { get; set; }
        public string CodigoIdentificacion { get; set; }
        public string IPConecto { get; set; }
        public bool Aprobado { get; set; }
        /// <summary>
        /// Nullable, so the row can be stored without an approver.
        /// </summary>
        public Nullable<System.Guid> IdUsuarioAprueba { get; set; }
        public bool Activo { get; set; }
        public Nullable<System.DateTime> FechaAprobacion { get; set; }
        public Nullable<System.DateTime> FechaRegistro { get; set; }
        public string MotivoAprobacion { get; set; }
        public Nullable<System.DateTime> FechaRechazo { get; set; }
        public string MotivoRechazo { get; set; }
    
        public virtual Licencia Licencia { get; set; }
        public virtual Usuario Usuario { get; set; }
    }
}
