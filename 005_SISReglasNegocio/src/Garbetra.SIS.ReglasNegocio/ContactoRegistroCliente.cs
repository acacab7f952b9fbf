/*
 * Joins one contact to one client registration by holding both ids, plus navigation properties to
 * each side of the link.
 */
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class ContactoRegistroCliente
    {
        public System.Guid IdContactoRegistroCliente { get; set; }
        public System.Guid IdContactoCliente { get; set; }
        public System.Guid IdRegistroCliente { get; set; }

        public virtual ContactoCliente ContactoCliente { get; set; }
        public virtual RegistroClienteServer RegistroCliente { get; set; }
    }
}
