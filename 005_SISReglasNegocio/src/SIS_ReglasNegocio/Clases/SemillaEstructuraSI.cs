/*
 * Holds one database object script with its name, type, version, execution order, update date,
 * comment and message settings. It has no Guid id and no navigation links.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class SemillaEstructuraSI
    {
        public string NombreObjeto { get; set; }
        public string Tipo { get; set; }
        public int Version { get; set; }
        public string ScriptSQL { get; set; }
        public int OrdenEjecucion { get; set; }
        public System.DateTime FechaActualizacion { get; set; }
        public string Comentario { get; set; }
        public int CodigoMensaje { get; set; }
        public bool MuestraMensajeCliente { get; set; }
    }
}
