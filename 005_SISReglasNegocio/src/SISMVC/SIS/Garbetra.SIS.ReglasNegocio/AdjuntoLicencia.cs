/*
 * Stores one file attached to a licence as raw bytes with its name and detail, optionally tied to
 * a licence condition by id.
 */
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class AdjuntoLicencia
    {
        public System.Guid idAdjuntoLicencia { get; set; }
        public System.Guid idLicencia { get; set; }
        public byte[] Archivo { get; set; }
        public string NombreArchivo { get; set; }
        public string Detalle { get; set; }
        public Nullable<System.Guid> idCondicionLicencia { get; set; }
    
        public virtual Licencia Licencia { get; set; }
    }
}
