namespace sGeoponos
{
    /// <summary>
    /// The ids of the fields and buttons of the portal's window "Επεξεργασίας Συνταγής", as
    /// getEpeksergasiaSintagis finds them; each stays empty until found.
    /// </summary>
    public class EpeksergasiaSintagis
    {
        public string idPelatis = "";
        public string idDateSintagis = "";
        public string idComments = "";
        public string idbtnAddCustomer = "";
        public string idbtnOristikopoiisi = "";
        public string idbtnAmesiPolisi = "";
        public string idbtnAddLine = "";
        public string idbtnProsoriniApoth = "";
        public string idbtnCancel = "";
    }
}
