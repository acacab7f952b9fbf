/*
 * Models a city with its IdPais, name and department, plus the client registrations that reference
 * it and a navigation property of type Pai.
 */
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Ciudad
    {
        public Ciudad()
        {
            // The set starts empty, so registrations can be added without a null check.
            this.RegistroClientes = new HashSet<RegistroClienteServer>();
        }
    
        public System.Guid idCiudad { get; set; }
        public System.Guid IdPais { get; set; }
        public string Nombre { get; set; }
        public string Departamento { get; set; }
    
        public virtual ICollection<RegistroClienteServer> RegistroClientes { get; set; }
        public virtual Pai Pai1 { get; set; }
    }
}
