/*
 * Represents a group with a name and a nullable active flag. GrupoOpcionMenu rows link it to menu
 * options and UsuarioGrupo rows link it to users, and both collections start as empty sets.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Grupo
    {
        public Grupo()
        {
            this.GrupoOpcionMenus = new HashSet<GrupoOpcionMenu>();
            this.UsuarioGrupoes = new HashSet<UsuarioGrupo>();
        }
    
        public System.Guid idGrupo { get; set; }
        public string Nombre { get; set; }
        public Nullable<bool> Activo { get; set; }
    
        public virtual ICollection<GrupoOpcionMenu> GrupoOpcionMenus { get; set; }
        public virtual ICollection<UsuarioGrupo> UsuarioGrupoes { get; set; }
    }
}
