/*
 * Links one Usuario to one Grupo by their ids, with navigation to both.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class UsuarioGrupo
    {
        public System.Guid idUsuarioGrupo { get; set; }
        public System.Guid idUsuario { get; set; }
        public System.Guid idGrupo { get; set; }

        public virtual Grupo Grupo { get; set; }
        public virtual Usuario Usuario { get; set; }
    }
}
