/*
 * Keeps the Version table in step with a list of VersionModel items, each of which has an id and a
 * name. Consultar projects the row with a given id, or returns null. Actualizar walks a bound list
 * and, by id, renames, removes or inserts rows before a single SaveChanges call writes them all.
 * Each call opens its own GarbetraSISDBEntities context and rethrows errors as a message-only
 * Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class VersionModel
    {
        /// <summary>
        /// Reads always set this to false. When it is true, Actualizar deletes the stored row.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        
        [DisplayName("IdVersion")]
        public Guid IdVersion { get; set; }

        [DisplayName("Nombre")]
        public string Nombre { get; set; }

        /// <summary>
        /// Only the id and name are read. The method returns null when no Version row has this id.
        /// </summary>
        public static VersionModel Consultar(Guid Id)
        {
            VersionModel VersionModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                VersionModelObj =
                db.Versions.Where(c => c.idVersion == Id)
                .Select(registro => new VersionModel
                {
                    Eliminar = false,
                    IdVersion = registro.idVersion,
                    Nombre = registro.Nombre
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return VersionModelObj;
        }

        /// <summary>
        /// Example: item {X stored, Nombre changed} renames X, item {Y stored, Eliminar=true}
        /// deletes Y, and item {Z unknown, Eliminar=false} adds Z.
        /// </summary>
        public static void Actualizar(BindingList<VersionModel> DatosVersion)
        {

            try
            {
                var db = new GarbetraSISDBEntities();
                foreach (VersionModel itemVersion in DatosVersion)
                {
                    // A Guid's string is never empty, so every item reaches the lookup.
                    if (!string.IsNullOrEmpty(itemVersion.IdVersion.ToString()))
                    {
                        // This lookup does not see rows added earlier in this loop, because they
                        // are only staged on the context.
                        Garbetra.SIS.ReglasNegocio.Version EditRow = db.Versions.Where(c => c.idVersion == itemVersion.IdVersion).FirstOrDefault();
                        if (EditRow != null)
                        {
                            if (itemVersion.Eliminar)
                            {
                                db.Versions.Remove(EditRow);
                            }
                            else
                            {
                                EditRow.idVersion = itemVersion.IdVersion;
                                EditRow.Nombre = itemVersion.Nombre;
                            }
                        }
                        else
                        {
                            // An item marked for deletion that has no stored row leaves the table
                            // unchanged.
                            if (!itemVersion.Eliminar)
                            {
                                Version newRow = new Version();
                                newRow.idVersion = itemVersion.IdVersion;
                                newRow.Nombre = itemVersion.Nombre;
                                db.Versions.Add(newRow);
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
