/*
 * Reads and updates rows of the OpcionMenu table, each holding a menu option's position, name,
 * link and Ejecuta flag. Consultar fetches one option by idOpcionMenu into a new model. Actulizar
 * applies a BindingList of models in one SaveChanges call: it removes rows for items with Eliminar
 * set, updates the existing ones and inserts the rest.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

#endregion

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Clase OpcionMenuModel que contiene los datos de la tabla OpcionMenuModel, 
    /// se maneja el acceso a datos bajo la tecnica Entity Framework, 
    /// se utiliza consultas Linq que son más sencillas y amigables.
    /// </summary>
    public class OpcionMenuModel
	{
		#region PROPIEDADES
		/// <summary>
		/// Eliminar is not stored. Actulizar removes the matching row when it is true.
		/// </summary>
		[DisplayName("Eliminar")]
		public bool Eliminar { get; set; }

        [DisplayName("idOpcionMenu")]
        public Guid idOpcionMenu { get; set; }

        [DisplayName("PosicionMenu")]
        public String PosicionMenu { get; set; }

        [DisplayName("NombreOpcion")]
        public String NombreOpcion { get; set; }

        [DisplayName("Ejecuta")]
        public Boolean Ejecuta { get; set; }

        [DisplayName("LinkOpcion")]
        public String LinkOpcion { get; set; }
        #endregion

		#region MÉTODOS
		#region CONSULTAR

		/// <summary>
		/// Metodo para Consultar una opcion del menu
		/// </summary>
        /// <param name="IdOpcionMenu"></param>
        public static OpcionMenuModel Consultar(Guid IdOpcionMenu)
		{
            OpcionMenuModel OpcionMenuModel = null;

			try
			{
				using (var enitidadDatos = new GarbetraSISDBEntities())
				{
					// Returns null when no option has that id. The context is disposed before the
					// model is returned.
					OpcionMenuModel = (from Registro in enitidadDatos.OpcionMenus
                                   where Registro.idOpcionMenu == IdOpcionMenu
                                       select new OpcionMenuModel
										   {
                                               Eliminar = false,
											   idOpcionMenu = Registro.idOpcionMenu,
											   PosicionMenu = Registro.PosicionMenu,
											   NombreOpcion = Registro.NombreOpcion,
											   Ejecuta = Registro.Ejecuta,
											   LinkOpcion = Registro.LinkOpcion
											   }).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				// The rethrown exception keeps only the message, and nothing is logged here.
				throw new Exception(ex.Message);
			}

			return OpcionMenuModel;
		}

        /// <summary>
        /// Each item is looked up by idOpcionMenu with one query. An existing row is removed when
        /// Eliminar is true and overwritten otherwise. A missing row is inserted unless the item is
        /// flagged.
        /// </summary>
        public static void Actulizar(BindingList<OpcionMenuModel> DatosOpcionMenu)
        {
            try
            {
                var entidadDatos = new GarbetraSISDBEntities();

                foreach (var item in DatosOpcionMenu)
                {
                    var tabla = entidadDatos.OpcionMenus.FirstOrDefault(c => c.idOpcionMenu == item.idOpcionMenu);

                    if (tabla != null)
                    {
                        if (item.Eliminar)
                        {
                            entidadDatos.OpcionMenus.Remove(tabla);
                        }
                        else
                        {
                            tabla.idOpcionMenu = item.idOpcionMenu;
                            tabla.PosicionMenu = item.PosicionMenu;
                            tabla.NombreOpcion = item.NombreOpcion;
                            tabla.Ejecuta = item.Ejecuta;
                            tabla.LinkOpcion = item.LinkOpcion;
                        }
                    }
                    else
                    {
                        if (!item.Eliminar)
                        {
                            var Opcion = new OpcionMenu
                            {
                                idOpcionMenu = item.idOpcionMenu,
                                PosicionMenu = item.PosicionMenu,
                                NombreOpcion = item.NombreOpcion,
                                Ejecuta = item.Ejecuta,
                                LinkOpcion = item.LinkOpcion
                            };

                            entidadDatos.OpcionMenus.Add(Opcion);
                        }
                    }
                }

                // This is one commit for all items, so a failure during the loop leaves the table
                // unchanged.
                entidadDatos.SaveChanges();

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion
        #endregion
    }
}
