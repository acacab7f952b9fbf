/*
 * Links one Grupo to one OpcionMenu by their ids, with navigation references to both ends.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class GrupoOpcionMenu
    {
        public System.Guid idGrupoOpcionMenu { get; set; }
        public System.Guid idGrupo { get; set; }
        public System.Guid idOpcionMenu { get; set; }
    
        public virtual Grupo Grupo { get; set; }
        public virtual OpcionMenu OpcionMenu { get; set; }
    }
}
