/*
 * Reads and writes the UsoLicencia table through UsosLicenciaModel, which has an id and a
 * description. Consultar projects the row with a given id, or returns null. GetAll returns the
 * whole table as a DataTable through raw SQL. Actualizar edits, inserts or removes the stored rows
 * from a bound list and commits everything in a single SaveChanges call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class UsosLicenciaModel
    {
        /// <summary>
        /// Reads set this to false. When it is true, Actualizar removes the stored row, or skips
        /// the item if no row exists.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        
        [DisplayName("IdUsoLicenia")]
        public Guid IdUsoLicenia { get; set; }

        [DisplayName("Descripcion")]
        public string Descripcion { get; set; }

        /// <summary>
        /// The projection runs inside the query, and FirstOrDefault gives null when no row matches.
        /// Errors come back as a plain Exception that carries only the message.
        /// </summary>
        public static UsosLicenciaModel Consultar(Guid Id) 
        {
            UsosLicenciaModel UsosLicenciaModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities(); 
                UsosLicenciaModelObj =
                db.UsoLicencias.Where(c => c.idUsoLicencia == Id )
                .Select(registro => new UsosLicenciaModel
                    {
                        Eliminar = false,
                        IdUsoLicenia = registro.idUsoLicencia,
                        Descripcion = registro.Descripcion
                    }
               ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return UsosLicenciaModelObj;
        }

        /// <summary>
        /// Each item is looked up by IdUsoLicenia. Example: a stored id with Eliminar=false gets
        /// its Descripcion overwritten, and an unknown id with Eliminar=false becomes a new row.
        /// </summary>
        public static void Actualizar(BindingList<UsosLicenciaModel> DatosUsos)
        {

            try
            {
                var db = new GarbetraSISDBEntities();
                foreach (UsosLicenciaModel itemUsosLicencia in DatosUsos)
                {
                    // Guid.ToString never yields an empty string, so no item is filtered out here.
                    if (!string.IsNullOrEmpty(itemUsosLicencia.IdUsoLicenia.ToString()))
                    {
                        // The lookup goes to the database, so new rows staged earlier in this loop
                        // are not seen.
                        Garbetra.SIS.ReglasNegocio.UsoLicencia EditRow = db.UsoLicencias.Where(c => c.idUsoLicencia == itemUsosLicencia.IdUsoLicenia).FirstOrDefault();
                        if (EditRow != null)
                        {
                            if (itemUsosLicencia.Eliminar)
                            {
                                db.UsoLicencias.Remove(EditRow);
                            }
                            else
                            {
                                // The key is written back unchanged, because the row was found by
                                // this same value.
                                EditRow.idUsoLicencia = itemUsosLicencia.IdUsoLicenia;
                                EditRow.Descripcion = itemUsosLicencia.Descripcion;
                            }
                        }
                        else
                        {
                            if (!itemUsosLicencia.Eliminar)
                            {
                                UsoLicencia newRow = new UsoLicencia();
                                newRow.idUsoLicencia = itemUsosLicencia.IdUsoLicenia;
                                newRow.Descripcion = itemUsosLicencia.Descripcion;
                                db.UsoLicencias.Add(newRow);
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
        /// <summary>
        /// This returns every column of UsoLicencia, and no parameters are passed.
        /// </summary>
        public static DataTable GetAll()
        {
            string SQLQuery = "select * from UsoLicencia";
            DataTable DTrecords = AccesoSQL.EjecutarQuery(SQLQuery, null);
            return DTrecords;
        }
    }
}
