/*
 * Holds one installment row: its number, date, amount and concept text, tied by IdNegociacion to
 * the Negociacion whose Cuotas collection contains it.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Cuota
    {
        public System.Guid IdCuota { get; set; }
        public int NumeroCuota { get; set; }
        public System.DateTime Fecha { get; set; }
        public decimal Valor { get; set; }
        public System.Guid IdNegociacion { get; set; }
        public string Concepto { get; set; }
    
        public virtual Negociacion Negociacion { get; set; }
    }
}
