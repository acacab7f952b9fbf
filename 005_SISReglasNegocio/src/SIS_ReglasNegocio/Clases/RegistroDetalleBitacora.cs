/*
 * Stores one detail line of a RegistroBitacora: the local client, database, user, machine, module
 * and ERP version involved, with renting log ids, a message code and text, a log type and a date.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class RegistroDetalleBitacora
    {
        public System.Guid idRegistroDetalleBitacora { get; set; }
        public System.Guid idRegistroBitacora { get; set; }
        public string NitClienteLocal { get; set; }
        public string NombreCliente { get; set; }
        public string BaseDatosLocal { get; set; }
        public string CodigoUsuario { get; set; }
        public string NombreUsuario { get; set; }
        public string Modulo { get; set; }
        public string NombreEquipo { get; set; }
        public int idBitacoraRenting { get; set; }
        public int idBitacoraRentingAnterior { get; set; }
        public string VersionERP { get; set; }
        public System.DateTime Fecha { get; set; }
        public int CodigoMensaje { get; set; }
        public string MensajeLocal { get; set; }
        public int TipoBitacora { get; set; }
        /// <summary>
        /// Unlike idLicencia elsewhere, this is a string, so it is not a typed link to Licencia.
        /// </summary>
        public string idLicencia { get; set; }
    
        public virtual RegistroBitacora RegistroBitacora { get; set; }
    }
}
