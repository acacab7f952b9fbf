/*
 * Holds four text properties that callers set and read; the class has no logic and its constructor
 * does nothing.
 */
using System;
using System.Data.Entity;
using System.Management;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class ControladorDiscoPC
    {
        public String NumeroSerial { get; set; }
        public String Firma { get; set; }
        public String Modelo { get; set; }
        public String NombreEquipo { get; set; }

        public ControladorDiscoPC()
        {

        }
    }
}
