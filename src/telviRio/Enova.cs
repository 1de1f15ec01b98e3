/*
 * Builds SQL Server connection settings, lists the user databases on a server, reads employee and
 * contractor records from each database and writes them all into one XML file, or writes a small
 * XML report on whether a connection works. Settings travel as DbConfig objects: ReadRegistry,
 * createDatabaseConfig or getSimpleDataDict produce them, ReadConfigDatabase expands one
 * server-level config into one config per database, and GetAllData passes each of those to
 * ReadDatabaseData. Every method here that connects turns its DbConfig into a connection string
 * through getConnectionString, which branches on the Authorization text. ReadDatabaseData also
 * needs two line-based lookup files beside the executable and copies them in on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Xml.Serialization;

namespace telviRio
{
    /// <summary>
    /// Each reading method builds its own SqlConnection from a DbConfig, and SqlDataAdapter.Fill
    /// opens it as needed, so no connection is shared between methods.
    /// </summary>
    class Enova
    {
        /// <summary>
        /// Written out as the RawConfig element of the connection report; no method in this class
        /// assigns it, so it holds whatever the caller set, null by default.
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// GetAllData replaces this with a new list on every call and fills it with one
        /// ProfileRecord per database, in dictionary enumeration order.
        /// </summary>
        public List<ProfileRecord> profilesDataList;

        /// <summary>
        /// Builds an integrated-security config for a local named instance when the setup key
        /// exists, and otherwise returns a config whose strings are all empty. DatabaseName is left
        /// unset in both branches, so the connection string built from it carries an empty Database
        /// value.
        /// </summary>
        public DbConfig ReadRegistry() 
        {
            // With an empty machine name this opens the LocalMachine hive of the computer the code
            // runs on.
            RegistryKey myRemoteKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
            RegistryKey myLocalKey = myRemoteKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\ENOVA\SETUP");

            DbConfig config = new DbConfig();
            if (myLocalKey != null)
            {
                config.ServerName = @".\enova";
                // The data folder is the SQLPath registry value with \DATA appended, so C:\SQL
                // becomes C:\SQL\DATA; nothing in this class reads DatabasePath afterwards.
                config.DatabasePath = myLocalKey.GetValue("SQLPath").ToString() + @"\DATA";

                // NT=1 selects the integrated-security branch of getConnectionString, so the Login
                // and Password set next never reach the connection string.
                config.Authorization = "NT=1";
                config.Login = "sa";
                config.Password = "";
            }
            else
            {
                // With ServerName equal to "", TestConnectionStringAndWriteConfigFileInternal
                // skips the connection attempt and reports IsInstalled as False.
                config.ServerName = "";
                config.DatabasePath = "";
                config.Authorization = "";
                config.Login = "";
                config.Password = "";
            }

            return config;
        }

        /// <summary>
        /// Connects with the given server-level config and returns one DbConfig per user database,
        /// keyed by database name. Each entry copies ServerName and Authorization, and copies Login
        /// and Password only under NT=0; under NT=1 they stay unset, which is fine because
        /// getConnectionString does not read them in that branch.
        /// </summary>
        public Dictionary<string, DbConfig> ReadConfigDatabase(DbConfig ConfigDatabase)
        {
            string connectionString = getConnectionString(ConfigDatabase);
            SqlConnection connection = new SqlConnection(connectionString);

            // The server drops master, model, msdb, tempdb and any database flagged as a
            // distributor; the CASE maps the four system names to 1, so only rows whose bit
            // compares equal to 0 survive.
            SqlDataAdapter sda = new SqlDataAdapter("SELECT name  FROM master.sys.databases  WHERE(CAST(case when name in ('master', 'model', 'msdb', 'tempdb') then 1 else is_distributor end AS bit) = 0)", connection);
            DataSet Data = new DataSet();
            sda.Fill(Data, "Collection");

            Dictionary<string, DbConfig> enovaDatabaseDict = new Dictionary<string, DbConfig>();
            foreach (System.Data.DataRow row in Data.Tables["Collection"].Rows)
            {
                // A second name filter on the client side; Enova_Licence is removed here as well,
                // so it never becomes a profile, and any name matching none of these strings is
                // kept.
                if (row["name"].ToString() != "Enova_Licence" && row["name"].ToString() != "master" && row["name"].ToString() != "model" && row["name"].ToString() != "MSDBData" && row["name"].ToString() != "tempdb")
                {
                    DbConfig config = new DbConfig();
                    config.DatabaseName = row["name"].ToString();

                    config.ServerName = ConfigDatabase.ServerName;
                    config.Authorization = ConfigDatabase.Authorization;

                    if (ConfigDatabase.Authorization == "NT=0")
                    {
                        config.Password = ConfigDatabase.Password;
                        config.Login = ConfigDatabase.Login;
                    }

                    // Nazwa carries the database name into ReadDatabaseData, where it becomes the
                    // profile title.
                    config.Nazwa = row["name"].ToString();

                    // The indexer assigns rather than adds, so a repeated name would overwrite
                    // instead of throw; database names on one server are unique, so each database
                    // yields one entry.
                    enovaDatabaseDict[row["name"].ToString()] = config;
                }
            }

            connection.Close();

            return enovaDatabaseDict;
        }

        /// <summary>
        /// Only the exact text NT=1 gives integrated security; NT=0, an empty string or any other
        /// value falls through to the SQL-login form. For example server .\x, database Db1, login u
        /// and password p give Server=.\x; Database=Db1; User Id=u; Password=p. A null DatabaseName
        /// formats as an empty Database value.
        /// </summary>
        private string getConnectionString(DbConfig config)
        {
            string connectionString;
            if (config.Authorization == "NT=1")
            {
                connectionString = string.Format(
                       "Server={0}; Integrated Security=True; Database={1}",
                       config.ServerName, config.DatabaseName);
            }
            else
            {
                connectionString = string.Format(
                      "Server={0}; Database={1}; User Id={2}; Password={3}",
                      config.ServerName, config.DatabaseName, config.Login, config.Password);
            }
            
            return connectionString;
        }

        /// <summary>
        /// Reads one database into a ProfileRecord: first employees from Pracownicy, each filled by
        /// one history query, then unblocked contractors from Kontrahenci, each completed by one
        /// contact query. Per-row failures are logged and skipped, but failures outside the row
        /// loops (file copy, connecting, the two list queries) propagate to the caller. The title
        /// is the config's Nazwa, which only ReadConfigDatabase sets, so configs from
        /// createDatabaseConfig give a null title.
        /// </summary>
        public ProfileRecord ReadDatabaseData(DbConfig dbConf)
        {

            ProfileRecord profileData = new ProfileRecord();
            string connectionString = getConnectionString(dbConf);

            SqlConnection connection = new SqlConnection(connectionString);

            profileData.title = dbConf.Nazwa;

            string[] ArrTytUbez, ArrWojID;
            // Both lookup files live in the application base directory and are read as plain
            // lines; the database stores 1-based numbers that index into them.
            string ArrTytUbezName = AppDomain.CurrentDomain.BaseDirectory + "TytUbezp.dat";
            string ArrWojIDName = AppDomain.CurrentDomain.BaseDirectory + "Woj.dat";

            if (File.Exists(ArrTytUbezName))
            {
                ArrTytUbez = System.IO.File.ReadAllLines(ArrTytUbezName);
            }
            else
            {
                // When the file is missing it is copied from a path relative to the current
                // working directory, not the base directory, and then read; if that source is
                // absent too, File.Copy throws and the method fails before any query runs.
                File.Copy(@"..\..\signxml\signxml\Resources\TytUbezp.dat", ArrTytUbezName);
                ArrTytUbez = System.IO.File.ReadAllLines(ArrTytUbezName);
            }
            if (File.Exists(ArrWojIDName))
            {
                ArrWojID = System.IO.File.ReadAllLines(ArrWojIDName);
            }
            else
            {
                // Same copy-then-read fallback for the second lookup file.
                File.Copy(@"..\..\signxml\signxml\Resources\Woj.dat", ArrWojIDName);
                ArrWojID = System.IO.File.ReadAllLines(ArrWojIDName);
            }

            // Only the IDs are loaded here; each employee's details come from a separate query per
            // ID below, so N employees cost N+1 round trips in this section.
            string selectSQL = "SELECT ID FROM Pracownicy ORDER BY ID";
            SqlDataAdapter sda = new SqlDataAdapter(selectSQL, connection);
            DataSet Data = new DataSet();
            sda.Fill(Data, "Collection");

            if (Data.Tables["Collection"] != null)
            {
                foreach (System.Data.DataRow row in Data.Tables["Collection"].Rows)
                {
                    // Anything thrown while handling this employee outside the inner row loop,
                    // including a failed detail query, is caught here and logged, and the loop
                    // moves on to the next ID.
                    try
                    {
                        PersonCompanyRecord person = new PersonCompanyRecord();
                        person.ID_Knt_KntId = row["ID"].ToString();
                        // Fixed for every employee: czyFirma is "2" here against "1" for
                        // contractors below, and RodzajPodatnika is "1" for both.
                        person.czyFirma = "2";
                        person.RodzajPodatnika = "1";

                        // Picks the employee's history row that took effect most recently before
                        // now (AktualnoscFrom descending, TOP 1), joined to address types 4, 5 and
                        // 2 as zameld_, zam_ and kor_, the extra contact row, the bank account
                        // with the lowest Priorytet and then ID, and the tax office code. Both
                        // dates are built in SQL as yyyy-mm-dd with zero padding, so year 1985,
                        // month 3, day 7 gives 1985-03-07; a NULL date makes the whole expression
                        // NULL, which reads back as an empty string.
                        selectSQL = @"SELECT top 1 IdentyfikatorPodatkowy, Imie, ImieDrugie, t0.NIP, PESEL, t4.KontaktTelefonKomorkowy, Plec, Nazwisko, ImieMatki, ImieOjca, NazwiskoRodoweMatki, NazwiskoRodowe, " +
                        "CONVERT(varCHAR(5),YEAR(UrodzonyData))+'-'+right('0'+CONVERT(varCHAR(3),month(UrodzonyData)),2)+'-'+right('0'+CONVERT(varCHAR(3),day(UrodzonyData)),2) AS data_urodzenia, UrodzonyMiejsce, ObywatelstwoNazwa, t4.KontaktEMAIL, t4.KontaktWWW, KasaChorychKod, EtatRodzajPracy, DokumentSeriaNumer, DokumentWydanyPrzez, " +
                        "CONVERT(varCHAR(5),YEAR(DokumentDataWydania))+'-'+right('0'+CONVERT(varCHAR(3),month(DokumentDataWydania)),2)+'-'+right('0'+CONVERT(varCHAR(3),day(DokumentDataWydania)),2) AS data_wydania, EtatUbezpieczeniaTyub4, PrawoEmRentKod, StopienNiepelnospKod, t7.Nazwa AS NazwaBanku, RachunekNumerKraj, RachunekNumerCS, RachunekNumerKierunek, RachunekNumerNumer, " +
                        "t1.AdresKodPocztowy AS zameld_KodPocztowy, t1.AdresPoczta AS zameld_Poczta, t1.AdresMiejscowosc AS zameld_Miejscowosc, t1.AdresGmina AS zameld_Gmina, t1.AdresPowiat AS zameld_Powiat, t1.AdresWojewodztwo AS zameld_Wojewodztwo, t1.AdresKodKraju AS zameld_Kraj, t1.AdresUlica AS zameld_Ulica, t1.AdresNrDomu AS zameld_NrDomu, t1.AdresNrLokalu AS zameld_NrLokalu, t1.AdresTelefon AS zameld_Telefon, t1.AdresFaks AS zameld_Faks, " +
                        "t2.AdresKodPocztowy AS zam_KodPocztowy, t2.AdresPoczta AS zam_Poczta, t2.AdresMiejscowosc AS zam_Miejscowosc, t2.AdresGmina AS zam_Gmina, t2.AdresPowiat AS zam_Powiat, t2.AdresWojewodztwo AS zam_Wojewodztwo, t2.AdresKodKraju AS zam_Kraj, t2.AdresUlica AS zam_Ulica, t2.AdresNrDomu AS zam_NrDomu, t2.AdresNrLokalu AS zam_NrLokalu, t2.AdresTelefon AS zam_Telefon, t2.AdresFaks AS zam_Faks, " +
                        "t3.AdresKodPocztowy AS kor_KodPocztowy, t3.AdresPoczta AS kor_Poczta, t3.AdresMiejscowosc AS kor_Miejscowosc, t3.AdresGmina AS kor_Gmina, t3.AdresPowiat AS kor_Powiat, t3.AdresWojewodztwo AS kor_Wojewodztwo, t3.AdresKodKraju AS kor_Kraj, t3.AdresUlica AS kor_Ulica, t3.AdresNrDomu AS kor_NrDomu, t3.AdresNrLokalu AS kor_NrLokalu, t3.AdresTelefon AS kor_Telefon, t3.AdresFaks AS kor_Faks, t6.KodUrzeduSkarbowego AS KodUrzedu " +
                        "FROM PracHistorie t0 LEFT JOIN Adresy t1 ON (t1.HostType = 'PracHistorie') and (t1.Host = t0.ID) and (t1.Typ = 4) LEFT JOIN Adresy t2 ON (t2.HostType = 'PracHistorie') and (t2.Host = t0.ID) and (t2.Typ = 5) LEFT JOIN Adresy t3 ON (t3.HostType = 'PracHistorie') and (t3.Host = t0.ID) and (t3.Typ = 2) LEFT JOIN PracHistorie2 t4 ON t4.Host = t0.Pracownik " +
                        "LEFT JOIN RachBankPodmiot t5 ON (t5.Podmiot = t0.Pracownik) and  (t5.PodmiotType = 'Pracownicy') LEFT JOIN UrzedySkarbowe t6 ON t6.ID = t0.UrzadSkarbowy " +
                        "LEFT JOIN Banki t7 ON (t7.ID = t5.RachunekBank) WHERE t0.Pracownik = @id AND (t0.AktualnoscFrom<CONVERT(datetime,getdate(),101)) order by t0.Pracownik desc, t0.AktualnoscFrom desc, t5.Priorytet, t5.ID";

                        SqlDataAdapter sda1 = new SqlDataAdapter(selectSQL, connection);
                        // The ID is passed as a parameter, and AddWithValue sends it as a string
                        // because ID_Knt_KntId holds the ToString of the ID column.
                        sda1.SelectCommand.Parameters.AddWithValue("@id", person.ID_Knt_KntId);
                        DataSet Data1 = new DataSet();
                        sda1.Fill(Data1, "Collection");

                        if (Data1.Tables["Collection"] != null)
                        {
                            // With TOP 1 this loop runs at most once; an employee with no history
                            // row dated before now gets no iteration and is never added to the
                            // list.
                            foreach (System.Data.DataRow row1 in Data1.Tables["Collection"].Rows)
                            {
                                // A failure anywhere in this block jumps past the Add at its end,
                                // so the employee is left out entirely, unlike contractors whose
                                // contact-row failures still keep the record.
                                try
                                {
                                    // IdentyfikatorPodatkowy "1" maps to "2"; any other value,
                                    // including the empty string from a NULL, maps to "1".
                                    person.czyPESEL = row1["IdentyfikatorPodatkowy"].ToString() == "1" ? "2" : "1";
                                    person.pierwszeImie = row1["Imie"].ToString();
                                    person.drugieImie = row1["ImieDrugie"].ToString();
                                    person.NIP = row1["NIP"].ToString();
                                    person.PESEL = row1["PESEL"].ToString();
                                    // Phone falls back in order: mobile contact, then the type 4,
                                    // type 5 and type 2 address phones, and the first non-empty
                                    // value wins. DBNull converts to an empty string, so NULL
                                    // columns simply pass the choice on.
                                    person.Telefon = row1["KontaktTelefonKomorkowy"].ToString();
                                    if (person.Telefon == "") { person.Telefon = row1["zameld_Telefon"].ToString(); }
                                    if (person.Telefon == "") { person.Telefon = row1["zam_Telefon"].ToString(); }
                                    if (person.Telefon == "") { person.Telefon = row1["kor_Telefon"].ToString(); }
                                    // Fax uses the same fallback but starts at the type 4 address,
                                    // as the query selects no contact fax column.
                                    person.Faks = row1["zameld_Faks"].ToString();
                                    if (person.Faks == "") { person.Faks = row1["zam_Faks"].ToString(); }
                                    if (person.Faks == "") { person.Faks = row1["kor_Faks"].ToString(); }
                                    person.Mail = row1["KontaktEMAIL"].ToString();
                                    person.plec = row1["Plec"].ToString();
                                    person.nazwisko = row1["Nazwisko"].ToString();
                                    person.imieMatki = row1["ImieMatki"].ToString();
                                    person.imieOjca = row1["ImieOjca"].ToString();
                                    person.nazwiskoRodoweMatki = row1["NazwiskoRodoweMatki"].ToString();
                                    person.nazwiskoRodowe = row1["NazwiskoRodowe"].ToString();
                                    person.dataUrodzenia = row1["data_urodzenia"].ToString();
                                    person.miejsceUrodzenia = row1["UrodzonyMiejsce"].ToString();
                                    person.obywatelstwo = row1["ObywatelstwoNazwa"].ToString();
                                    person.WWW = row1["KontaktWWW"].ToString();
                                    person.KodNFZ = row1["KasaChorychKod"].ToString();
                                    person.zawod = row1["EtatRodzajPracy"].ToString();
                                    person.DONumer = row1["DokumentSeriaNumer"].ToString();
                                    person.DOWydanyPrzez = row1["DokumentWydanyPrzez"].ToString();
                                    person.DOData = row1["data_wydania"].ToString();
                                    person.KodZUS = row1["EtatUbezpieczeniaTyub4"].ToString();

                                    // A code of "0" or empty skips the lookup and leaves KodZUS
                                    // exactly as read.
                                    if (person.KodZUS != "0" && person.KodZUS != "")
                                    {
                                        int IDTytUbez;
                                        Int32.TryParse(person.KodZUS, out IDTytUbez);
                                        // TytUbezp.dat is read as one code per line, and the
                                        // stored number is a 1-based index into it, so a value of
                                        // 3 picks the third line. If TryParse fails, IDTytUbez is 0
                                        // and the index becomes -1, which throws. The inner catch
                                        // then logs the row and this person is never added.
                                        person.KodZUS = ArrTytUbez[IDTytUbez - 1];
                                        // The pension code and the disability code are appended to
                                        // the looked-up line with no separator, so a line X with
                                        // codes 1 and 0 gives X10; NULL codes append nothing.
                                        person.KodZUS = person.KodZUS + row1["PrawoEmRentKod"].ToString() + row1["StopienNiepelnospKod"].ToString();
                                    }

                                    person.KodUrzedu = row1["KodUrzedu"].ToString();

                                    // The type 5 address (zam_) fills the main address fields.
                                    person.Ulica = row1["zam_Ulica"].ToString();
                                    person.NrDomu = row1["zam_NrDomu"].ToString();
                                    person.NrLokalu = row1["zam_NrLokalu"].ToString();
                                    person.KodPocztowy = row1["zam_KodPocztowy"].ToString();
                                    // A stored "0" means no postal code. Any other value gets a
                                    // hyphen after its second character, so 00950 becomes 00-950;
                                    // a value shorter than two characters makes Insert throw,
                                    // which drops the employee.
                                    if (person.KodPocztowy == "0") { person.KodPocztowy = ""; }
                                    if (person.KodPocztowy != "") { person.KodPocztowy = person.KodPocztowy.Insert(2, "-"); }
                                    person.Miejscowosc = row1["zam_Miejscowosc"].ToString();
                                    // DataRow falls back to a case-insensitive column match, so
                                    // zam_wojewodztwo finds the zam_Wojewodztwo alias.
                                    person.Wojewodztwo = row1["zam_wojewodztwo"].ToString();
                                    // "0" means none; any other value picks a line of Woj.dat,
                                    // 1-based, so 7 gives the seventh line. A number above the
                                    // file's line count throws just as the insurance lookup does.
                                    if (person.Wojewodztwo == "0") { person.Wojewodztwo = ""; }
                                    if (person.Wojewodztwo != "")
                                    {
                                        int IDWoj;
                                        Int32.TryParse(person.Wojewodztwo, out IDWoj);
                                        person.Wojewodztwo = ArrWojID[IDWoj - 1];
                                    }
                                    person.KodKraju = row1["zam_kraj"].ToString();
                                    // A missing country code defaults to PL only when a town is
                                    // present, so a wholly empty address keeps an empty country.
                                    if (person.KodKraju == "" && person.Miejscowosc != "") { person.KodKraju = "PL"; }
                                    person.Poczta = row1["zam_Poczta"].ToString();
                                    person.Gmina = row1["zam_Gmina"].ToString();
                                    person.Powiat = row1["zam_Powiat"].ToString();

                                    // The type 4 address (zameld_) fills the Zameldowanie fields
                                    // with the same postal, lookup and country rules as the main
                                    // address.
                                    person.UlicaZameldowanie = row1["zameld_Ulica"].ToString();
                                    person.NrDomuZameldowanie = row1["zameld_NrDomu"].ToString();
                                    person.NrLokaluZameldowanie = row1["zameld_NrLokalu"].ToString();
                                    person.KodPocztowyZameldowanie = row1["zameld_KodPocztowy"].ToString();
                                    if (person.KodPocztowyZameldowanie == "0") { person.KodPocztowyZameldowanie = ""; }
                                    if (person.KodPocztowyZameldowanie != "") { person.KodPocztowyZameldowanie = person.KodPocztowyZameldowanie.Insert(2, "-"); }
                                    person.MiejscowoscZameldowanie = row1["zameld_Miejscowosc"].ToString();
                                    person.WojewodztwoZameldowanie = row1["zameld_Wojewodztwo"].ToString();
                                    if (person.WojewodztwoZameldowanie == "0") { person.WojewodztwoZameldowanie = ""; }
                                    if (person.WojewodztwoZameldowanie != "")
                                    {
                                        int IDWoj;
                                        Int32.TryParse(person.WojewodztwoZameldowanie, out IDWoj);
                                        person.WojewodztwoZameldowanie = ArrWojID[IDWoj - 1];
                                    }
                                    person.krajZameldowanie = row1["zameld_Kraj"].ToString();
                                    if (person.krajZameldowanie == "" && person.MiejscowoscZameldowanie != "") { person.krajZameldowanie = "PL"; }
                                    person.PocztaZameldowanie = row1["zameld_Poczta"].ToString();
                                    person.GminaZameldowanie = row1["zameld_Gmina"].ToString();
                                    person.PowiatZameldowanie = row1["zameld_Powiat"].ToString();

                                    // The type 2 address (kor_) fills the Kor fields with those
                                    // same rules again.
                                    person.UlicaKor = row1["kor_Ulica"].ToString();
                                    person.NrDomuKor = row1["kor_NrDomu"].ToString();
                                    person.NrLokaluKor = row1["kor_NrLokalu"].ToString();
                                    person.KodPocztowyKor = row1["kor_KodPocztowy"].ToString();
                                    if (person.KodPocztowyKor == "0") { person.KodPocztowyKor = ""; }
                                    if (person.KodPocztowyKor != "") { person.KodPocztowyKor = person.KodPocztowyKor.Insert(2, "-"); }
                                    person.MiejscowoscKor = row1["kor_Miejscowosc"].ToString();
                                    person.WojewodztwoKor = row1["kor_Wojewodztwo"].ToString();
                                    if (person.WojewodztwoKor == "0") { person.WojewodztwoKor = ""; }
                                    if (person.WojewodztwoKor != "")
                                    {
                                        int IDWoj;
                                        Int32.TryParse(person.WojewodztwoKor, out IDWoj);
                                        person.WojewodztwoKor = ArrWojID[IDWoj - 1];
                                    }
                                    person.KrajKor = row1["kor_Kraj"].ToString();
                                    if (person.KrajKor == "" && person.MiejscowoscKor != "") { person.KrajKor = "PL"; }
                                    person.PocztaKor = row1["kor_Poczta"].ToString();
                                    person.GminaKor = row1["kor_Gmina"].ToString();
                                    person.PowiatKor = row1["kor_Powiat"].ToString();

                                    person.NazwaBanku = row1["NazwaBanku"].ToString();
                                    // The account number is the four stored parts joined with no
                                    // separator in the order Kraj, CS, Kierunek, Numer; with no
                                    // account row all four are empty and so is Rachunek.
                                    person.Rachunek = row1["RachunekNumerKraj"].ToString() + row1["RachunekNumerCS"].ToString() + row1["RachunekNumerKierunek"].ToString() + row1["RachunekNumerNumer"].ToString();

                                    // Reached only when every step above succeeded for this row.
                                    profileData.PersonCompanyList.Add(person);
                                }
                                catch (Exception ex)
                                {
                                    // Dump failures are swallowed so that a problem dumping the
                                    // row does not stop the original error from being logged.
                                    StringWriter wt = new StringWriter();
                                    try
                                    {
                                        ObjectDumper.Write(row1, 1, wt);
                                    }
                                    catch (Exception dumperEx) { }
                                    // selectSQL holds the detail query text at this point, so the
                                    // log shows the query followed directly by the failing method,
                                    // message and stack trace.
                                    Log.LogMsg(selectSQL + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                                    Log.LogMsg("Error cause object: " + wt.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The dumped object here is the ID row rather than a detail row, since the
                        // failure happened outside the detail loop.
                        StringWriter wt = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(row, 1, wt);
                        }
                        catch (Exception dumperEx) { }
                        Log.LogMsg(selectSQL + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + wt.ToString());
                    }
                }
            }

            // Lists contractors that are not blocked (Blokada NULL or 0), ordered by Kod then ID,
            // with the type 1 address as adr_ and the type 2 address as kor_. Contact data for
            // each comes from a second query inside the loop.
            selectSQL = "SELECT t0.ID AS k_ID, Kod, Nazwa, NIP, KontaktTelefonKomorkowy, KontaktEMAIL, KontaktWWW, StatusPodmiotu," +
                            " t1.AdresKodPocztowy AS adr_KodPocztowy, t1.AdresPoczta AS adr_Poczta, t1.AdresMiejscowosc AS adr_Miejscowosc, t1.AdresGmina AS adr_Gmina, t1.AdresPowiat AS adr_Powiat, t1.AdresWojewodztwo AS adr_Wojewodztwo, t1.AdresKodKraju AS adr_Kraj, t1.AdresUlica AS adr_Ulica, t1.AdresNrDomu AS adr_NrDomu, t1.AdresNrLokalu AS adr_NrLokalu, t1.AdresTelefon AS adr_Telefon, t1.AdresFaks AS adr_Faks," +
                            " t3.AdresKodPocztowy AS kor_KodPocztowy, t3.AdresPoczta AS kor_Poczta, t3.AdresMiejscowosc AS kor_Miejscowosc, t3.AdresGmina AS kor_Gmina, t3.AdresPowiat AS kor_Powiat, t3.AdresWojewodztwo AS kor_Wojewodztwo, t3.AdresKodKraju AS kor_Kraj, t3.AdresUlica AS kor_Ulica, t3.AdresNrDomu AS kor_NrDomu, t3.AdresNrLokalu AS kor_NrLokalu, t3.AdresTelefon AS kor_Telefon, t3.AdresFaks AS kor_Faks " +
                            "FROM Kontrahenci t0 LEFT JOIN Adresy t1 ON (t1.HostType = 'Kontrahenci') and (t1.Host = t0.ID) and (t1.Typ = 1) LEFT JOIN Adresy t3 ON (t3.HostType = 'Kontrahenci') and (t3.Host = t0.ID) and (t3.Typ = 2) " +
                            "WHERE (t0.[Blokada] IS NULL OR t0.[Blokada]=0) order by t0.[Kod],t0.ID";
            SqlDataAdapter sda2 = new SqlDataAdapter(selectSQL, connection);
            DataSet Data2 = new DataSet();
            // A failure here is not caught, so it propagates and the employees already read are
            // not returned either.
            sda2.Fill(Data2, "Collection");

            if (Data2.Tables["Collection"] != null)
            {
                foreach (System.Data.DataRow row2 in Data2.Tables["Collection"].Rows)
                {
                    // A failure anywhere in this block, other than inside the contact loop, skips
                    // this contractor and is logged with the contractor row.
                    try
                    {
                        PersonCompanyRecord person = new PersonCompanyRecord();
                        person.ID_Knt_KntId = row2["k_ID"].ToString();
                        int StatusPodmiotu;
                        // The status is raised by one to form czyPESEL, so 0 gives "1" and 1 gives
                        // "2"; a NULL or non-numeric status parses to 0 and also gives "1".
                        Int32.TryParse(row2["StatusPodmiotu"].ToString(), out StatusPodmiotu);
                        StatusPodmiotu++;
                        person.czyFirma = "1";
                        person.RodzajPodatnika = "1";
                        person.czyPESEL = StatusPodmiotu.ToString();
                        person.NIP = row2["NIP"].ToString();
                        // Phone fallback: mobile contact, then type 1 address phone, then type 2
                        // address phone; if all are empty, the contact query below can still
                        // supply one.
                        person.Telefon = row2["KontaktTelefonKomorkowy"].ToString();
                        if (person.Telefon == "") { person.Telefon = row2["adr_Telefon"].ToString(); }
                        if (person.Telefon == "") { person.Telefon = row2["kor_Telefon"].ToString(); }
                        person.Faks = row2["adr_Faks"].ToString();
                        if (person.Faks == "") { person.Faks = row2["kor_Faks"].ToString(); }
                        person.Mail = row2["KontaktEMAIL"].ToString();
                        // Kod goes to nazwa and Nazwa to nazwaPelna.
                        person.nazwa = row2["Kod"].ToString();
                        person.nazwaPelna = row2["Nazwa"].ToString();
                        person.WWW = row2["KontaktWWW"].ToString();

                        person.Ulica = row2["adr_Ulica"].ToString();
                        person.NrDomu = row2["adr_NrDomu"].ToString();
                        person.NrLokalu = row2["adr_NrLokalu"].ToString();
                        // Same postal code rule as for employees: "0" clears it, anything else
                        // gets a hyphen after two characters.
                        person.KodPocztowy = row2["adr_KodPocztowy"].ToString();
                        if (person.KodPocztowy == "0") { person.KodPocztowy = ""; }
                        if (person.KodPocztowy != "") { person.KodPocztowy = person.KodPocztowy.Insert(2, "-"); }
                        person.Miejscowosc = row2["adr_Miejscowosc"].ToString();
                        // Same 1-based Woj.dat lookup as for employees, with the same out-of-range
                        // behaviour.
                        person.Wojewodztwo = row2["adr_wojewodztwo"].ToString();
                        if (person.Wojewodztwo == "0") { person.Wojewodztwo = ""; }
                        if (person.Wojewodztwo != "")
                        {
                            int IDWoj;
                            Int32.TryParse(person.Wojewodztwo, out IDWoj);
                            person.Wojewodztwo = ArrWojID[IDWoj - 1];
                        }
                        person.KodKraju = row2["adr_kraj"].ToString();
                        if (person.KodKraju == "" && person.Miejscowosc != "") { person.KodKraju = "PL"; }
                        person.Poczta = row2["adr_Poczta"].ToString();
                        person.Gmina = row2["adr_Gmina"].ToString();
                        person.Powiat = row2["adr_Powiat"].ToString();

                        // czyFirma was set to "1" above, so the type 1 address is copied into the
                        // Dzial fields as well as staying in the main fields.
                        if (person.czyFirma == "1")
                        {
                            person.UlicaDzial = person.Ulica;
                            person.NrDomuDzial = person.NrDomu;
                            person.NrLokaluDzial = person.NrLokalu;
                            person.KodPocztowyDzial = person.KodPocztowy;
                            person.MiejscowoscDzial = person.Miejscowosc;
                            person.WojewodztwoDzial = person.Wojewodztwo;
                            person.KodKrajuDzial = person.KodKraju;
                            person.PocztaDzial = person.Poczta;
                            person.GminaDzial = person.Gmina;
                            person.PowiatDzial = person.Powiat;
                        }
                        else
                        {
                            person.UlicaZameldowanie = person.Ulica;
                            person.NrDomuZameldowanie = person.NrDomu;
                            person.NrLokaluZameldowanie = person.NrLokalu;
                            person.KodPocztowyZameldowanie = person.KodPocztowy;
                            person.MiejscowoscZameldowanie = person.Miejscowosc;
                            person.WojewodztwoZameldowanie = person.Wojewodztwo;
                            person.krajZameldowanie = person.KodKraju;
                            person.PocztaZameldowanie = person.Poczta;
                            person.GminaZameldowanie = person.Gmina;
                            person.PowiatZameldowanie = person.Powiat;
                        }

                        // The type 2 address fills the Kor fields with the same postal, lookup and
                        // PL-default rules.
                        person.UlicaKor = row2["kor_Ulica"].ToString();
                        person.NrDomuKor = row2["kor_NrDomu"].ToString();
                        person.NrLokaluKor = row2["kor_NrLokalu"].ToString();
                        person.KodPocztowyKor = row2["kor_KodPocztowy"].ToString();
                        if (person.KodPocztowyKor == "0") { person.KodPocztowyKor = ""; }
                        if (person.KodPocztowyKor != "") { person.KodPocztowyKor = person.KodPocztowyKor.Insert(2, "-"); }
                        person.MiejscowoscKor = row2["kor_Miejscowosc"].ToString();
                        person.PocztaKor = row2["kor_Poczta"].ToString();
                        person.GminaKor = row2["kor_Gmina"].ToString();
                        person.PowiatKor = row2["kor_Powiat"].ToString();
                        person.WojewodztwoKor = row2["kor_wojewodztwo"].ToString();
                        if (person.WojewodztwoKor == "0") { person.WojewodztwoKor = ""; }
                        if (person.WojewodztwoKor != "")
                        {
                            int IDWoj;
                            Int32.TryParse(person.WojewodztwoKor, out IDWoj);
                            person.WojewodztwoKor = ArrWojID[IDWoj - 1];
                        }
                        person.KrajKor = row2["kor_kraj"].ToString();
                        if (person.KrajKor == "" && person.MiejscowoscKor != "") { person.KrajKor = "PL"; }

                        // Fetches the first contact-person row for this contractor, ordered by
                        // contact ID and then by account Priorytet and ID, with bank data and the
                        // DaneKnt entries of Rodzaj 1, 2 and 5 or 6 exposed as kt_email, kt_faks
                        // and kt_tel. Reassigning selectSQL also changes the query text printed by
                        // later error logs.
                        selectSQL = @"SELECT top 1 Imie, Nazwisko, t0.KontaktTelefonKomorkowy, t0.KontaktEMAIL, t7.Nazwa AS NazwaBanku, RachunekNumerKraj, RachunekNumerCS, RachunekNumerKierunek, RachunekNumerNumer, t2.Kontakt AS kt_email, t3.Kontakt AS kt_faks, t4.Kontakt AS kt_tel " +
                            "FROM KontaktyOsoby t0 FULL JOIN " +
                            "RachBankPodmiot t1 ON (t0.Kontrahent = t1.Podmiot) AND (t1.PodmiotType = 'Kontrahenci') INNER JOIN " +
                            "Banki t7 ON (t7.ID = t1.RachunekBank) FULL JOIN " +
                            "DaneKnt t2 ON (t0.Kontrahent = t2.Host) AND (t2.HostType = 'Kontrahenci') AND (t2.Rodzaj = 1) FULL JOIN " +
                            "DaneKnt t3 ON (t0.Kontrahent = t3.Host) AND (t3.HostType = 'Kontrahenci') AND (t3.Rodzaj = 2) FULL JOIN " +
                            "DaneKnt t4 ON (t0.Kontrahent = t4.Host) AND (t4.HostType = 'Kontrahenci') AND ((t4.Rodzaj = 5) OR (t4.Rodzaj = 6)) " +
                            "WHERE(t0.Kontrahent = @id) AND(t0.KontrahentType = 'Kontrahenci') Order By t0.ID, t1.Priorytet, t1.ID";
                        SqlDataAdapter sda3 = new SqlDataAdapter(selectSQL, connection);
                        // Same parameter pattern as the employee query, using the contractor ID
                        // string.
                        sda3.SelectCommand.Parameters.AddWithValue("@id", person.ID_Knt_KntId);
                        DataSet Data3 = new DataSet();
                        sda3.Fill(Data3, "Collection");
                        if (Data3.Tables["Collection"] != null)
                        {
                            // With TOP 1 this runs at most once; with no row, the bank and
                            // representative fields stay unset and phone and fax keep the values
                            // from the contractor row.
                            foreach (System.Data.DataRow row3 in Data3.Tables["Collection"].Rows)
                            {
                                try
                                {
                                    // Phone and fax are taken from here only when the contractor
                                    // row left them empty, while the bank and representative
                                    // fields always come from this row.
                                    if (person.Telefon == "") { person.Telefon = row3["kt_tel"].ToString(); }
                                    if (person.Faks == "") { person.Faks = row3["kt_faks"].ToString(); }
                                    person.NazwaBanku = row3["NazwaBanku"].ToString();
                                    person.Rachunek = row3["RachunekNumerKraj"].ToString() + row3["RachunekNumerCS"].ToString() + row3["RachunekNumerKierunek"].ToString() + row3["RachunekNumerNumer"].ToString();
                                    person.nazwiskoPrzedst = row3["Nazwisko"].ToString();
                                    person.pierwszeImiePrzedst = row3["Imie"].ToString();
                                    person.telefonPrzedst = row3["KontaktTelefonKomorkowy"].ToString();
                                    person.mailPrzedst = row3["KontaktEMAIL"].ToString();
                                }
                                catch (Exception ex)
                                {
                                    // A failure on this row is only logged; the contractor is
                                    // still added below with whatever fields were set before the
                                    // failure.
                                    StringWriter wt = new StringWriter();
                                    try
                                    {
                                        ObjectDumper.Write(row3, 1, wt);
                                    }
                                    catch (Exception dumperEx) { }
                                    Log.LogMsg(selectSQL + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                                    Log.LogMsg("Error cause object: " + wt.ToString());
                                }
                            }
                        }

                        // Added even when the contact query returned nothing, so each contractor
                        // row that parsed yields exactly one record.
                        profileData.PersonCompanyList.Add(person);
                    }
                    catch (Exception ex)
                    {
                        StringWriter wt = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(row2, 1, wt);
                        }
                        catch (Exception dumperEx) { }
                        // This log line puts a Polish prefix in front of the query text; if this
                        // contractor failed before the contact query was assigned, selectSQL still
                        // holds the previous contractor's contact query, or the list query for the
                        // first contractor.
                        Log.LogMsg("Błąd podczas parsowania zapytania " + selectSQL + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + wt.ToString());
                    }
                }
            }

            connection.Close();

            return profileData;
        }

        /// <summary>
        /// Reads every row of the Operators table in the database named by the given config, which
        /// in GetAllData is the server-level config rather than one of the per-database configs.
        /// </summary>
        private List<OperatorRecord> GetOperators(DbConfig configDatabase)
        {
            string connectionString = getConnectionString(configDatabase);
            SqlConnection connection = new SqlConnection(connectionString);

            SqlDataAdapter sda = new SqlDataAdapter("SELECT * FROM Operators", connection);
            DataSet Data = new DataSet();
            sda.Fill(Data, "Collection");
            List<OperatorRecord> operatorDataList = new List<OperatorRecord>();

            foreach (System.Data.DataRow row in Data.Tables["Collection"].Rows)
            {
                OperatorRecord operatorData = new OperatorRecord();
                operatorData.optima_Ope_OpeID = row["ID"].ToString();
                // title gets the raw column value, so a NULL Name arrives as DBNull rather than as
                // an empty string.
                operatorData.title = row["Name"];

                operatorDataList.Add(operatorData);
            }
            
            connection.Close();
            return operatorDataList;
        }


        /// <summary>
        /// Reads each database in the dictionary in turn, then the operator list, and serializes
        /// both into one XML document at filePath. A failure reading any database ends the method
        /// before the file is written, while a failure reading operators is only logged and the
        /// document is written without them.
        /// </summary>
        public void GetAllData(string filePath, Dictionary<string, DbConfig> enovaDatabaseDict, DbConfig ConfigDatabase)
        {
            profilesDataList = new List<ProfileRecord>();
            foreach (KeyValuePair<string, DbConfig> dictData in enovaDatabaseDict)
            {
                ProfileRecord profileData = ReadDatabaseData(dictData.Value);
                profilesDataList.Add(profileData);
            }

            List<OperatorRecord> operatorDataList = null;
            ImportData data = null;
            try {
                // Operators come from ConfigDatabase's database, not from the profile databases
                // read above.
                operatorDataList = GetOperators(ConfigDatabase);
            }
            catch (Exception exx) {
                Log.LogMsg("Błąd podczas ładowania listy operatorow Enova.cs: " + exx.Message);
            }
            // null only when GetOperators threw; an empty Operators table still gives an empty
            // list, which is serialized.
            if (operatorDataList == null)
            {
                data = new ImportData { Profiles = profilesDataList };
            }
            else
            {
                data = new ImportData { Profiles = profilesDataList, Operators = operatorDataList };
            }


            StringWriter writerStringFormat = new StringWriter(new StringBuilder());
            // The serializer is built for the runtime type of data, which is ImportData in both
            // branches.
            XmlSerializer serializer = new XmlSerializer(data.GetType());

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            // Serializing into a StringWriter first means the whole document exists in memory
            // before the target file is opened.
            serializer.Serialize(writerStringFormat, data, ns);

            // StreamWriter overwrites any existing file at filePath and writes it in the encoding
            // that the XML declaration names (UTF-16). The content is the serialized XML followed
            // by a line break.
            StreamWriter writer = new StreamWriter(filePath, false, Encoding.Unicode);
            writer.WriteLine(writerStringFormat.ToString());
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Integrated-security config; Login and Password stay unset because getConnectionString
        /// does not read them under NT=1.
        /// </summary>
        public DbConfig createDatabaseConfig(string serverName, string databaseName)
        {
            DbConfig config = new DbConfig();
            config.DatabaseName = databaseName;
            config.ServerName = serverName;
            config.Authorization = "NT=1";
            return config;
        }

        /// <summary>
        /// SQL-login config; NT=0 is also the value ReadConfigDatabase checks before copying the
        /// credentials into each database entry.
        /// </summary>
        public DbConfig createDatabaseConfig(string serverName, string databaseName, string login, string pass)
        {
            DbConfig config = new DbConfig();
            config.DatabaseName = databaseName;
            config.ServerName = serverName;
            config.Login = login;
            config.Password = pass;
            config.Authorization = "NT=0";
            return config;
        }

        /// <summary>
        /// Wraps one config in the same name-to-config shape that ReadConfigDatabase returns, so
        /// GetAllData can read a single named database; Nazwa is not set, so that profile gets a
        /// null title.
        /// </summary>
        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName)
        {
            Dictionary<string, DbConfig> databases = new Dictionary<string, DbConfig>();
            DbConfig config = createDatabaseConfig(serverName, databaseName);
            databases[databaseName] = config;
            return databases;
        }

        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName, string login, string password)
        {
            Dictionary<string, DbConfig> databases = new Dictionary<string, DbConfig>();
            DbConfig config = createDatabaseConfig(serverName, databaseName, login, password);
            databases[databaseName] = config;
            return databases;
        }

        /// <summary>
        /// Tests the instance found in the registry; when the key is missing the config is all
        /// empty and the report says not installed without trying to connect.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(string filePath)
        {
            DbConfig config = ReadRegistry();
            TestConnectionStringAndWriteConfigFileInternal(filePath, config);
        }

        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName)
        {
            DbConfig config = createDatabaseConfig(serverName, databaseName);
            TestConnectionStringAndWriteConfigFileInternal(filePath, config);
        }

        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName, string login, string password)
        {
            DbConfig config = createDatabaseConfig(serverName, databaseName, login, password);
            TestConnectionStringAndWriteConfigFileInternal(filePath, config);
        }


        /// <summary>
        /// Deletes any old report, tries to open and close a connection, and writes a small XML
        /// report. Any exception from the attempt, such as an unknown server or a rejected login,
        /// simply leaves IsInstalled false. Because the old file is deleted first, an error while
        /// writing leaves no report at all.
        /// </summary>
        private void TestConnectionStringAndWriteConfigFileInternal(string filePath, DbConfig ConfigDatabase) 
        {
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
            
            SqlConnection connection;
            bool isEnovaInstalled = false;

            if (ConfigDatabase.ServerName != "")
            {
                try
                {
                    string connectionString = getConnectionString(ConfigDatabase);
                    // Connection Timeout=3 is appended after the generated string, so an
                    // unreachable server fails after about three seconds instead of the default
                    // wait.
                    connection = new SqlConnection(connectionString + "; Connection Timeout=3;");
                    connection.Open();
                    connection.Close();
                    isEnovaInstalled = true;
                }
                catch (Exception ex)
                {
                    isEnovaInstalled = false;
                }
            }

            string xmlResult = "";
            try
            {
                xmlResult = "<enovaConnectionString>\n";
                // A bool concatenates as True or False, so IsInstalled reads one of those two
                // words.
                xmlResult = xmlResult + "\t<IsInstalled>" + isEnovaInstalled + "</IsInstalled>\n";
                xmlResult = xmlResult + "\t<ServerName>" + ConfigDatabase.ServerName + "</ServerName>\n";
                xmlResult = xmlResult + "\t<DatabaseName>" + ConfigDatabase.DatabaseName + "</DatabaseName>\n";
                xmlResult = xmlResult + "\t<Authorization>" + ConfigDatabase.Authorization + "</Authorization>\n";
                // RawConfig is the ConnectionString field, not the string built during the test; a
                // null field concatenates as an empty element.
                xmlResult = xmlResult + "\t<RawConfig>" + ConnectionString + "</RawConfig>\n";
                xmlResult += "</enovaConnectionString>";

            }
            catch (Exception ex)
            {
                xmlResult = "<enovaConnectionString>\n";
                xmlResult = xmlResult + "\t<IsInstalled>" + false + "</IsInstalled>\n";
                xmlResult += "</enovaConnectionString>";
            }


            // Written with StreamWriter's default encoding, UTF-8 without a byte order mark,
            // unlike the UTF-16 data file that GetAllData writes.
            StreamWriter writer = new StreamWriter(filePath);
            writer.WriteLine(xmlResult);
            writer.Flush();
            writer.Close();
        }
    }
}
