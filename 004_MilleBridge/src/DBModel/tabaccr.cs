namespace MilleBridge.DBModel
{
    /// <summary>
    /// Bean che servirà per la sincronizzazione del catalogo SPRING_SIMED_TABACCR, usato per la sincronizzazione dele regioni su EAS
    /// </summary>
    public class tabaccr
    {
        /// <summary>
        /// Row of the regional accertamenti catalogue; costo_nt is the only numeric field, stored
        /// as double.
        /// </summary>
        public string cod_reg { get; set; }
        public string des_acc { get; set; }
        public string cod_branca { get; set; }
        public string cod_nt { get; set; }
        public string des_nt { get; set; }
        public string des_nt_seg { get; set; }
        public double costo_nt { get; set; }
        public string oscurato { get; set; }
        public string acc_orig { get; set; }
        public string ac_flag { get; set; }
        public string associab { get; set; }
        public string cargo { get; set; }
        public string id_regione { get; set; }
    }
}
