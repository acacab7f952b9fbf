/*
 * Moves license-type rows between the database and an editable TipoLicenciaModel list. GetAll
 * returns every row and column as a DataTable through a raw SQL call. Each Consultar overload runs
 * an Entity Framework query on its own new GarbetraSISDBEntities context and returns the first
 * match, or null. Actualizar pairs each model with the stored row that has the same id, then
 * deletes, edits or inserts that row, and writes the whole batch with a single SaveChanges call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class TipoLicenciaModel
    {
        
        /// <summary>
        /// Actualizar reads this flag to delete the matching row instead of saving it. Reads always
        /// set it to false. An item marked for deletion whose id has no stored row is skipped.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        
        [DisplayName("IdTipoLicencia")]
        public Guid IdTipoLicencia { get; set; }

        [DisplayName("Descripcion")]
        public string Descripcion { get; set; }

        [DisplayName("Codigo")]
        public int Codigo { get; set; }

        [DisplayName("PlantillaXMLValidacion")]
        public string PlantillaXMLValidacion { get; set; }



        /// <summary>
        /// The columns come from the table itself, so the DataTable's shape follows the table
        /// rather than this model. The second argument is null because the query takes no
        /// parameters.
        /// </summary>
        public static DataTable GetAll()
        {
            string SQLQuery = "select * from TipoLicencia";
            DataTable DTrecords = AccesoSQL.EjecutarQuery(SQLQuery, null);
            return DTrecords;
        }

        /// <summary>
        /// The Select is translated into the query, so only the five mapped values are read. The
        /// method returns null when no row has this id.
        /// </summary>
        public static TipoLicenciaModel Consultar(Guid Id)
        {
            TipoLicenciaModel TipoLicenciaModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                TipoLicenciaModelObj =
                db.TipoLicencias.Where(c => c.idTipoLicencia == Id)
                .Select(registro => new TipoLicenciaModel
                {
                    Eliminar = false,
                    IdTipoLicencia = registro.idTipoLicencia,
                    Descripcion = registro.Descripcion,
                    Codigo = registro.Codigo,
                    PlantillaXMLValidacion = registro.PlantillaXMLValidacion
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception that holds only the message text, without the
                // original type, stack trace or inner exception.
                throw new Exception(ex.Message);
            }
            return TipoLicenciaModelObj;
        }

        /// <summary>
        /// This overload matches Descripcion exactly. No order is given, so when several rows share
        /// the text, FirstOrDefault takes whichever row the database returns first.
        /// </summary>
        public static TipoLicenciaModel Consultar(string Descripcion)
        {
            TipoLicenciaModel TipoLicenciaModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                TipoLicenciaModelObj =
                db.TipoLicencias.Where(c => c.Descripcion == Descripcion)
                .Select(registro => new TipoLicenciaModel
                {
                    Eliminar = false,
                    IdTipoLicencia = registro.idTipoLicencia,
                    Descripcion = registro.Descripcion,
                    Codigo = registro.Codigo,
                    PlantillaXMLValidacion = registro.PlantillaXMLValidacion
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return TipoLicenciaModelObj;
        }


        /// <summary>
        /// Inside the loop, changes are only staged on the context, and nothing is written until
        /// SaveChanges. Example: for items {A stored, edited}, {B stored, Eliminar=true} and {C not
        /// stored}, A is updated, B is removed and C is inserted.
        /// </summary>
        public static void Actualizar(BindingList<TipoLicenciaModel> DatosTipolicencia)
        {

            try
            {
                var db = new GarbetraSISDBEntities();
                foreach (TipoLicenciaModel itemTipoLicencia in DatosTipolicencia)
                {
                    // A Guid's string form is never null or empty, so every item passes this test.
                    if (!string.IsNullOrEmpty(itemTipoLicencia.IdTipoLicencia.ToString()))
                    {
                        // This queries the database, not additions still pending on the context. A
                        // new item added earlier in this same call is not found, so two new items
                        // with one id are both added.
                        Garbetra.SIS.ReglasNegocio.TipoLicencia EditRow = db.TipoLicencias.Where(c => c.idTipoLicencia == itemTipoLicencia.IdTipoLicencia).FirstOrDefault();
                        if (EditRow != null)
                        {
                            if (itemTipoLicencia.Eliminar)
                            {
                                db.TipoLicencias.Remove(EditRow);
                            }
                            else
                            {
                                // This assigns the key the row was just matched on, so the stored
                                // key stays the same.
                                EditRow.idTipoLicencia = itemTipoLicencia.IdTipoLicencia;
                                EditRow.Codigo = itemTipoLicencia.Codigo;
                                EditRow.Descripcion = itemTipoLicencia.Descripcion;
                                EditRow.PlantillaXMLValidacion = itemTipoLicencia.PlantillaXMLValidacion;
                            }
                        }
                        else
                        {
                            if (!itemTipoLicencia.Eliminar)
                            {
                                TipoLicencia newRow = new TipoLicencia();
                                newRow.idTipoLicencia = itemTipoLicencia.IdTipoLicencia;
                                newRow.Codigo = itemTipoLicencia.Codigo;
                                newRow.Descripcion = itemTipoLicencia.Descripcion;
                                newRow.PlantillaXMLValidacion = itemTipoLicencia.PlantillaXMLValidacion;
                                db.TipoLicencias.Add(newRow);
                            }
                        }

                    }
                }
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
