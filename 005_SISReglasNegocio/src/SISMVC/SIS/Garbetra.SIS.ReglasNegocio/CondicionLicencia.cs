/*
 * Holds the terms recorded for one licence: document number and type, expiry date, version,
 * employee, remote-seat and user counts, contract number, year, update and discount percentages,
 * and an optional early-payment date. Approval fields are nullable, so the approval flag, approver
 * id and approval date can stay empty until a decision is stored. Navigation properties reach the
 * licence, document type, version, sales executive and two users, plus collections of module
 * licences and negotiations.
 */
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class CondicionLicencia
    {
        public CondicionLicencia()
        {
            // Both collections start empty, so modules and negotiations can be added directly
            // without null checks.
            this.ModuloLicencias = new HashSet<ModuloLicencia>();
            this.Negociacions = new HashSet<Negociacion>();
        }

        public System.Guid idCondicionLicencia { get; set; }
        public System.Guid idLicencia { get; set; }
        public int NumeroDocumento { get; set; }
        public System.Guid idTipoDocumento { get; set; }
        public System.DateTime FechaVencimiento { get; set; }
        public System.Guid idVersion { get; set; }
        public int NumeroEmpleados { get; set; }
        public int SillaRemotas { get; set; }
        public System.Guid idUsuario { get; set; }
        public string NumeroContrato { get; set; }
        public System.DateTime FechaHoraRegistro { get; set; }
        public int Ano { get; set; }
        public int NumeroUsuarios { get; set; }
        /// <summary>
        /// Percentages are decimal, which keeps exact base-ten values instead of binary
        /// floating-point rounding.
        /// </summary>
        public decimal PorcentajeActualizacion { get; set; }
        public decimal PorcentajeDescto { get; set; }
        public Nullable<System.DateTime> FechaProntoPago { get; set; }
        /// <summary>
        /// Being nullable lets an undecided condition, null, be told apart from an explicit false.
        /// </summary>
        public Nullable<bool> AprobarCondicion { get; set; }
        public Nullable<System.Guid> idQuienAprueba { get; set; }
        public string MotivoAprobacion { get; set; }
        public Nullable<System.DateTime> FechaAprobacion { get; set; }
        public System.Guid idEjecutivoVenta { get; set; }
        public string TipoMovimiento { get; set; }
        public string Observaciones { get; set; }
        public string MotivoRechazo { get; set; }
    
        public virtual ICollection<ModuloLicencia> ModuloLicencias { get; set; }
        public virtual Licencia Licencia { get; set; }
        public virtual TipoDocumento TipoDocumento { get; set; }
        public virtual Version Version { get; set; }
        /// <summary>
        /// Two navigation properties that each point to another CondicionLicencia record.
        /// </summary>
        public virtual CondicionLicencia CondicionLicencia1 { get; set; }
        public virtual CondicionLicencia CondicionLicencia2 { get; set; }
        public virtual EjecutivoVenta EjecutivoVenta { get; set; }
        public virtual Usuario Usuario { get; set; }
        public virtual Usuario Usuario1 { get; set; }
        public virtual ICollection<Negociacion> Negociacions { get; set; }
    }
}
