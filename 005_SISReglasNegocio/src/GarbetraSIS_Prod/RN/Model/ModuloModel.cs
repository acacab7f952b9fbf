/*
 * Reads and maintains rows of the Modulo table, whose Descripcion column is exposed as Modulo.
 * Consultar finds one module either by its exact description or by idModulo. GetAll lists the
 * whole table as a DataTable through AccesoSQL. Actualizar applies a BindingList of edits in one
 * SaveChanges call, deleting the rows whose model has Eliminar set.
 */
#region

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#endregion

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Clase ModuloModel que contiene los datos de la tabla Modulo, 
    /// se maneja el acceso a datos bajo la tecnica Entity Framework, 
    /// se utiliza consultas Linq que son más sencillas y amigables.
    /// </summary>
    public class ModuloModel
	{
		#region CONSTRUCTORES
		#endregion

		#region PROPIEDADES
		/// <summary>
		/// Eliminar is never stored. Both Consultar overloads set it to false, and Actualizar uses
		/// true to delete the matching row.
		/// </summary>
		[DisplayName("Eliminar")]
		public bool Eliminar { get; set; }

		[DisplayName("Id Modulo")]
		public Guid IdModulo { get; set; }
		
        /// <summary>
        /// Modulo holds the table's Descripcion column.
        /// </summary>
        [DisplayName("Modulo")]
		public string Modulo { get; set; }

        [DisplayName("Codigo Modulo")]
		public string CodigoModulo { get; set; }		
		#endregion

		#region MÉTODOS

		#region CONSULTAR

		/// <summary>
		/// Metodo para Consultar los Modulos Registrados en la Licencia
		/// </summary>
		/// <param name="Modulo">Parámetro Para Consultar los Modulos en la tabla Modulo</param>
		public static ModuloModel Consultar(string Modulo)
		{
            ModuloModel ModuloModel = null;
		
			try
			{
				using (var enitidadDatos = new GarbetraSISDBEntities())
				{
                    // The lookup is an equality test on Descripcion. It returns null when nothing
                    // matches, and if descriptions are duplicated, the unordered FirstOrDefault
                    // picks one of them.
                    ModuloModel = (from Registro in enitidadDatos.Moduloes
                                   where  Registro.Descripcion == Modulo
										   select new ModuloModel
										   {
                                               Eliminar = false,
											   IdModulo = Registro.idModulo,
											   Modulo = Registro.Descripcion,
                                               CodigoModulo = Registro.CodigoModulo											  
											   }).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ModuloModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}

			return ModuloModel;
		}

        /// <summary>
        /// Metodo para Consultar modulo por el Id de modulo
        /// </summary>
        /// <param name="IDModulo">Parámetro Para Consultar los Modulos en la tabla Modulo</param>
        public static ModuloModel Consultar(Guid IDModulo)
        {
            ModuloModel ModuloModel = null;

            try
            {
                using (var enitidadDatos = new GarbetraSISDBEntities())
                {
                    // This looks up by idModulo, with the same projection and the same null result
                    // on a miss as the description lookup.
                    ModuloModel = (from Registro in enitidadDatos.Moduloes
                                   where Registro.idModulo == IDModulo
                                   select new ModuloModel
                                   {
                                       Eliminar = false,
                                       IdModulo = Registro.idModulo,
                                       Modulo = Registro.Descripcion,
                                       CodigoModulo = Registro.CodigoModulo
                                   }).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ModuloModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }

            return ModuloModel;
        }

        public static DataTable GetAll()
        {
                                          
		    String query = "select * from Modulo";

		// GetAll has no filter, so it passes a null parameter collection.
		var resultado = AccesoSQL.EjecutarQuery(query, null);

		return resultado;
        }

	   	#endregion

        #region ACTUALIZAR
        /// <summary>
        /// Metodo Actualiza la tabla de modulos.
        /// </summary>
        public static void Actualizar(BindingList<ModuloModel> DatosModulo)
        {
            try
            {
                // All changes collect on this one context and are committed together by
                // SaveChanges after the loop.
                var entidadDatos = new GarbetraSISDBEntities();

                foreach (var itemModulo in DatosModulo)
                {
                    if (!String.IsNullOrEmpty(itemModulo.IdModulo.ToString()))
                    {
                        // Each item costs one query. The result chooses between delete, update and
                        // insert, and a flagged item with no stored row is ignored.
                        var tabla = entidadDatos.Moduloes.FirstOrDefault(c => c.idModulo == itemModulo.IdModulo);

                        if (tabla != null)
                        {
                            if (itemModulo.Eliminar)
                            {
                                entidadDatos.Moduloes.Remove(tabla);
                            }
                            else
                            {
                                tabla.idModulo = itemModulo.IdModulo;
                                tabla.Descripcion = itemModulo.Modulo;
                                tabla.CodigoModulo = itemModulo.CodigoModulo;
                            }
                        }
                        else
                        {
                            if (!itemModulo.Eliminar)
                            {
                                var modulo = new Modulo
                                {
                                    idModulo = itemModulo.IdModulo,
                                    Descripcion = itemModulo.Modulo,
                                    CodigoModulo = itemModulo.CodigoModulo                                    
                                };

                                entidadDatos.Moduloes.Add(modulo);
                            }
                        }
                    }
                }


                entidadDatos.SaveChanges();
            }
            catch (Exception ex)
            {
                // Unlike the Consultar methods, this handler logs nothing before rethrowing the
                // message.
                throw new Exception(ex.Message);
            }
        }
		#endregion
		#endregion
	}
}
