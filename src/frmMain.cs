/*
 * Drives a browser through a web prescription portal so that one prescription described in
 * sample.xml is entered, then records the resulting prescription number in Results.txt and in a
 * SQL Server table. btnStart_Click runs the steps in a fixed order: LoadSettings, then
 * LoadDrivers, then GoToMainPanel, then DoPerscription. DoPerscription reads the edit window's
 * field ids through getEpeksergasiaSintagis and calls AddNewCustomer. If that call creates a
 * customer, the pass ends early and btnStart_Click runs DoPerscription once more. The fields
 * driver, wait, waitMore and js are set by LoadDrivers and shared by every page method. Page
 * element ids are found at run time by matching visible label, button or placeholder text, and
 * every step is reported through mlog.
 */
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace sGeoponos
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Browser session shared by every page method. It is null until LoadDrivers runs, and it
        /// is quit at the end only when the settings ask for it.
        /// </summary>
        IWebDriver              driver          = null;
        /// <summary>
        /// Explicit wait of 30 seconds, used for most popups and message boxes. WebDriverWait.Until
        /// keeps retrying its lambda and ignores element-not-found errors. If nothing is found
        /// before the timeout, it throws WebDriverTimeoutException.
        /// </summary>
        WebDriverWait           wait            = null;
        /// <summary>
        /// Longer 60-second wait, used only for the button that appears after login.
        /// </summary>
        WebDriverWait           waitMore        = null;

        /// <summary>
        /// The same driver seen as a script runner. Most inputs are typed and then set a second
        /// time through the page's own `$` function, so the field ends up holding exactly the value
        /// from the settings.
        /// </summary>
        IJavaScriptExecutor     js              = null;

        /// <summary>
        /// Holds the id of the span whose text is the customer label, as last found by
        /// getEpeksergasiaSintagis.
        /// </summary>
        string mCustomerRootID = "";
        /// <summary>
        /// Set again on every DoPerscription pass. If no button carries the create label, it stays
        /// empty and the later lookup by id throws.
        /// </summary>
        private string btnCreatePrescriptionId = "";
        /// <summary>
        /// Text of the first cell in the row that holds the first actions button, read before the
        /// new prescription is created.
        /// </summary>
        private string LastKnownPrescription = "";
        /// <summary>
        /// The same cell read after the work is done. A result is recorded only when it differs
        /// from LastKnownPrescription.
        /// </summary>
        private string NewPrescription = "";

        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Logs one message to the on-screen text box and to a per-day file in the application
        /// folder. The message is prefixed with a timestamp in the file only, not in the text box.
        /// The yy.MM.dd pattern gives each calendar day its own file, and later runs on the same
        /// day append to it.
        /// </summary>
        private void mlog(string s)
        {
            txtLog.AppendText(s + Environment.NewLine);
            // Every step runs on the UI thread and blocks it with Thread.Sleep. Pumping messages
            // here is what lets the text box repaint while the automation is running.
            Application.DoEvents();
            string filename = @"Log_" + DateTime.Now.ToString("yy.MM.dd") + ".txt";
            string fullPath = System.IO.Path.Combine(Application.StartupPath, filename);
            // The file is opened in append mode with UTF-8, so the Greek labels that are logged
            // come out readable. It is opened and closed again on every call.
            StreamWriter streamWriter = new StreamWriter(fullPath, true, Encoding.UTF8);
            s = DateTime.Now.ToString("yy.MM.dd HH:mm:ss") + " " + s;
            streamWriter.WriteLine(s);
            streamWriter.Close();
        }

        /// <summary>
        /// Records one finished prescription in two places. First it appends a line of the form
        /// "timestamp geoponosID -&gt; prescriptionID" to Results.txt. Then it updates the matching
        /// row in the database table. The text line is written before the database is touched, so
        /// it stays in the file even if the connection or the UPDATE throws.
        /// </summary>
        private void mLogResult(string mGeoponosID, string mPrescriptionID, prescription m_pre)
        {
            string filename = @"Results.txt";
            string fullPath = System.IO.Path.Combine(Application.StartupPath, filename);
            StreamWriter streamWriter = new StreamWriter(fullPath, true, Encoding.UTF8);
            string s = DateTime.Now.ToString("yy.MM.dd HH:mm:ss") + " " + mGeoponosID + " -> " + mPrescriptionID;
            streamWriter.WriteLine(s);
            streamWriter.Close();


            // Builds a SQL Server login connection string from the four database fields in the XML
            // settings.
            string connectionString = "Data Source=" + m_pre.mDBServerName + ";" +
                               "Initial Catalog=" + m_pre.mDBName + ";" +
                               "User ID=" + m_pre.mDBUserName + ";" +
                               "Password=" + m_pre.mDBPassword;


            using (SqlConnection sqlConnection = new SqlConnection(connectionString))
            {
                // A newly constructed SqlConnection is always Closed, so Open runs every time. The
                // using block closes the connection again when it ends.
                if(sqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection.Open();
                }
                // The command text must match the literal "Άμεση Πώληση" exactly. In that case a
                // third date column is also set; any other command sets only the prescription
                // number and its date.
                if (m_pre.mCommand == "Άμεση Πώληση")
                {
                    s = "UPDATE geoponos.dbo.DiatheshFytoprostateytikvn SET DiFySyntagh = @Syntagh, DiFyHmeraSyn = @HmeraSyn, DiFyHmeraOn = @HmeraOn WHERE DiFyCode = @Code";
                }
                else
                {
                    s = "UPDATE geoponos.dbo.DiatheshFytoprostateytikvn SET DiFySyntagh = @Syntagh, DiFyHmeraSyn = @HmeraSyn WHERE DiFyCode = @Code";
                }

                // Only the SQL text is logged; the parameter values do not appear in the log.
                mlog(s);

                SqlCommand sqlCommand = new SqlCommand(s, sqlConnection);
                sqlCommand.Parameters.AddWithValue("@Syntagh", mPrescriptionID);
                // The dates are passed as yyyy-MM-dd strings, not as DateTime values, so the
                // server converts them to the column type. The same day's date fills both date
                // parameters.
                sqlCommand.Parameters.AddWithValue("@HmeraSyn", DateTime.Now.ToString("yyyy-MM-dd"));
                sqlCommand.Parameters.AddWithValue("@HmeraOn", DateTime.Now.ToString("yyyy-MM-dd"));
                // Rows are matched on the Geoponos id from the settings. If no row has that code,
                // ExecuteNonQuery simply affects zero rows and no error is raised.
                sqlCommand.Parameters.AddWithValue("@Code", mGeoponosID);
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blocks the calling (UI) thread. Callers pass mSpeed from the settings, so a single XML
        /// value controls every pause in the flow; when no argument is given, the pause is 1000 ms.
        /// </summary>
        private void mDelay(int aDelay = 1000)
        {
            System.Threading.Thread.Sleep(aDelay);
        }

        /// <summary>
        /// Starts a new browser session that matches mBrowser. Only the exact lowercase values
        /// "chrome" and "firefox" pick those drivers. Any other value, including an empty one,
        /// starts Internet Explorer.
        /// </summary>
        private void LoadDrivers(prescription m_pre)
        {
            // A driver left from an earlier press of Start is quit before a new one starts.
            driver?.Quit();

            // ENABLE BY BROWSER
            // --------------------------------------------------------------

            if(m_pre.mBrowser == "chrome")
            {
                driver = new ChromeDriver();
            }
            else if(m_pre.mBrowser == "firefox")
            {
                driver = new OpenQA.Selenium.Firefox.FirefoxDriver();
            }
            else
            {
                driver = new OpenQA.Selenium.IE.InternetExplorerDriver();
                // Only the Internet Explorer session gets an implicit wait. There, each
                // FindElement keeps polling for up to 50 seconds, and FindElements can take that
                // long before it returns an empty list.
                driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(50);
            }


            // The waits are created fresh for each new driver because a WebDriverWait stays bound
            // to the driver it was built with.
            wait = new WebDriverWait(driver, TimeSpan.FromSeconds(30));
            waitMore = new WebDriverWait(driver, TimeSpan.FromSeconds(60));

            js = driver as IJavaScriptExecutor;
        }

        /// <summary>
        /// Opens the portal start page, dismisses an optional terms popup, and types the username
        /// and password. It then clicks a control at a fixed position if that control exists. Next
        /// it waits up to 60 seconds for the prescribing button, clicks it, and finally navigates
        /// straight to the prescriber page for this username.
        /// </summary>
        private void GoToMainPanel(prescription m_pre)
        {

            string url      = "http://e-services.minagric.gr/";
            string portal   = url + "prescriber/?u=" + m_pre.mUsername;

            string ctl      = "";

            mlog("Procedure Started");
            driver.Navigate().GoToUrl(url);
            mDelay(m_pre.mSpeed);

            // FindElements is used to count matches so that a missing popup gives a count of zero
            // instead of an exception.
            int found = driver.FindElements(By.XPath("//div[2]/div/div/div/div/div/div/span/span")).Count();
            if (found > 0)
            {
                mlog("Accept Terms Popup Found!");
                driver.FindElement(By.XPath("//div[2]/div/div/div/div/div/div/span/span")).Click();
            }
            
            mDelay(m_pre.mSpeed);

            // The first text input on the page is taken as the username box, and the first
            // password input as the password box.
            IWebElement txtUsername = wait.Until(d => d.FindElement(By.XPath("//input[@type='text']")));

            txtUsername.Clear();
            txtUsername.SendKeys(m_pre.mUsername);


            IWebElement txtPassword = wait.Until(d => d.FindElement(By.XPath("//input[@type='password']")));

            txtPassword.Clear();
            txtPassword.SendKeys(m_pre.mPassword);

            // A long absolute path to one element. It is clicked only if present. If it is absent,
            // nothing is clicked and the flow relies on the wait for the next page.
            found = driver.FindElements(By.XPath("//div[@id='login']/div[2]/div/div[2]/div/div/div/div/div/div[2]/div/div/div/div/div/div/div/div/div/div/div[3]/div/div/div[2]/div/div/div/div/div/fieldset/div/div/table/tbody/tr[3]/td[3]/div")).Count();
            if (found > 0)
            {
                driver.FindElement(By.XPath("//div[@id='login']/div[2]/div/div[2]/div/div/div/div/div/div[2]/div/div/div/div/div/div/div/div/div/div/div[3]/div/div/div[2]/div/div/div/div/div/fieldset/div/div/table/tbody/tr[3]/td[3]/div")).Click();
            }

            mDelay(m_pre.mSpeed);

            // This message is written whatever the result of the login. The real check is the
            // 60-second wait below, which throws if the next button never appears.
            mlog("Logged In!");

            /*
             * Βασική Σελίδα
             */
            ctl = "//div[@id='button']/div[2]/div/div[2]/div/div/div[12]/div/div/span/span";
            // The WebDriverTimeoutException from this wait is not caught anywhere. It propagates
            // out of btnStart_Click, so no prescription is attempted after a failed login.
            IWebElement btnPrescribing = waitMore.Until(d => d.FindElement(By.XPath(ctl)));

            mDelay(m_pre.mSpeed);
            btnPrescribing.Click();


            mlog("Πατήθηκε η συνταγογράφηση!");

            mDelay(m_pre.mSpeed);
            // The prescriber address carries the username as a query parameter, so the same
            // account reaches its own prescription list.
            driver.Navigate().GoToUrl(portal);

            mDelay(m_pre.mSpeed);
        }

        /// <summary>
        /// Creates one prescription on the prescriber page. It first records the current top row of
        /// the list and opens a new edit window. Then it fills the customer, date and comments and
        /// lets AddNewCustomer check the customer. If AddNewCustomer set IsNew to true, the method
        /// stops there and the caller must run it again. Otherwise it adds every line from the
        /// settings and applies mCommand. It then reads the top row again and records it if it
        /// changed. It can close the browser and the application afterwards.
        /// </summary>
        private void DoPerscription(prescription m_pre, ref bool IsNew)
        {
            mlog("START PRESCRIPTION WITH IS NEW = " + IsNew.ToString());

            // Only the first button whose visible text is exactly the create label is used. Its id
            // is kept in a field, because ids are read from the page at run time rather than fixed
            // in code.
            List<IWebElement> btns = driver.FindElements(By.TagName("button")).ToList();
            btnCreatePrescriptionId = "";
            foreach (IWebElement element in btns)
            {
                if (element.Text == "Δημιουργία")
                {
                    btnCreatePrescriptionId = element.GetAttribute("id");
                    break;
                }
            }


            btns.Clear();
            // The button list is read again before looking for the actions button, which marks the
            // list row whose first cell is read below.
            btns = driver.FindElements(By.TagName("button")).ToList();

            string btnTag = "";
            foreach (IWebElement element in btns)
            {
                if (element.Text == "Ενέργειες")
                {
                    btnTag = element.GetAttribute("id");
                    break;
                }
            }
            try
            {
                // The XPath goes four levels up from the actions button to its row and takes the
                // first cell's div. The text of that cell is the baseline for telling whether a
                // new prescription appeared.
                IWebElement lastPrecription = driver.FindElement(By.XPath("//button[@id='" + btnTag + "']/../../../../td/div"));
                LastKnownPrescription = lastPrecription.Text;
                mlog("LastKnownPrescription: " + lastPrecription.Text);
            }
            catch (Exception ex)
            {
                mlog(ex.Message);
                // The error is logged and then rethrown. Without a baseline, nothing on this pass
                // continues.
                throw;
            }
            


            IWebElement elmRoot = driver.FindElement(By.XPath("//button[@id='" + btnTag + "']/../../../../../.."));
            IWebElement btnCreatePrescription = driver.FindElement(By.Id(btnCreatePrescriptionId));


            // Clicking create opens the prescription edit window. Its field ids exist only after
            // it has rendered, hence the pause before reading them.
            btnCreatePrescription.Click();

            mDelay(m_pre.mSpeed);
            // Collects the ids of the customer, date and comments inputs and of the window's
            // action buttons.
            EpeksergasiaSintagis EpSynt = getEpeksergasiaSintagis(driver);

            mlog("ES -> " + JsonConvert.SerializeObject(EpSynt));

            #region CREATE A CUSTOMER IF IT IS NEW

            /*
             * CHECK IF THE CUSTOMER IS NEW OR NOT
             * IF IS NEW THEN:
             *      1. CREATE A NEW CUSTOMER AND SAVE
             *      2. REFRESH THE PAGE
             *      3. DO THE PERSCRIPTION FROM THE START
             *   ELSE
             *      1. CONTINUE
            */

            string mElementID = "";
            mlog("SPAN");
            // ID ΠΕΛΑΤΗ
            IWebElement elm_span_pelatis = driver.FindElements(By.Id(EpSynt.idPelatis)).FirstOrDefault();
            // FirstOrDefault gives null when no element has that id. In that case this Clear call
            // throws and the whole Start action stops.
            elm_span_pelatis.Clear();
            // The customer box is filled with the tax number from the settings. AddNewCustomer
            // later decides, from the value the box ends up with, whether the customer already
            // exists.
            elm_span_pelatis.SendKeys(m_pre.mAFM);

            mDelay(m_pre.mSpeed);
            IWebElement elm_span_ImeromeniaSint = driver.FindElements(By.Id(EpSynt.idDateSintagis)).FirstOrDefault();
            elm_span_ImeromeniaSint.Clear();
            elm_span_ImeromeniaSint.SendKeys(m_pre.mDate);

            // The date is typed and then written again through the page's `$` function, so the
            // input holds exactly m_pre.mDate whatever the keystrokes produced.
            js.ExecuteScript("$('#" + EpSynt.idDateSintagis + "').val(arguments[0]);", m_pre.mDate);

            // ΣΧΟΛΙΑ
            IWebElement elm_span_comments = driver.FindElements(By.Id(EpSynt.idComments)).FirstOrDefault();
            elm_span_comments.Clear();
            elm_span_comments.SendKeys(m_pre.mComments);

            js.ExecuteScript("$('#" + EpSynt.idComments + "').val(arguments[0]);", m_pre.mComments);

            // Must come after the customer box is filled, because AddNewCustomer reads that box's
            // value. When it creates a customer, it refreshes the page, which discards this edit
            // window.
            AddNewCustomer(m_pre, driver, EpSynt, ref IsNew);
            #endregion

            // Lines and the final command are handled only when the customer already existed. On
            // the first pass after a customer was created, nothing more happens until
            // btnStart_Click calls again.
            if (!IsNew)
            {
                int ilines      = 0;
                mDelay(m_pre.mSpeed);

                // One pass of this loop adds one line: click add-line, wait for the line window,
                // fill every labelled field found on the page, then press save.
                foreach (prescriptionLine lin in m_pre.line)
                {
                    mDelay(m_pre.mSpeed);
                    mlog("LINE " + ilines.ToString());
                    // The first line reuses the ids read when the window opened. Later lines read
                    // them again, after the previous line has been saved.
                    if (ilines != 0)
                    {
                        // continue to get new fields id
                        EpSynt = getEpeksergasiaSintagis(driver);

                        mlog("ES -> " + JsonConvert.SerializeObject(EpSynt));
                    }
                    ilines++;


                    mlog(EpSynt.idbtnAddLine);
                    IWebElement btnAddLine = driver.FindElement(By.Id(EpSynt.idbtnAddLine));

                    
                    // Opens a new line window on top of the prescription window.
                    btnAddLine.Click();

                    mDelay(m_pre.mSpeed);
                    mlog("LINE IDENTIFICATION");
                    #region LINE IDENTIFICATION BY NAME
                    btns.Clear();


                    // Polls up to five times for more than one window header, meaning the line
                    // window is open, with a pause of mSpeed after each failed check. With mSpeed
                    // at 1000, it gives up after about five seconds and goes on filling fields
                    // anyway.
                    for (int i=0; i < 5; i++)
                    {
                        btns = driver.FindElements(By.ClassName("z-window-header")).ToList();
                        mlog("Elements Found: " + btns.Count );
                        if (btns.Count() > 1)
                        {
                            break;
                        }
                        mDelay(m_pre.mSpeed);
                    }
                    
                    btns.Clear();
                    // Every span on the page is compared with the label texts below. Each match
                    // must be exact, including any trailing " *". The input for a label is found
                    // by going three levels up from the label span and taking the first input or
                    // textarea there.
                    btns = driver.FindElements(By.TagName("span")).ToList();

                    foreach (IWebElement element in btns)
                    {
                        mlog(element.GetAttribute("id") + " - " + element.Text + " - " + element.GetAttribute("placeholder"));

                        if (element.Text == "Περιφερειακή ενότητα *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_perif_enotita = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_perif_enotita = elm_span_perif_enotita.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_perif_enotita.Clear();
                            // This field is set only through the page script; no keys are typed
                            // into it.
                            js.ExecuteScript("$('#" + elm_input_perif_enotita.GetAttribute("id") + "').val(arguments[0]);", lin.mPerifEnotita);
                            mDelay(m_pre.mSpeed);
                            mlog("Περιφερειακή ενότητα - ID: " + elm_input_perif_enotita.GetAttribute("id"));
                        }
                        else if (element.Text == "Δήμος *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_dimos = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_dimos = elm_span_dimos.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_dimos.Clear();
                            js.ExecuteScript("$('#" + elm_input_dimos.GetAttribute("id") + "').val(arguments[0]);", lin.mDimos);
                            mlog("Δήμος - ID: " + elm_input_dimos.GetAttribute("id"));
                        }
                        else if (element.Text == "Έκταση/Κιλά")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_ektasi_kila = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_ektasi_kila = elm_span_ektasi_kila.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_ektasi_kila.Clear();
                            js.ExecuteScript("$('#" + elm_input_ektasi_kila.GetAttribute("id") + "').val(arguments[0]);", lin.mEktasiKila);
                            mlog("Έκταση/Κιλά - ID: " + elm_input_ektasi_kila.GetAttribute("id"));
                        }
                        else if (element.Text == "Καλλιέργεια *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_kalliergeia = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_kalliergeia = elm_span_kalliergeia.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_kalliergeia.Clear();
                            mDelay(m_pre.mSpeed);
                            js.ExecuteScript("$('#" + elm_input_kalliergeia.GetAttribute("id") + "').val(arguments[0]);", lin.mKalliergia);
                            mlog("Καλλιέργεια * - ID: " + elm_input_kalliergeia.GetAttribute("id"));

                            mElementID = elm_input_kalliergeia.GetAttribute("id");
                            // The dropdown button id comes from the input id. For example, an
                            // input id "x1-real" gives the button "x1-btn" and the popup "x1-pp".
                            // Replace changes every occurrence of "-real", not only the last.
                            string mButtonID = mElementID.Replace("-real", "-btn");
                            IWebElement elm_btn_kalliergia = elm_span_kalliergeia.FindElements(By.Id(mButtonID)).FirstOrDefault();
                            elm_btn_kalliergia.Click();
                            mDelay(m_pre.mSpeed);
                            try
                            {
                                string mPopupID = mElementID.Replace("-real", "-pp");
                                // Takes the first cell of the first table row in the dropdown
                                // popup. If it does not appear within 30 seconds, the error is
                                // only logged and the rest of the labels are still filled.
                                IWebElement select_kalliergeia = wait.Until(d => d.FindElement(By.XPath("//*[@id='"+mPopupID+"']//table//td[1]")));

                                select_kalliergeia.Click();
                            }
                            catch (Exception ex)
                            {
                                mlog(ex.Message);
                            }

                        }
                        else if (element.Text == "Αιτία *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_aitia = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_aitia = elm_span_aitia.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_aitia.Clear();
                            js.ExecuteScript("$('#" + elm_input_aitia.GetAttribute("id") + "').val(arguments[0]);", lin.mAitia);
                            mDelay(m_pre.mSpeed);
                            mlog("Αιτία * - ID: " + elm_input_aitia.GetAttribute("id"));
                        }
                        else if (element.Text == "Δραστική Ουσία *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_drastiki_ousia = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_drastiki_ousia = elm_span_drastiki_ousia.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_drastiki_ousia.Clear();
                            elm_input_drastiki_ousia.SendKeys(lin.m_drastiki_ousia);
                            // Keys are typed with the raw value, and then the field is overwritten
                            // through the script with the trimmed value. The trimmed text is what
                            // remains in the field.
                            js.ExecuteScript("$('#" + elm_input_drastiki_ousia.GetAttribute("id") + "').val(arguments[0]);", lin.m_drastiki_ousia.Trim());
                            mDelay(m_pre.mSpeed);
                            mlog("Δραστική Ουσία * - ID: " + elm_input_drastiki_ousia.GetAttribute("id"));

                            mElementID  = elm_input_drastiki_ousia.GetAttribute("id");
                            string mButtonID = mElementID.Replace("-real", "-btn");
                            mDelay(m_pre.mSpeed);
                            mlog("Clicking Button [" + mButtonID + "]");
                            IWebElement elm_btn_drastiki_ousia = driver.FindElements(By.Id(mButtonID)).FirstOrDefault();

                            // The dropdown button is clicked twice: once through WebDriver and
                            // once through the page script.
                            elm_btn_drastiki_ousia.Click();
                            js.ExecuteScript("$('#" + mButtonID + "').click();");

                            mlog("Button [" + mButtonID + "] clicked!");


                            mDelay(m_pre.mSpeed);

                            try
                            {
                                string mPopupID = mElementID.Replace("-real", "-pp");
                                mlog("Wait for list Button [" + mPopupID + "]");
                                mDelay(m_pre.mSpeed);
                                // Here the second table row of the popup is taken, not the first
                                // as for the crop field.
                                IWebElement select_drastiki_ousia = wait.Until(d => d.FindElement(By.XPath("//*[@id='" + mPopupID + "']//table//tr[2]//td[1]/div")));
                                select_drastiki_ousia.Click();

                                mlog("Clicked [" + select_drastiki_ousia.GetAttribute("id") + "]");


                            }
                            catch (Exception ex)
                            {
                                mlog(ex.Message);
                            }

                        }
                        else if (element.Text == "Σκεύασμα *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_skevasma = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_skevasma = elm_span_skevasma.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_skevasma.Clear();
                            elm_input_skevasma.SendKeys(lin.m_skeyasma);
                            js.ExecuteScript("$('#" + elm_input_skevasma.GetAttribute("id") + "').val(arguments[0]);", lin.m_skeyasma.Trim());
                            mDelay(m_pre.mSpeed);
                            mlog("Σκεύασμα * - ID: " + elm_input_skevasma.GetAttribute("id"));
                        }
                        else if (element.Text == "Ποσότητα *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_posotita = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_posotita = elm_span_posotita.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_posotita.Clear();
                            // Quantity and package content are only typed; no script value is set
                            // for them.
                            elm_input_posotita.SendKeys(lin.m_posotita);
                            mlog("Ποσότητα * - ID: " + elm_input_posotita.GetAttribute("id"));
                        }
                        else if (element.Text == "Περ/νο Συσκευασίας*")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_sysk = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_sysk = elm_span_sysk.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_sysk.Clear();
                            elm_input_sysk.SendKeys(lin.m_periexomeno_sysk);
                            mlog("Περ/νο Συσκευασίας* - ID: " + elm_input_sysk.GetAttribute("id"));
                        }
                        else if (element.Text == "Μονάδα Μέτρησης *")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_monada = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_monada = elm_span_monada.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_monada.Clear();
                            elm_input_monada.SendKeys(lin.m_monada);
                            js.ExecuteScript("$('#" + elm_input_monada.GetAttribute("id") + "').val(arguments[0]);", lin.m_monada);
                            mlog("Μονάδα Μέτρησης * - ID: " + elm_input_monada.GetAttribute("id"));
                        }
                        else if (element.Text == "Ποσότητα ψεκαστικού διαλύματος")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_dialima = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            // These free-text fields are looked up as textarea elements, not as
                            // input elements.
                            IWebElement elm_input_dialima = elm_span_dialima.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_dialima.Clear();
                            elm_input_dialima.SendKeys(lin.m_posotita_psekastikou_dialimatos);
                            mlog("Ποσότητα ψεκαστικού διαλύματος - ID: " + elm_input_dialima.GetAttribute("id"));
                        }
                        else if (element.Text == "Αριθμός εφαρμογών")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_arithmos_efar = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_arithmos_efar = elm_span_arithmos_efar.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_arithmos_efar.Clear();
                            elm_input_arithmos_efar.SendKeys(lin.m_arithmos_efarmogon);

                            mlog("Αριθμός εφαρμογών - ID: " + elm_input_arithmos_efar.GetAttribute("id"));
                        }
                        else if (element.Text == "Δοσολογία")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_dosologia = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_dosologia = elm_span_dosologia.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_dosologia.Clear();
                            elm_input_dosologia.SendKeys(lin.m_dosologia);

                            mlog("Δοσολογία - ID: " + elm_input_dosologia.GetAttribute("id"));
                        }
                        else if (element.Text == "Μεσοδιάστημα Ψεκασμών")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_mesodiastima_psek = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_mesodiastima_psek = elm_span_mesodiastima_psek.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_mesodiastima_psek.Clear();
                            elm_input_mesodiastima_psek.SendKeys(lin.m_mesodiastima_psekasmon);

                            mlog("Μεσοδιάστημα Ψεκασμών - ID: " + elm_input_mesodiastima_psek.GetAttribute("id"));
                        }
                        else if (element.Text == "Χρήση από τον Ιδιο" && lin.m_xrisi_apo_ton_idio == true)
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_radio = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_radio = elm_span_radio.FindElements(By.TagName("input")).FirstOrDefault();

                            // The radio button is clicked only through a script trigger, not
                            // through WebDriver.
                            js.ExecuteScript("$('#" + elm_input_radio.GetAttribute("id") + "').trigger('click');");
                            mlog("Χρήση από τον Ιδιο - ID: " + elm_input_radio.GetAttribute("id"));

                        }
                        else if (element.Text == "Επιλογη Χρήστη" && lin.m_xrisi_apo_ton_idio == false)
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_VAT_via = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_VAT_via = elm_span_VAT_via.FindElements(By.TagName("input")).FirstOrDefault();
                            elm_input_VAT_via.Clear();
                            elm_input_VAT_via.SendKeys(lin.m_xrisi_apo_afm);
                            mlog("Επιλογη Χρήστη - ID: " + elm_input_VAT_via.GetAttribute("id"));
                        }
                        else if (element.Text == "Διάστημα αναμονής προ συγκομιδής")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_diastima_anam_preSyg = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_diastima_anam_preSyg = elm_span_diastima_anam_preSyg.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_diastima_anam_preSyg.Clear();
                            elm_input_diastima_anam_preSyg.SendKeys(lin.m_diastima_anamonhs);
                            mlog("Διάστημα αναμονής προ συγκομιδής - ID: " + elm_input_diastima_anam_preSyg.GetAttribute("id"));
                        }
                        else if (element.Text == "Συνδυασμός με άλλα γεωργικά φάρμακα")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_syn_me_alla = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_syn_me_alla = elm_span_syn_me_alla.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_syn_me_alla.Clear();
                            elm_input_syn_me_alla.SendKeys(lin.m_syndiasmos_me_alla);
                            mlog("Συνδυασμός με άλλα γεωργικά φάρμακα - ID: " + elm_input_syn_me_alla.GetAttribute("id"));
                        }
                        else if (element.Text == "Στάδιο Εφαρμογής")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_stadio_ef = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_stadio_ef = elm_span_stadio_ef.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_stadio_ef.Clear();
                            elm_input_stadio_ef.SendKeys(lin.m_stadio_efarmogis);
                            mlog("Στάδιο Εφαρμογής - ID: " + elm_input_stadio_ef.GetAttribute("id"));
                        }
                        else if (element.Text == "Λοιπές Οδηγίες")
                        {
                            mElementID = element.GetAttribute("id");
                            IWebElement elm_span_loipes_odigies = driver.FindElement(By.XPath("//span[@id='" + mElementID + "']/../../.."));
                            IWebElement elm_input_loipes_odigies = elm_span_loipes_odigies.FindElements(By.TagName("textarea")).FirstOrDefault();
                            elm_input_loipes_odigies.Clear();
                            // Text longer than 150 characters is cut to its first 150 characters;
                            // a 200-character text keeps characters 0 to 149. The same cut value
                            // is then written again through the script.
                            elm_input_loipes_odigies.SendKeys(lin.m_loipes_odigies.Length > 150 ? lin.m_loipes_odigies.Substring(0, 150) : lin.m_loipes_odigies);
                            js.ExecuteScript("$('#" + elm_input_loipes_odigies.GetAttribute("id") + "').val(arguments[0]);", (lin.m_loipes_odigies.Length > 150 ? lin.m_loipes_odigies.Substring(0, 150) : lin.m_loipes_odigies));
                            mlog("Λοιπές Οδηγίες - ID: " + elm_input_loipes_odigies.GetAttribute("id"));
                        }
                    }
                    #endregion

                    #region Save line
                    // The first button labelled as save is clicked, and it is found again by its
                    // id first. If no such button exists, the line is not saved and the loop moves
                    // on to the next line.
                    btns.Clear();
                    btns = driver.FindElements(By.TagName("button")).ToList();
                    foreach (IWebElement element in btns)
                    {
                        if (element.Text == "Αποθήκευση")
                        {
                            IWebElement elm_btn_save = driver.FindElement(By.Id(element.GetAttribute("id")));

                            elm_btn_save.Click();
                            break;
                        }
                    }
                    #endregion
                }

                mDelay(m_pre.mSpeed);

                // The settings command must match one of the two button labels exactly. Any other
                // value leaves the prescription without either final action, but its result is
                // still read below.
                if (m_pre.mCommand == "Οριστικοποίηση")
                {
                    #region Press Orisitikopoiisi
                    try
                    {
                        btns.Clear();
                        btns = driver.FindElements(By.TagName("button")).ToList();
                        foreach (IWebElement element in btns)
                        {

                            if (element.Text == "Οριστικοποίηση")
                            {
                                // The button id comes from the latest read of the window's ids. It
                                // is clicked once through WebDriver and once through the script.
                                IWebElement elm = driver.FindElement(By.Id(EpSynt.idbtnOristikopoiisi));
                                elm.Click();
                                js.ExecuteScript("$('#" + elm.GetAttribute("id") + "')[0].click();");

                                break;
                            }
                        }
                        try
                        {
                            // Waits up to 30 seconds for the confirmation box. Its label is
                            // accepted in either of two look-alike spellings written with
                            // different character sets.
                            IWebElement elm_btn_ok = wait.Until(d => d.FindElement(By.ClassName("z-messagebox-button")));
                            if (elm_btn_ok.Text == "OK" || elm_btn_ok.Text == "ΟΚ")
                            {
                                elm_btn_ok.Click();
                            }

                        }
                        catch (Exception ex)
                        {
                            mlog(ex.Message);
                            // If the confirmation box never shows up, the method returns at once.
                            // The new prescription number is then not read or recorded, and the
                            // close step is skipped.
                            return;
                        }



                    }
                    catch (Exception ex)
                    {
                        // Other errors in this block are only logged, and the flow still goes on
                        // to read the result row.
                        mlog(ex.Message);
                    }
                    #endregion
                }
                else if (m_pre.mCommand == "Άμεση Πώληση")
                {
                    try
                    {
                        // The button is focused, then clicked once through WebDriver and once
                        // through the script before the sale popup is filled.
                        js.ExecuteScript("$('#" + EpSynt.idbtnAmesiPolisi + "')[0].focus();");
                        IWebElement elm_btn_AmesiPolisi = driver.FindElement(By.Id(EpSynt.idbtnAmesiPolisi));
                        elm_btn_AmesiPolisi.Click();

                        js.ExecuteScript("$('#" + EpSynt.idbtnAmesiPolisi + "')[0].click();");

                        mDelay(m_pre.mSpeed);

                        // Fills the invoice number and date in the popup that this button opened,
                        // and then presses that popup's first button.
                        AmesiPolisiType(m_pre, driver);


                        mlog("PAME GIA EKTYPOSI");
                        // Refreshes the page and chooses the print action from the row's actions
                        // menu.
                        EktiposiSyntagis(m_pre, driver);

                    }
                    catch (Exception ex)
                    {
                        mlog(ex.Message);
                    }
                }
                // Reset before reading, so a failing lookup below does not leave an older value to
                // compare against.
                NewPrescription = "";
                btns.Clear();
                // GOIND TO GET THE SYNTAGES ID 
                btns = driver.FindElements(By.TagName("button")).ToList();

                btnTag = "";
                foreach (IWebElement element in btns)
                {
                    if (element.Text == "Ενέργειες")
                    {
                        btnTag = element.GetAttribute("id");
                        break;
                    }
                }


                // The same XPath as the baseline read. If the actions button is missing,
                // FindElement throws here and the exception leaves btnStart_Click.
                IWebElement resultPrescription = driver.FindElement(By.XPath("//button[@id='" + btnTag + "']/../../../../td/div"));
                NewPrescription = resultPrescription.Text;

                // If the top row still shows the same text as before, for example "A" before and
                // "A" after, nothing is written to Results.txt or to the database.
                if (NewPrescription != LastKnownPrescription)
                {
                    mLogResult(m_pre.mGeoponosID.ToString(), NewPrescription, m_pre);
                }

                // Quits the browser with its driver and exits the application only when the XML
                // asks for it; otherwise both stay open.
                if (m_pre.mCloseOnComplete)
                {
                    // The browser and the application close only when mCloseOnComplete is true;
                    // otherwise both stay open.
                    driver.Quit();
                    Application.Exit();
                }



            }


        }


        /// <summary>
        /// Fills the direct-sale popup. Its inputs are taken in page order from the first element
        /// with that content class: the first input gets the invoice number, the second gets the
        /// invoice date, and any further inputs are left untouched. It then clicks only the first
        /// button in that popup content, once through WebDriver and once through the script. It
        /// works on the shared driver field.
        /// </summary>
        private void AmesiPolisiType(prescription m_pre, IWebDriver drv)
        {
            List<IWebElement> btns = driver.FindElement(By.ClassName("z-popup-content")).FindElements(By.TagName("input")).ToList();

            int iinputs = 0;
            foreach (var element in btns)
            {
                mlog("ΑΜΕΣΗ ΠΩΛΗΣΗ: " + element.GetAttribute("id"));
                
                if (iinputs == 0)
                {
                    element.Clear();
                    element.SendKeys(m_pre.mInvoiceNumber);
                    js.ExecuteScript("$('#" + element.GetAttribute("id") + "').val(arguments[0]);", m_pre.mInvoiceNumber);
                }
                else
                {
                    element.Clear();
                    element.SendKeys(m_pre.mInvoiceDate);
                    js.ExecuteScript("$('#" + element.GetAttribute("id") + "').val(arguments[0]);", m_pre.mInvoiceDate);
                    break;
                }
                iinputs++;
            }
            btns.Clear();
            btns = driver.FindElement(By.ClassName("z-popup-content")).FindElements(By.TagName("button")).ToList();
            foreach (IWebElement element in btns)
            {
                mlog("ΑΜΕΣΗ ΠΩΛΗΣΗ - BUTTON: " + element.GetAttribute("id"));

                element.Click();
                js.ExecuteScript("$('#" + element.GetAttribute("id") + "').click();");
                break;
            }


        }

        /// <summary>
        /// Refreshes the page after two pauses and opens the actions menu of the first button with
        /// that label. It then waits for the menu and clicks its second item through the script; if
        /// the menu has only one item, nothing is clicked. After that it presses the first button
        /// of the popup content that is shown.
        /// </summary>
        private void EktiposiSyntagis(prescription m_pre, IWebDriver drv)
        {
            mDelay(m_pre.mSpeed);

            mDelay(m_pre.mSpeed);
            drv.Navigate().Refresh();
            mDelay(m_pre.mSpeed);
            List<IWebElement> btns = drv.FindElements(By.TagName("button")).ToList();
            foreach (IWebElement element in btns)
            {
                mlog("Ενέργειες -> BUTTON: " + element.GetAttribute("id"));
                mlog("Ενέργειες -> TEXT: " + element.Text);

                if (element.Text == "Ενέργειες")
                {
                    mlog("Ενέργειες -> CLICK_BUTTON: " + element.GetAttribute("id"));
                    element.Click();
                    js.ExecuteScript("$('#" + element.GetAttribute("id") + "')[0].click();");
                    mDelay(m_pre.mSpeed);
                    break;
                }
            }
            btns.Clear();

            IWebElement menuPopup = wait.Until(d => d.FindElement(By.ClassName("z-menupopup-content")));
            btns = menuPopup.FindElements(By.TagName("li")).ToList();

            int iitems = 0;
            foreach (IWebElement element in btns)
            {
                mlog("Εκτυπωση Συνταγης: " + element.GetAttribute("id")); 

                if (iitems == 0)
                {
                    iitems++;
                    continue;
                }
                js.ExecuteScript("$('#" + element.GetAttribute("id") + "')[0].click();");
                break;
                
            }
            btns.Clear();

            btns = drv.FindElement(By.ClassName("z-popup-content")).FindElements(By.TagName("button")).ToList();
            foreach (IWebElement element in btns)
            {
                mlog("ΑΜΕΣΗ ΠΩΛΗΣΗ - BUTTON: " + element.GetAttribute("id"));

                element.Click();
                js.ExecuteScript("$('#" + element.GetAttribute("id") + "').click();");
                break;
            }
        }

        /// <summary>
        /// Reads the value of the customer box after the tax number has been typed into it. Only a
        /// value longer than 10 characters counts as an existing customer. An 11-character value
        /// sets IsNew to false. A value of 10 characters or fewer leads to creating the customer
        /// with the tax number and names from the settings, saving, and refreshing the page; IsNew
        /// is then set to true.
        /// </summary>
        private void AddNewCustomer(prescription m_pre, IWebDriver drv, EpeksergasiaSintagis EpSynt, ref bool IsNew)
        {

            /*
             * ΑΝΑΖΗΤΗΣΗ ΠΕΛΑΤΗ 
             * 
             * ΑΝ ΔΕΝ ΥΠΑΡΧΕΙ
             *      ΚΑΤΑΧΩΡΗΣΗ ΠΕΛΑΤΗ
             *      ΑΝΑΖΗΤΗΣΗ ΠΕΛΑΤΗ (ΚΑΛΕΙΤΑΙ ΞΑΝΑ ΜΕ THE ISNEW = FALSE)

             *  ΑΛΛΩΣ
             *      MOVE ON  
             */

            mDelay(m_pre.mSpeed);


            List<IWebElement> inputs = drv.FindElements(By.TagName("input")).ToList();


            IWebElement elm_span_pelatis = drv.FindElement(By.Id(EpSynt.idPelatis));
            string customer = elm_span_pelatis.GetAttribute("value");

            // With the existing-customer check, a 10-character value still goes to customer
            // creation.
            if (customer.Length > 10) // found a VAT 
            {
                mlog("Ο πελάτης έχει καταχωρηθεί!");
                IsNew = false;
            }
            else
            {
                // ADD A NEW CUSTOMER

                IsNew = true;

                inputs.Clear();
                
                // WHERE IS THE ADD BUTTON
                List<IWebElement> btns = drv.FindElements(By.TagName("button")).ToList();
                string btnTag = "";
                foreach (IWebElement element in btns)
                {
                    if (element.Text == "Προσθήκη Πελάτη")
                    {
                        btnTag = element.GetAttribute("id");
                        break;
                    }
                }

                // If no button carries the add-customer label, btnTag stays empty and this lookup
                // throws.
                IWebElement btnPelatis = drv.FindElement(By.Id(btnTag));
                btnPelatis.Click();
                string cWindow = "";
                bool win = false;
                // Checks the window headers up to three times, with a pause of mSpeed between
                // tries, looking for the customer details window. If it never appears, cWindow
                // stays empty and the lookup by that id below throws.
                for (int i = 0; i < 3; i++)
                {
                    btns.Clear();
                    
                    btns = drv.FindElements(By.ClassName("z-window-header")).ToList();
                    foreach (IWebElement element in btns)
                    {
                        mlog(element.Text);
                        if (element.Text == "Διαμόρφωση Στοιχείων Πελάτη")
                        {
                            cWindow = element.GetAttribute("id");
                            win = true;
                            break;
                        }
                    }
                    if (win)
                    {
                        break;  
                    }
                    mDelay(m_pre.mSpeed);
                }
                // The header id is turned into the window body id. For example, "w5-cap" becomes
                // "w5-cave", and that body holds the customer inputs.
                cWindow = cWindow.Replace("-cap", "-cave");
                btns.Clear();

                btns = drv.FindElement(By.Id(cWindow)).FindElements(By.TagName("input")).ToList();
                string afm = "";
                string Fname = "";
                string Lname = "";
                foreach (IWebElement element in btns)
                {
                    mlog(element.GetAttribute("id") + " ->" + element.GetAttribute("placeholder"));

                    string k = element.GetAttribute("id");
                    string v = element.GetAttribute("placeholder");

                    // Inputs are told apart by their trimmed placeholder text. When several share
                    // a placeholder, the last one found wins.
                    if (v.Trim() == "Καταχωρήστε ΑΦΜ Πελάτη")
                    {
                        afm = k;
                    }
                    if (v.Trim() == "Καταχωρήστε Επώνυμο Πελάτη")
                    {
                        Lname = k;
                    }
                    if (v.Trim() == "Καταχωρήστε Όνομα Πελάτη")
                    {
                        Fname = k;
                    }
                }

                IWebElement elm_afm = drv.FindElement(By.Id(afm));
                elm_afm.Clear();
                elm_afm.SendKeys(m_pre.mAFM);
                js.ExecuteScript("$('#" + afm + "').val(arguments[0]);", m_pre.mAFM);

                IWebElement elm_LastName = drv.FindElement(By.Id(Lname));
                elm_LastName.Clear();
                elm_LastName.SendKeys(m_pre.mLastName);
                js.ExecuteScript("$('#" + Lname + "').val(arguments[0]);", m_pre.mLastName);

                mDelay(m_pre.mSpeed);

                IWebElement elm_FirstName = drv.FindElement(By.Id(Fname));
                elm_FirstName.Clear();
                elm_FirstName.SendKeys(m_pre.mFirstName);
                mDelay(m_pre.mSpeed);
                js.ExecuteScript("$('#" + Fname + "').val(arguments[0]);", m_pre.mFirstName);

                // After the first name is set, the cursor moves back into the last-name input, and
                // the code pauses before saving.
                elm_LastName.Click();
                mDelay(m_pre.mSpeed);



                btns.Clear();

                btns = drv.FindElement(By.Id(cWindow)).FindElements(By.TagName("button")).ToList();
                foreach (IWebElement element in btns)
                {
                    mlog(element.GetAttribute("id") + " ->" + element.Text);
    
                    string k = element.GetAttribute("id");
                    string v = element.Text;
                    
                    if (v == "Αποθήκευση")
                    {
                        // Only the first button labelled as save inside the customer window is
                        // clicked, and only through the script.
                        js.ExecuteScript("$('#" + k + "')[0].click();");
                        break;
                    }
                }

                mDelay(m_pre.mSpeed);
                // The refresh throws away the open edit window. The caller stops this pass and
                // starts over on a page where the customer now exists.
                drv.Navigate().Refresh();
                mlog("REFRESHED 1");
                mDelay(m_pre.mSpeed);
            }
        }
        /// <summary>
        /// Builds the id map of the open prescription edit window. First it checks the window
        /// headers up to three times, with no pause between tries, and goes on whether or not the
        /// header is found. Then it maps the customer, date and comments labels to the input or
        /// textarea under each label. Finally it maps button labels to button ids. Labels that are
        /// missing leave their property unset. Because the loops never break, a label that appears
        /// twice keeps the id of the last match.
        /// </summary>
        private EpeksergasiaSintagis getEpeksergasiaSintagis(IWebDriver drv)
        {
            List<IWebElement> btns = driver.FindElements(By.TagName("input")).ToList();
            EpeksergasiaSintagis EpSynt = new EpeksergasiaSintagis();
            
            string headerWindow = "";
            string elmSpanID = "";
            bool HFound = false;
            for (int i = 0; i < 3; i++)
            {
                btns.Clear();

                // The three tries run back to back without mDelay, so they only catch a window
                // that is already in the page.
                btns = drv.FindElements(By.ClassName("z-window-header")).ToList();
                foreach (IWebElement element in btns)
                {
                    mlog("ΑΝΑΖΗΤΗΣΗ ΠΑΡΑΘΥΡΟΥ [Επεξεργασίας Συνταγής]" + element.Text);
                    if (element.Text == "Επεξεργασίας Συνταγής")
                    {
                        headerWindow = element.GetAttribute("id");
                        HFound = true;
                        break;
                    }
                }
                if (HFound)
                {
                    break;
                }
            }


            btns.Clear();
            btns = driver.FindElements(By.TagName("span")).ToList();

            foreach (IWebElement element in btns)
            {
                mlog(element.GetAttribute("id") + " - " + element.Text + " - " + element.GetAttribute("placeholder"));

                if (element.Text == "Πελάτης")
                {
                    elmSpanID = element.GetAttribute("id");
                    // Also stored in a field, outside the returned object.
                    mCustomerRootID = elmSpanID;
                    IWebElement elm_span_pelatis = driver.FindElement(By.XPath("//span[@id='" + elmSpanID + "']/../../.."));            
                    IWebElement elm_pelatis = elm_span_pelatis.FindElements(By.TagName("input")).FirstOrDefault();
                    // The customer entry is the first input three levels above its label span.
                    EpSynt.idPelatis = elm_pelatis.GetAttribute("id");
                }
                else if (element.Text == "Ημερομηνία Συνταγής")
                {
                    elmSpanID = element.GetAttribute("id");

                    IWebElement elm_span_ImeromeniaSint = driver.FindElement(By.XPath("//span[@id='" + elmSpanID + "']/../../.."));
                    IWebElement elm_ImeromeniaSint = elm_span_ImeromeniaSint.FindElements(By.TagName("input")).FirstOrDefault();
                    EpSynt.idDateSintagis = elm_ImeromeniaSint.GetAttribute("id");
                }
                else if (element.Text == "Σχόλια")
                {
                    elmSpanID = element.GetAttribute("id");

                    IWebElement elm_span_comments = driver.FindElement(By.XPath("//span[@id='" + elmSpanID + "']/../../.."));
                    // Comments are held in a textarea, not an input, unlike the customer and date
                    // fields.
                    IWebElement elm_comments = elm_span_comments.FindElements(By.TagName("textarea")).FirstOrDefault();
                    EpSynt.idComments = elm_comments.GetAttribute("id");
                }

            }

            btns.Clear();
            // All buttons on the page are scanned, so a label that also appears outside the edit
            // window can replace the id found first.
            btns = driver.FindElements(By.TagName("button")).ToList();

            foreach (IWebElement element in btns)
            {
                mlog(element.GetAttribute("id") + " - " + element.Text + " - " + element.GetAttribute("placeholder"));

                if (element.Text == "Προσθήκη Πελάτη")
                {
                    EpSynt.idbtnAddCustomer = element.GetAttribute("id");
                }
                else if (element.Text == "Οριστικοποίηση")
                {
                    EpSynt.idbtnOristikopoiisi = element.GetAttribute("id");
                }
                else if (element.Text == "Άμεση Πώληση")
                {
                    EpSynt.idbtnAmesiPolisi = element.GetAttribute("id");
                }
                else if (element.Text == "Προσθήκη Νέας Γραμμής")
                {
                    EpSynt.idbtnAddLine = element.GetAttribute("id");
                }
                else if (element.Text == "Προσωρινή Αποθήκευση")
                {
                    EpSynt.idbtnProsoriniApoth = element.GetAttribute("id");
                }
                else if (element.Text == "Ακύρωση")
                {
                    EpSynt.idbtnCancel = element.GetAttribute("id");
                }
            }
            // return an object with all the field
            
            return EpSynt;

        }


        /// <summary>
        /// Reads sample.xml from the application folder and deserializes it into a prescription. It
        /// is called on each Start, so changes to the file apply on the next run.
        /// </summary>
        private prescription LoadSettings()
        {
            prescription perscription = new prescription();

            var xmldata = "";
            // A missing file ends the process at once with exit code 1, after the message has been
            // logged and shown.
            if (!File.Exists(Application.StartupPath + "\\sample.xml"))
            {
                string Message = "Δεν βρέθηκε το αρχείο sample.xml! H εφαρμογή θα τερματιστεί!";
                mlog(Message);
                MessageBox.Show(Message, "Προσοχή!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }

            using (var sr = new StreamReader(Application.StartupPath + "\\sample.xml"))
            {
                // The whole file is read into memory first, and the deserializer then reads it
                // from a StringReader.
                xmldata = sr.ReadToEnd();
            }

            var deserializer = new XmlSerializer(typeof(prescription));

            using (TextReader reader = new StringReader(xmldata))
            {
                try
                {
                    perscription = (prescription)deserializer.Deserialize(reader);
                }
                catch (Exception ex)
                {
                    mlog(ex.Message);
                    string Message = "Tο αρχείο sample.xml δεν έχει την αναμενόμενη μορφή!" + Environment.NewLine +
                        ex.Message + Environment.NewLine +
                        "H εφαρμογή θα τερματιστεί!";
                    MessageBox.Show(Message, "Προσοχή!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Application.Exit only asks the message loop to close. The rethrow below
                    // still carries the error up to frmMain_Load or btnStart_Click.
                    Application.Exit();
                    throw;
                }

            }
            return perscription;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {

            // The title shows the product version from the assembly.
            this.Text = $"Geoponos Connector - v.{Application.ProductVersion}";
            
            // Runs here so that a missing or broken settings file stops the application before
            // anything else happens.
            prescription perscription = LoadSettings();

            if (perscription.mAutostart == true)
            {
                // With autostart on, the whole browser flow runs inside the Load event before the
                // form is first drawn, and the form is hidden afterwards. The settings are read a
                // second time inside btnStart_Click.
                btnStart_Click(btnStart, EventArgs.Empty);
                this.Hide();
            }

        }

        /// <summary>
        /// Runs the full flow once from fresh settings and a new browser session. When the first
        /// DoPerscription pass had to create the customer, it runs exactly one more pass. A second
        /// pass that again reports a new customer is not retried.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            prescription perscription = LoadSettings();
            LoadDrivers(perscription);
            GoToMainPanel(perscription);

            bool IsNew = false;

            DoPerscription(perscription, ref IsNew);

            if (IsNew == true)
            {
                // IsNew is cleared before the second call. AddNewCustomer sets it again from the
                // page.
                IsNew = false;
                DoPerscription(perscription, ref IsNew);
            }
        }

        /// <summary>
        /// Minimizing hides the form and shows the tray icon with a 500 ms balloon. Returning to
        /// the normal state hides the icon again.
        /// </summary>
        private void frmMain_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(500);
                // The balloon text, title and icon are set after ShowBalloonTip, so they apply to
                // the next balloon. The values match the ones set in the designer code.
                notifyIcon.BalloonTipText = "Η εφαρμογή συνεχίζει να εκτελείται...";
                notifyIcon.BalloonTipTitle = "Γεωπόνος Connector ";
                notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                // Hide the form
                this.Hide();
            }
            else if (this.WindowState == FormWindowState.Normal)
            {
                notifyIcon.Visible = false;
            }
        }

        /// <summary>
        /// The designer wires both MouseClick and MouseDoubleClick to this handler, so a single
        /// click on the tray icon restores the form.
        /// </summary>
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            notifyIcon.Visible = false;
            this.Show();
            WindowState = FormWindowState.Normal;

        }

        /// <summary>
        /// The designer hides this button. It only loads sample.xml, which shows the same error
        /// messages as a normal start when the file is missing or malformed.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            LoadSettings();
        }
    }
}
