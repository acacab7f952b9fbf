namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// clase model de la tabla procesador del PC
    /// </summary>
    public class ProcesadorPC
    {
        /// <summary>
        /// Plain data holder with no data access. All four values are kept as strings.
        /// </summary>
        public string IdProcesador { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public string SerialBIOS { get; set; }
    }
}
