/*
 * Defines a menu option by position, name, link and an Ejecuta flag. GrupoOpcionMenu rows decide
 * which groups it belongs to, starting from none.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class OpcionMenu
    {
        public OpcionMenu()
        {
            this.GrupoOpcionMenus = new HashSet<GrupoOpcionMenu>();
        }
    
        public System.Guid idOpcionMenu { get; set; }
        public string PosicionMenu { get; set; }
        public string NombreOpcion { get; set; }
        public bool Ejecuta { get; set; }
        public string LinkOpcion { get; set; }
    
        public virtual ICollection<GrupoOpcionMenu> GrupoOpcionMenus { get; set; }
    }
}
