using System;
using Garbetra.SIS.ReglasNegocio;
using Xunit;

namespace Tests.Sis
{
    [Collection("Sis")]
    public class UtilidadesTests : SeguimientoTest
    {
        [Fact]
        public void EscribirArchivoSeguimiento_AnadeCadaEntradaAlFinal()
        {
            Utilidades.EscribirArchivoSeguimiento("primera entrada");
            Utilidades.EscribirArchivoSeguimiento("segunda entrada", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");

            string log = LeerLog();
            int primera = log.IndexOf("\r\nprimera entrada");
            int segunda = log.IndexOf("\r\nsegunda entrada");
            Assert.True(primera > 0 && segunda > primera, log);
            Assert.StartsWith("\r\n\r\n", log);
            // each entry is preceded by the date line
            string fecha = log.Substring(4, primera - 4);
            Assert.True(DateTime.TryParse(fecha, out _), fecha);
        }
    }
}
