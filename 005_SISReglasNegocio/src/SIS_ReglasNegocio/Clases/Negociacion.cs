/*
 * Holds a negotiation for one CondicionLicencia: total, optional subtotal, discount and update
 * percentages, invoice, prompt-payment date, Ano, movement type, note and coverage end. Its Cuotas
 * and ModuloLicencias are the installments and module licenses that carry its IdNegociacion.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Negociacion
    {
        public Negociacion()
        {
            // Both collections start empty, so installments can be added before the negotiation is
            // saved.
            this.Cuotas = new HashSet<Cuota>();
            this.ModuloLicencias = new HashSet<ModuloLicencia>();
        }
    
        public System.Guid IdNegociacion { get; set; }
        public System.Guid IdCondicionLicencia { get; set; }
        public decimal Total { get; set; }
        public decimal PorcentajeDescuento { get; set; }
        public decimal PorcentajeActualizacion { get; set; }
        public string NumeroFactura { get; set; }
        public System.DateTime FechaProntoPago { get; set; }
        public int Ano { get; set; }
        public string TipoMovimiento { get; set; }
        public Nullable<System.DateTime> FechaRegistro { get; set; }
        public string Nota { get; set; }
        public Nullable<decimal> SubTotal { get; set; }
        public Nullable<System.DateTime> CubiertoHasta { get; set; }
    
        public virtual CondicionLicencia CondicionLicencia { get; set; }
        public virtual ICollection<Cuota> Cuotas { get; set; }
        public virtual ICollection<ModuloLicencia> ModuloLicencias { get; set; }
    }
}
