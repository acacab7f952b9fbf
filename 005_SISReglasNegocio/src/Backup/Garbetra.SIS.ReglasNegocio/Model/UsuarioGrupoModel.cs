/*
 * Manages the rows that link a user to a group, each with its own idUsuarioGrupo key. Consultar
 * returns one link by that key, or null. ConsultarByUsuario lists every link whose idUsuario
 * matches. Actualizar applies a bound list of edits, deletions and insertions and saves them
 * together. Each call opens a separate GarbetraSISDBEntities context, and any error is rethrown as
 * a plain Exception holding only the message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class UsuarioGrupoModel
    {
        /// <summary>
        /// Actualizar uses this flag to remove the link. Queries always return it as false.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        
        /// <summary>
        /// This is the key Actualizar matches on. idUsuario and idGrupo are ordinary values that
        /// can be changed.
        /// </summary>
        [DisplayName("idUsuarioGrupo")]
        public Guid idUsuarioGrupo { get; set; }

        [DisplayName("idUsuario")]
        public Guid idUsuario { get; set; }

        [DisplayName("idGrupo")]
        public Guid idGrupo { get; set; }


        /// <summary>
        /// The argument is the link's own key, not a user or group id. The method returns null if
        /// no link has it.
        /// </summary>
        public static UsuarioGrupoModel Consultar(Guid IdUsuarioGrupo)
        {
            UsuarioGrupoModel UsuarioGrupoModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                UsuarioGrupoModelObj =
                db.UsuarioGrupoes.Where(c => c.idUsuarioGrupo == IdUsuarioGrupo)
                .Select(Registro => new UsuarioGrupoModel
                {
                    Eliminar = false,
                    idUsuarioGrupo = Registro.idUsuarioGrupo,
                    idGrupo = Registro.idGrupo,
                    idUsuario = Registro.idUsuario
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return UsuarioGrupoModelObj;
        }


        /// <summary>
        /// ToList gives an empty list, not null, when the user has no links. Because exceptions are
        /// rethrown, the null start value is never returned.
        /// </summary>
        public static List<UsuarioGrupoModel> ConsultarByUsuario(Guid IdUsuario)
        {
            List<UsuarioGrupoModel> UsuarioGrupoModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                UsuarioGrupoModelObj =
                db.UsuarioGrupoes.Where(c => c.idUsuario == IdUsuario)
                .Select(Registro => new UsuarioGrupoModel
                {
                    Eliminar = false,
                    idUsuarioGrupo = Registro.idUsuarioGrupo,
                    idGrupo = Registro.idGrupo,
                    idUsuario = Registro.idUsuario
                }
                ).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return UsuarioGrupoModelObj;
        }

        /// <summary>
        /// Only idUsuarioGrupo decides whether an item edits, removes or inserts a row. Example: an
        /// item whose key is stored and whose idGrupo changed moves that link to the other group,
        /// and all changes are written by the SaveChanges below.
        /// </summary>
        public static void Actualizar(BindingList<UsuarioGrupoModel> DatosUsuarioGrupo)
        {

            try
            {
                var db = new GarbetraSISDBEntities();
                foreach (UsuarioGrupoModel dbrow in DatosUsuarioGrupo)
                {
                    // A Guid always formats as a non-empty string, so this condition holds for
                    // each item.
                    if (!string.IsNullOrEmpty(dbrow.idUsuarioGrupo.ToString()))
                    {
                        // Rows staged with Add earlier in this loop are not in the database yet,
                        // so this query does not find them.
                        Garbetra.SIS.ReglasNegocio.UsuarioGrupo EditRow = db.UsuarioGrupoes.Where(c => c.idUsuarioGrupo == dbrow.idUsuarioGrupo).FirstOrDefault();
                        if (EditRow != null)
                        {
                            if (dbrow.Eliminar)
                            {
                                db.UsuarioGrupoes.Remove(EditRow);
                            }
                            else
                            {
                                // The key stays the same. Only idGrupo and idUsuario can actually
                                // change the stored row.
                                EditRow.idUsuarioGrupo = dbrow.idUsuarioGrupo;
                                EditRow.idGrupo = dbrow.idGrupo;
                                EditRow.idUsuario = dbrow.idUsuario;
                            }
                        }
                        else
                        {
                            // An item marked for deletion that has no stored row is dropped
                            // without error.
                            if (!dbrow.Eliminar)
                            {
                                UsuarioGrupo newRow = new UsuarioGrupo();
                                newRow.idUsuarioGrupo = dbrow.idUsuarioGrupo;
                                newRow.idGrupo = dbrow.idGrupo;
                                newRow.idUsuario = dbrow.idUsuario;
                                db.UsuarioGrupoes.Add(newRow);
                            }
                        }

                    }
                }
                // The context sends nothing to the database until this call, so an exception in
                // the loop leaves the table untouched.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
