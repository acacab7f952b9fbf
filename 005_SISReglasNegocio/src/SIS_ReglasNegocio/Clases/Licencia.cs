/*
 * Holds a license granted to a client: number, date, invoice, location, warranty date and the ids
 * of its use, type, client, creating user and optional parent license. The collections reach the
 * identification codes, conditions, module licenses and attachments that point back to it.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Licencia
    {
        /// <summary>
        /// A new license starts with NumeroLicencia zero and empty collections, so related rows can
        /// be added before saving.
        /// </summary>
        public Licencia()
        {
            this.NumeroLicencia = 0;
            this.IdentificacionLicencias = new HashSet<IdentificacionLicencia>();
            this.CondicionLicencias = new HashSet<CondicionLicencia>();
            this.ModuloLicencias = new HashSet<ModuloLicencia>();
            this.AdjuntoLicencias = new HashSet<AdjuntoLicencia>();
        }
    
        public System.Guid idLicencia { get; set; }
        public short NumeroLicencia { get; set; }
        public System.Guid idCliente { get; set; }
        public System.DateTime Fecha { get; set; }
        public System.Guid idUsoLicencia { get; set; }
        public System.Guid idTipoLicencia { get; set; }
        public string NumeroFactura { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids here, so a license may stand without a parent.
        /// </summary>
        public Nullable<System.Guid> idLicenciaPadre { get; set; }
        public string Ubicacion { get; set; }
        public System.Guid idUsuario { get; set; }
        public Nullable<System.DateTime> FechaGarantia { get; set; }
    
        public virtual ICollection<IdentificacionLicencia> IdentificacionLicencias { get; set; }
        public virtual RegistroClienteServer RegistroCliente { get; set; }
        public virtual TipoLicencia TipoLicencia { get; set; }
        public virtual UsoLicencia UsoLicencia { get; set; }
        public virtual ICollection<CondicionLicencia> CondicionLicencias { get; set; }
        public virtual Usuario Usuario { get; set; }
        public virtual ICollection<ModuloLicencia> ModuloLicencias { get; set; }
        public virtual ICollection<AdjuntoLicencia> AdjuntoLicencias { get; set; }
    }
}
