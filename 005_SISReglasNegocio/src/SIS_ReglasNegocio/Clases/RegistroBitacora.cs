/*
 * Heads one log entry for a client: date, document type and number, and an error message. Its
 * RegistroDetalleBitacora rows carry the details and point back through idRegistroBitacora.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class RegistroBitacora
    {
        public RegistroBitacora()
        {
            this.RegistroDetalleBitacoras = new HashSet<RegistroDetalleBitacora>();
        }
    
        public System.Guid idRegistroBitacora { get; set; }
        public System.DateTime FechaRegistro { get; set; }
        public System.Guid idCliente { get; set; }
        public System.Guid idTipoDocumento { get; set; }
        public int NumeroDocumento { get; set; }
        public string MensajeError { get; set; }
    
        /// <summary>
        /// Navigation to the client record, typed RegistroClienteServer, while the id field beside
        /// it is named idCliente.
        /// </summary>
        public virtual RegistroClienteServer RegistroCliente { get; set; }
        public virtual ICollection<RegistroDetalleBitacora> RegistroDetalleBitacoras { get; set; }
    }
}
