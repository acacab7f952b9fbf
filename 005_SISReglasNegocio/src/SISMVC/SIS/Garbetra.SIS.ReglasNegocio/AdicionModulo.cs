/*
 * Records one module addition against a module licence: quantity, discount percentage, value, an
 * approval flag, the registering user's id and the registration time, with a navigation property
 * to the module licence.
 */
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class AdicionModulo
    {
        public System.Guid IdAdicionModulo { get; set; }
        public System.Guid IdModuloLicencia { get; set; }
        public string Descripcion { get; set; }
        public int Cantidad { get; set; }
        public decimal PorcentajeDescuento { get; set; }
        public decimal Valor { get; set; }
        public bool Aprobado { get; set; }
        public System.Guid IdUsuario { get; set; }
        public System.DateTime FechaRegistro { get; set; }
    
        public virtual ModuloLicencia ModuloLicencia { get; set; }
    }
}
