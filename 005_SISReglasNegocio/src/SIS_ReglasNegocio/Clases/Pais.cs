/*
 * Pai holds a country id and name, and Ciudads1 lists the Ciudad rows related to it, empty for a
 * new instance.
 */
using Garbetra.SIS.ReglasNegocio.Model;
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Pai
    {
        public Pai()
        {
            this.Ciudads1 = new HashSet<Ciudad>();
        }
    
        public System.Guid idPais { get; set; }
        public string Nombre { get; set; }
    
        public virtual ICollection<Ciudad> Ciudads1 { get; set; }
    }
}
