using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// One row linking a group to a menu option. Eliminar is not stored; it only marks rows that
    /// Actualizar should delete when the list is saved.
    /// </summary>
    public class GrupoOpcionMenuModel
    {
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        [DisplayName("idGrupoOpcionMenu")]
        public Guid idGrupoOpcionMenu { get; set; }

        [DisplayName("idOpcionMenu")]
        public Guid idOpcionMenu { get; set; }

        [DisplayName("idGrupo")]
        public Guid idGrupo { get; set; }

        /// <summary>
        /// Metodo encargado de consultar una opcion menu de un grupo
        /// </summary>
        /// <param name="idGrupoOpcionMenu">Codigo identificador del GrupoOpcionMenu a consultar</param>
        /// <returns>instancia de la clase GrupoOpcionMenuModel</returns>
        public static GrupoOpcionMenuModel Consultar(Guid idGrupoOpcionMenu)
        {
            // Returns null when no link has this id.
            GrupoOpcionMenuModel resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
                resultado = entidadDatos.GrupoOpcionMenus.Where(c => c.idGrupoOpcionMenu == idGrupoOpcionMenu)
                                            .Select(Registro => new GrupoOpcionMenuModel
                                            {
                                                Eliminar = false,
                                                idGrupoOpcionMenu = Registro.idGrupoOpcionMenu,
                                                idGrupo = Registro.idGrupo,
                                                idOpcionMenu = Registro.idOpcionMenu
                                            }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Callers get a plain Exception carrying only the message; the original exception
                // type, stack trace and inner exception are not passed on.
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Metodo encargado de consultar
        /// todas la opciones menu que estan en un grupo.
        /// </summary>
        /// <returns>Listado de las opciones menu a las que tiene acceso un grupo</returns>
        public static List<GrupoOpcionMenuModel> ConsultarOpcionesMenu(Guid idGrupo)
        {
            // On success the result is never null: a group with no options gives an empty list.
            List<GrupoOpcionMenuModel> resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();

                // Busqueda de los datos en la base de datos
                resultado = entidadDatos.GrupoOpcionMenus.Where(c => c.idGrupo == idGrupo)
                                            .Select(Registro => new GrupoOpcionMenuModel
                {
                    Eliminar = false,
                    idGrupoOpcionMenu = Registro.idGrupoOpcionMenu,
                    idGrupo = Registro.idGrupo,
                    idOpcionMenu = Registro.idOpcionMenu
                }).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Metodo encargado de actualizar un GrupoOpcionMenu.
        /// </summary>
        /// <param name="DatosGrupoOpcionMenu">
        /// Coleccion de datos del tipo GrupoOpcionMenu
        /// </param>
        public static void Actualizar(BindingList<GrupoOpcionMenuModel> DatosGrupoOpcionMenu)
        {
            // All rows share one context and one SaveChanges, so if any row fails, none of the
            // changes are saved.
            try
            {

                // Se abre el contexto de la base de datos
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();

                // Se recorre la lista de todas los GrupoOpcionMenu y se realizan las operaciones de insertar, borrar y modificar a traves del entity
                foreach (GrupoOpcionMenuModel dbrow in DatosGrupoOpcionMenu)
                {
                    // se define un objeto de la clase entidad
                    if (!string.IsNullOrEmpty(dbrow.idGrupoOpcionMenu.ToString()))
                    {
                        // This query reads the database, not entities added earlier in this loop.
                        // Two new rows with the same idGrupoOpcionMenu are both added, and
                        // SaveChanges then fails.
                        GrupoOpcionMenu itemGrupoOpcionMenu = entidadDatos.GrupoOpcionMenus.FirstOrDefault(c => c.idGrupoOpcionMenu == dbrow.idGrupoOpcionMenu);

                        // Si el dato existe se hace un update a los datos en la base de datos
                        // de lo contrario se inserta en la base de datos
                        if (itemGrupoOpcionMenu != null)
                        {
                            // Eliminar on a stored row deletes it.
                            if (dbrow.Eliminar)
                            {
                                entidadDatos.GrupoOpcionMenus.Remove(itemGrupoOpcionMenu);
                            }
                            else
                            {
                                // The key gets back the value it was matched on, so only idGrupo
                                // and idOpcionMenu can actually change.
                                itemGrupoOpcionMenu.idGrupoOpcionMenu = dbrow.idGrupoOpcionMenu;
                                itemGrupoOpcionMenu.idGrupo = dbrow.idGrupo;
                                itemGrupoOpcionMenu.idOpcionMenu = dbrow.idOpcionMenu;
                            }
                        }
                        else
                        {
                            // A row marked for deletion that was never stored is skipped, so
                            // nothing is inserted or deleted for it.
                            if (!dbrow.Eliminar)
                            {
                                // Mapeo del objeto GrupoOpcionMenu a adicionar
                                GrupoOpcionMenu _GrupoOpcionMenu = new GrupoOpcionMenu();

                                // The key comes from the caller and is not generated here. New
                                // rows left at Guid.Empty would all share that one key.
                                _GrupoOpcionMenu.idGrupoOpcionMenu = dbrow.idGrupoOpcionMenu;

                                _GrupoOpcionMenu.idGrupo = dbrow.idGrupo;
                                _GrupoOpcionMenu.idOpcionMenu = dbrow.idOpcionMenu;

                                // Se actualiza la entidad GrupoOpcionMenu
                                entidadDatos.GrupoOpcionMenus.Add(_GrupoOpcionMenu);
                            }
                        }
                    }
                }

                // Se aplican los cambios realizados al modelo de datos.
                entidadDatos.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
