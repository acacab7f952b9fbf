/*
 * Holds a client record: idTributario with DV, entry date, name, address, phone, web page, city
 * and active flag, and reaches its licenses, log entries and contacts. It exposes contacts twice,
 * as one ContactoRegistroCliente reference and as a collection, and the constructor prepares only
 * the collection.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class RegistroClienteServer
    {
        public RegistroClienteServer()
        {
            this.Licencias = new HashSet<Licencia>();
            this.RegistroBitacoras = new HashSet<RegistroBitacora>();
            this.ContactoRegistroClientes = new HashSet<ContactoRegistroCliente>();
        }
    
        public System.Guid idRegistroCliente { get; set; }
        public string idTributario { get; set; }
        public System.DateTime FechaIngreso { get; set; }
        public string Nombre { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public System.Guid idCiudad { get; set; }
        public bool Activo { get; set; }
        public string PaginaWEB { get; set; }
        public string DV { get; set; }
    
        public virtual Ciudad Ciudad { get; set; }
        public virtual ICollection<Licencia> Licencias { get; set; }
        public virtual ICollection<RegistroBitacora> RegistroBitacoras { get; set; }
        public virtual ContactoRegistroCliente ContactoRegistroCliente { get; set; }
        public virtual ICollection<ContactoRegistroCliente> ContactoRegistroClientes { get; set; }
    }
}
