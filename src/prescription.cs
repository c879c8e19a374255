/*
 * Declares the classes XmlSerializer maps sample.xml onto: a prescription carries the portal
 * login, customer, command, invoice, database and run settings, plus an array of prescriptionLine
 * holding each line's field values.
 */
using System.Xml.Serialization;

namespace sGeoponos
{
    /// <summary>
    /// One prescription and the run's settings, as XmlSerializer reads them from sample.xml.
    /// </summary>
    public class prescription
    {
        /// <summary>
        /// The tests use "chrome" and "firefox"; with "firefox" LoadDrivers looks for geckodriver.
        /// </summary>
        public string mBrowser { get; set; }
        public string mUsername { get; set; }
        public string mPassword { get; set; }
        public string mAFM { get; set; }
        public string mLastName { get; set; }
        public string mFirstName { get; set; }
        public string mDate { get; set; }
        public string mComments { get; set; }
        /// <summary>
        /// The tests use "Οριστικοποίηση" and "Άμεση Πώληση"; only the latter also sets the row's
        /// DiFyHmeraOn and uses the invoice fields.
        /// </summary>
        public string mCommand { get; set; }
        public string mInvoiceNumber { get; set; }
        public string mInvoiceDate { get; set; }
        public string mDBServerName { get; set; }
        public string mDBName { get; set; }
        public string mDBUserName { get; set; }
        public string mDBPassword { get; set; }
        /// <summary>
        /// DiFyCode of the DiatheshFytoprostateytikvn row that mLogResult updates.
        /// </summary>
        public int mGeoponosID { get; set; }
        /// <summary>
        /// Being an int, a non-numeric value such as "fast" makes deserialization fail with "There
        /// is an error in XML document".
        /// </summary>
        public int mSpeed { get; set; }
        public bool mAutostart { get; set; }
        public bool mCloseOnComplete { get; set; }

        /// <summary>
        /// Maps repeated &lt;line&gt; elements sitting directly under the root, with no wrapper
        /// element.
        /// </summary>
        [XmlElement("line")]
        public prescriptionLine[] line { get; set; }
    }

    /// <summary>
    /// One line of the prescription, the fields of the portal's line dialog.
    /// </summary>
    public class prescriptionLine
    {
        public string mPerifEnotita { get; set; }
        public string mDimos { get; set; }
        public string mEktasiKila { get; set; }
        public string mKalliergia { get; set; }
        public string mAitia { get; set; }
        public string m_drastiki_ousia { get; set; }
        public string m_skeyasma { get; set; }
        public string m_posotita { get; set; }
        public string m_periexomeno_sysk { get; set; }
        public string m_monada { get; set; }
        public string m_posotita_psekastikou_dialimatos { get; set; }
        public string m_arithmos_efarmogon { get; set; }
        public string m_dosologia { get; set; }
        public string m_mesodiastima_psekasmon { get; set; }
        /// <summary>
        /// When false, m_xrisi_apo_afm names the user's AFM instead.
        /// </summary>
        public bool m_xrisi_apo_ton_idio { get; set; }
        public string m_xrisi_apo_afm { get; set; }
        public string m_diastima_anamonhs { get; set; }
        public string m_syndiasmos_me_alla { get; set; }
        public string m_stadio_efarmogis { get; set; }
        public string m_loipes_odigies { get; set; }
    }
}
