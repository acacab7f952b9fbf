/*
 * Models one client contact with a name, email, role, phones and an active flag, linked to an
 * optional client id and to contact-registration link records.
 */
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class ContactoCliente
    {
        public ContactoCliente()
        {
            // The set starts empty, so link records can be added at once without a null check on
            // the collection.
            this.ContactoRegistroClientes = new HashSet<ContactoRegistroCliente>();
        }
    
        public System.Guid idContacto { get; set; }
        public Nullable<System.Guid> idCliente { get; set; }
        public string Nombre { get; set; }
        public string email { get; set; }
        public string cargo { get; set; }
        public bool Activo { get; set; }
        public string TelefonoFijo { get; set; }
        public string Celular { get; set; }

        public virtual ContactoRegistroCliente ContactoRegistroCliente { get; set; }
        public virtual ICollection<ContactoRegistroCliente> ContactoRegistroClientes { get; set; }
    }
}
