/*
 * Reads and saves group rows in the Grupoes entity set. Consultar returns one group by id or null.
 * AllGrupos returns every column of every row of the grupo table as a DataTable. Actualizar
 * applies a BindingList of deletions, updates and inserts keyed by idGrupo and commits them with
 * one SaveChanges. Errors are rethrown with only their message and are not logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class GrupoModel
    {
        #region Atributos

        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        [DisplayName("idGrupo")]
        public Guid idGrupo { get; set; }

        [DisplayName("Nombre")]
        public string Nombre { get; set; }

        [DisplayName("Activo")]
        public bool Activo { get; set; }

        #endregion

        #region Constructor


        #endregion

        #region Metodos

        /// <summary>
        /// Returns the group with this id, or null when it is absent. Activo is cast from a
        /// nullable column, so a stored null there makes the read fail.
        /// </summary>
        public static GrupoModel Consultar(Guid IdGrupo)
        {
            GrupoModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdGrupo = new GarbetraSISDBEntities();

                Resultado = (from Registro in bdGrupo.Grupoes
                             where Registro.idGrupo == IdGrupo
                             select new GrupoModel
                             {
                                 Eliminar =false,
                                 idGrupo =Registro.idGrupo,
                                 Nombre = Registro.Nombre,
                                 Activo =(bool)Registro.Activo
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return Resultado;
        }
        public static DataTable AllGrupos()
        {
            DataTable DatosConsulta;

            // With Select *, the DataTable's columns follow the table's current schema, so callers
            // that read by column name also receive any column added to grupo.
            String sql = @"Select * from grupo";

            DatosConsulta = AccesoSQL.EjecutarQuery(sql);

            return DatosConsulta;
        }
        /// <summary>
        /// Inside the loop, dbrow is the model item and DBRow is the tracked entity; the two names
        /// differ only in case. Flagged items with no stored row are skipped, and unflagged ones
        /// are inserted with their own idGrupo.
        /// </summary>
        public static void Actualizar(BindingList<GrupoModel> DatosGrupo)
        {
            try
            {
                GarbetraSISDBEntities BdGrupo = new GarbetraSISDBEntities();
                foreach (GrupoModel dbrow in DatosGrupo)
                {

                    if (!string.IsNullOrEmpty(dbrow.idGrupo.ToString()))
                    {

                        Grupo DBRow = BdGrupo.Grupoes.Where(c => c.idGrupo == dbrow.idGrupo).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (dbrow.Eliminar == true)
                            {
                                BdGrupo.Grupoes.Remove(DBRow);
                            }
                            else
                            {
                                DBRow.idGrupo = dbrow.idGrupo;
                                DBRow.Nombre = dbrow.Nombre;
                                DBRow.Activo = dbrow.Activo;
                            }
                        }
                        else
                        {
                            if (dbrow.Eliminar == false)
                            {
                                Grupo NewDBRow = new Grupo();
                                NewDBRow.idGrupo = dbrow.idGrupo;
                                NewDBRow.Nombre = dbrow.Nombre;
                                NewDBRow.Activo = dbrow.Activo;
                                BdGrupo.Grupoes.Add(NewDBRow);
                            }
                        }
                    }
                }
                // Commits every removal, update and insert from the list together. Nothing from
                // the loop is stored before this call.
                BdGrupo.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion
    }

}
