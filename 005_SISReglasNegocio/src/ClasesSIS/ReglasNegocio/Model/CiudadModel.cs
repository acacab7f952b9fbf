namespace Garbetra.SIS.ReglasNegocio.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Data;

    /// <summary>
    /// City row for screens. Eliminar is a screen-only flag, and IdPais is exposed as text.
    /// </summary>
    public class CiudadModel
    {

        /// <summary>
        /// Obtiene o establece la propiedad Eliminar
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        /// <summary>
        /// Obtiene o establece el IdCiudad
        /// </summary>
        [DisplayName("Id Ciudad")]
        public Guid IdCiudad { get; set; }
        /// <summary>
        /// Obtiene o establece el IdPais
        /// </summary>
        [DisplayName("Id Pais")]
        public String IdPais { get; set; }
        /// <summary>
        /// Obtiene o establece el Nombre
        /// </summary>
        [DisplayName("Nombre")]
        public String Nombre {get; set;}
        

        /// <summary>
        /// Método que consulta una ciudad
        /// </summary>
        /// <param name="IdCiudad">id de la ciudad</param>
        /// <returns></returns>
        public static CiudadModel Consultar(Guid IdCiudad)
        {
            // Stays null when no city has this id.
            CiudadModel ListadoCiudades = null;
            try
            {
                //Crear la conexión con la base de datos GarbetraEnterprise
                var ofiEntities = new GarbetraSISDBEntities();

                //Realizar la consulta de la ciudad que cumple la condición
                ListadoCiudades = (from c in ofiEntities.Ciudads
                                   where c.idCiudad == IdCiudad
                                   select new CiudadModel()
                                   {
                                       // Loaded cities start unmarked for deletion. IdPais is
                                       // turned into a string, whatever type the stored column
                                       // has.
                                       Eliminar=false,
                                       IdCiudad = c.idCiudad,
                                       IdPais = c.IdPais.ToString(),
                                       Nombre = c.Nombre
                                   }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Full detail goes to the trace file. The caller receives only the message in a
                // new Exception.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de CiudadModel " + ex.ToString(), @"C:\Meldanex\GarbetraEnterprise\LogGarbetraSIS", @"LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return ListadoCiudades;
        }

        /// <summary>
        /// Método que consulta una ciudad por codigo
        /// </summary>
        /// <param name="IDCiudad">id de la ciudad</param>
        public static DataTable ConsultarXCiudad(Guid IDCiudad)
        {
            // select * returns every column of Ciudad, so the table's columns follow the database
            // schema. The result is empty when the id is unknown.
            string sqlQuery = "select * from Ciudad where idCiudad = @idCiudad";
            Dictionary<string, object> parametros = new Dictionary<string, object>();
            parametros.Add("@idCiudad", IDCiudad);

            //Ejecutar la sentencia SQL
            DataTable dtResultado = AccesoSQL.EjecutarQuery(sqlQuery, parametros);

            return dtResultado;

        }
    }
}
