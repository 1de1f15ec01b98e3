/*
 * Turns contractor data into one XML import file, from either of two sources: SQLite rows of the
 * Kontrahent table left-joined with Kontakt, or rows of the Podmioty sheet of an Excel workbook.
 * Each row becomes a PersonCompanyRecord inside a single ProfileRecord titled "domyślna".
 * DatabasePath is shared state: ReadRegistry, GetAllData and check can set it, and the SQLite
 * readers open whatever it holds at call time, so it must name the database before a read.
 * GetAllData takes the database route, and GetAllDataXLS takes the spreadsheet route through
 * ReadSheet and ReadXLSData; each rebuilds profilesDataList as a one-element list, wraps it in
 * ImportData and writes it with XmlSerializer as UTF-16 text. check writes a small XML config file
 * that records DatabasePath.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using SBUtils;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

using System.Data.SQLite;

using Microsoft.Win32;

namespace telviRio
{
    /// <summary>
    /// Not static: each instance carries its own DatabasePath and profilesDataList between calls,
    /// so a path set by check or GetAllData stays in effect for later reads on the same instance
    /// until it is replaced.
    /// </summary>
    class Gofin
    {
        /// <summary>
        /// Rebuilt by each GetAllData or GetAllDataXLS call and left holding exactly one
        /// ProfileRecord when either finishes; it is null until the first such call.
        /// </summary>
        public List<ProfileRecord> profilesDataList;

        /// <summary>
        /// Null until ReadRegistry finds the file, or until GetAllData or check is given a path. It
        /// is concatenated unchanged into the SQLite connection string.
        /// </summary>
        public String DatabasePath;


        /// <summary>
        /// Sets DatabasePath to GofinDruki\BazaKontrahenci.sqlite under the current user's AppData
        /// folder, taken from the Explorer User Shell Folders registry value, but only when that
        /// folder and file both exist. Otherwise DatabasePath keeps whatever it held before, which
        /// is null on a new instance.
        /// </summary>
        public void ReadRegistry()
        {

            try
            {
                // Registry.GetValue returns null when the key is absent, and returns the supplied
                // default (null) when the value is absent. The as cast also gives null for a value
                // that is not a string, so every such case skips the assignment below.
                String registryDataPath = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", "AppData",null) as String;

                Console.WriteLine(registryDataPath + @"\GofinDruki\BazaKontrahenci.sqlite");

                // The null test comes first and && stops there, so no existence check runs when
                // the registry value is missing.
                if (registryDataPath != null
                    && Directory.Exists(registryDataPath + @"\GofinDruki")
                    && File.Exists(registryDataPath + @"\GofinDruki\BazaKontrahenci.sqlite"))
                {
                    DatabasePath = registryDataPath + @"\GofinDruki\BazaKontrahenci.sqlite";
                }

            }
            catch (Exception e)
            {
                // Any failure reading the registry is logged in Polish and swallowed: DatabasePath
                // stays unchanged and the caller gets no exception.
                Log.LogMsg("Błąd z dostępem do rejestru. Prosimy skontaktować się z administratorem.");
            }
        }
        /// <summary>
        /// Reads the SQLite database at DatabasePath, not a spreadsheet, with the same field
        /// mapping as ReadDatabaseData. Unlike ReadDatabaseData, it opens KR.dat and Woj.dat
        /// relative to the current working directory. Errors from opening the connection, running
        /// the query or reading those files also reach the caller here; only failures inside the
        /// row loop are caught.
        /// </summary>
        public ProfileRecord ReaXLSData()
        {
            ProfileRecord profileData = new ProfileRecord();
            profileData.title = "domyślna";

            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3;"))
            {
                // Not guarded by any try in this method, so an open failure propagates to the
                // caller.
                con.Open();
                
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = con;
                    // The LEFT JOIN returns each contractor at least once, even with no Kontakt
                    // row. A contractor with several contacts yields one row per contact, and so
                    // several records sharing one ID_Knt_KntId. The aliases give distinct names to
                    // the two tables' surname columns and to the contractor's name.
                    cmd.CommandText = "SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;";

                    // Each line of these files is one lookup entry, read once per call. A missing
                    // file throws FileNotFoundException out of the method.
                    string[] kraje = File.ReadAllLines("KR.dat");
                    string[] wojewodztwa = File.ReadAllLines("Woj.dat");

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        try
                        {
                            // The try wraps the whole loop, so the first failing row ends reading:
                            // records added before it stay in profileData and later rows are
                            // dropped.
                            while (rdr.Read())
                            {
                                PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();

                                personCompanyRecord.ID_Knt_KntId = rdr["Id"].ToString();
                                // A NULL column reads as DBNull, whose ToString is empty, so it
                                // takes the "1" branch here and in the other two-way choices
                                // below.
                                personCompanyRecord.czyFirma = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? "2" : "1";
                                // StatusPrawny 2 becomes RodzajPodatnika "1", and any other value,
                                // NULL included, becomes "2". ReadXLSData produces the same two
                                // codes from text labels.
                                personCompanyRecord.RodzajPodatnika = rdr["StatusPrawny"].ToString() == "2" ? "1" : "2";
                                personCompanyRecord.nazwa = rdr["NazwaSkrocona"].ToString();
                                personCompanyRecord.nazwaPelna = rdr["k_Nazwa"].ToString();
                                personCompanyRecord.czyPESEL = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? "2" : "1";
                                if (rdr["Kraj"].ToString() != "0")
                                {
                                    int kraj;
                                    int.TryParse(rdr["Kraj"].ToString(), out kraj);

                                    // Code n maps to kraje[n - 1]. A value that does not parse
                                    // leaves kraj at 0, which throws and ends the row loop.
                                    personCompanyRecord.KodKraju = kraje[kraj - 1];
                                }
                                if (rdr["Wojewodztwo"].ToString() != "0")
                                {
                                    int woj;
                                    int.TryParse(rdr["Wojewodztwo"].ToString(), out woj);

                                    personCompanyRecord.Wojewodztwo = wojewodztwa[woj - 1];
                                }
                                personCompanyRecord.MiejscowoscKor = rdr["MiejscowoscKorespondencja"].ToString();
                                personCompanyRecord.PowiatKor = rdr["PowiatKorespondencja"].ToString();
                                personCompanyRecord.GminaKor = rdr["GminaKorespondencja"].ToString();
                                personCompanyRecord.UlicaKor = rdr["UlicaKorespondencja"].ToString();
                                personCompanyRecord.NrDomuKor = rdr["NumerDomuKorespondencja"].ToString();
                                personCompanyRecord.NrLokaluKor = rdr["NumerMieszkaniaKorespondencja"].ToString();
                                personCompanyRecord.KodPocztowyKor = rdr["KodPocztowyKorespondencja"].ToString();
                                personCompanyRecord.PocztaKor = rdr["PocztaKorespondencja"].ToString();

                                // The correspondence country and province use the same tables and
                                // the same code-minus-one rule as the main address.
                                if (rdr["KrajKorespondencja"].ToString() != "0")
                                {
                                    int kraj;
                                    int.TryParse(rdr["KrajKorespondencja"].ToString(), out kraj);

                                    personCompanyRecord.KrajKor = kraje[kraj - 1];
                                }
                                if (rdr["WojewodztwoKorespondencja"].ToString() != "0")
                                {
                                    int woj;
                                    int.TryParse(rdr["WojewodztwoKorespondencja"].ToString(), out woj);

                                    personCompanyRecord.WojewodztwoKor = wojewodztwa[woj - 1];
                                }
                                personCompanyRecord.Miejscowosc = rdr["Miejscowosc"].ToString();
                                personCompanyRecord.Powiat = rdr["Powiat"].ToString();
                                personCompanyRecord.Gmina = rdr["Gmina"].ToString();
                                personCompanyRecord.Ulica = rdr["Ulica"].ToString();
                                personCompanyRecord.NrDomu = rdr["NumerDomu"].ToString();
                                personCompanyRecord.NrLokalu = rdr["NumerMieszkania"].ToString();
                                personCompanyRecord.KodPocztowy = rdr["KodPocztowy"].ToString();
                                personCompanyRecord.Poczta = rdr["Poczta"].ToString();
                                personCompanyRecord.NIP = rdr["Nip"].ToString();
                                personCompanyRecord.REGON = rdr["Regon"].ToString();
                                personCompanyRecord.PESEL = rdr["Pesel"].ToString();
                                personCompanyRecord.Telefon = rdr["Telefon"].ToString();
                                personCompanyRecord.Faks = rdr["Fax"].ToString();
                                personCompanyRecord.mailPrzedst = rdr["Email"].ToString();
                                // Only Plec "1" gives "K"; 0, 2, NULL or any other value gives
                                // "M".
                                personCompanyRecord.plec = rdr["Plec"].ToString() == "1" ? "K" : "M";
                                personCompanyRecord.nazwisko = rdr["k_Nazwisko"].ToString();

                                // The residence fields copy the main address, so these copies must
                                // stay after the main address is filled in; moved earlier, they
                                // would copy unset values. KodKraju and Wojewodztwo are still
                                // unset here when their code was 0.
                                personCompanyRecord.krajZameldowanie = personCompanyRecord.KodKraju;
                                personCompanyRecord.WojewodztwoZameldowanie = personCompanyRecord.Wojewodztwo;
                                personCompanyRecord.PowiatZameldowanie = personCompanyRecord.Powiat;
                                personCompanyRecord.GminaZameldowanie = personCompanyRecord.Gmina;
                                personCompanyRecord.UlicaZameldowanie = personCompanyRecord.Ulica;
                                personCompanyRecord.NrDomuZameldowanie = personCompanyRecord.NrDomu;
                                personCompanyRecord.NrLokaluZameldowanie = personCompanyRecord.NrLokalu;
                                personCompanyRecord.MiejscowoscZameldowanie = personCompanyRecord.Miejscowosc;
                                personCompanyRecord.KodPocztowyZameldowanie = personCompanyRecord.KodPocztowy;
                                personCompanyRecord.PocztaZameldowanie = personCompanyRecord.Poczta;

                                // Year 0 gives an empty date. Otherwise the day and month are
                                // padded by PadLeft, because the D2 format items have no effect on
                                // string arguments. For example, 1985, 3 and 7 give "1985-03-07".
                                // A NULL year reads as an empty string rather than "0", so it
                                // still takes the formatting branch.
                                personCompanyRecord.dataUrodzenia = rdr["RokUrodzenia"].ToString() != "0" ? String.Format("{0}-{1:D2}-{2:D2}", rdr["RokUrodzenia"].ToString(), rdr["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), rdr["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                                personCompanyRecord.pierwszeImie = rdr["Imie1"].ToString();
                                personCompanyRecord.drugieImie = rdr["Imie2"].ToString();
                                // Imie and t_Nazwisko come from the Kontakt row; a contractor with
                                // no contacts has NULLs there, which become empty strings.
                                personCompanyRecord.pierwszeImiePrzedst = rdr["Imie"].ToString();
                                personCompanyRecord.nazwiskoPrzedst = rdr["t_Nazwisko"].ToString();
                                personCompanyRecord.nazwiskoRodowe = rdr["NazwiskoPanienskie"].ToString();
                                personCompanyRecord.obywatelstwo = rdr["Obywatelstwo"].ToString();
                                // For IdentyfikatorPodatkowy 2 the title is the first name and
                                // surname joined by one space, so "A" and "B" give "A B". Any
                                // other value uses the full contractor name from k_Nazwa.
                                personCompanyRecord.title = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? rdr["Imie1"].ToString() + " " + rdr["Nazwisko"].ToString() : rdr["k_Nazwa"].ToString();



                                profileData.PersonCompanyList.Add(personCompanyRecord);

                            }
                        }
                        catch (Exception e)
                        {
                            // Dumps the reader one level deep for diagnosis. A failure while
                            // dumping is swallowed so that both log lines below are still written.
                            var dump = new StringWriter();
                            try
                            {
                                ObjectDumper.Write(rdr, 1, dump);
                            }
                            catch (Exception e2) { }
                            // The log line holds the query text followed by the failing method,
                            // the message and the stack trace. The exception is not rethrown, so
                            // the caller receives the partial profile.
                            Log.LogMsg("Błąd podczas parsowania zapytania " + @"SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;"
                                + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                            Log.LogMsg("Error cause object: " + dump.ToString());
                        }
                    }

                }

                con.Close();
            }



            // Holds every row read before any parsing failure; an empty table adds nothing to
            // PersonCompanyList.
            return profileData;
        }


        /// <summary>
        /// Same query and field mapping as ReaXLSData, but the lookup files come from the
        /// application's base directory. Every failure is swallowed: a connection, query or
        /// lookup-file error ends up in the outer catch, and a row error is logged and ends the
        /// loop. In each case the default profile comes back with whatever records were read.
        /// </summary>
        public ProfileRecord ReadDatabaseData()
        {
            ProfileRecord profileData = new ProfileRecord();
            profileData.title = "domyślna";

            try
            {
                // Not in a using block; the finally below closes it whether reading succeeds or
                // throws.
                SQLiteConnection con = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3");
                try
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = con;
                        cmd.CommandText = "SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;";

                        // Paths are built from the application's base directory, so the lookup
                        // files are found beside the program whatever the current working
                        // directory is.
                        string[] kraje = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "KR.dat");
                        string[] wojewodztwa = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "Woj.dat");

                    
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            try
                            {
                                while (rdr.Read())
                                {
                                    // This mapping repeats ReaXLSData line for line, so the two
                                    // methods build the same record from the same row only while
                                    // they are kept in step.
                                    PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();

                                    personCompanyRecord.ID_Knt_KntId = rdr["Id"].ToString();
                                    personCompanyRecord.czyFirma = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? "2" : "1";
                                    personCompanyRecord.RodzajPodatnika = rdr["StatusPrawny"].ToString() == "2" ? "1" : "2";
                                    personCompanyRecord.nazwa = rdr["NazwaSkrocona"].ToString();
                                    personCompanyRecord.nazwaPelna = rdr["k_Nazwa"].ToString();
                                    personCompanyRecord.czyPESEL = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? "2" : "1";
                                    // A code of 0 means no country and leaves KodKraju unset. Any
                                    // other value must parse to a number from 1 to the number of
                                    // lines in KR.dat: code 1 maps to kraje[0], and a missing or
                                    // non-numeric value leaves kraj at 0, so kraje[-1] throws and
                                    // reading stops.
                                    if (rdr["Kraj"].ToString() != "0")
                                    {
                                        int kraj;
                                        int.TryParse(rdr["Kraj"].ToString(), out kraj);

                                        personCompanyRecord.KodKraju = kraje[kraj - 1];
                                    }
                                    // Same rule as the country code, using Woj.dat: code 3 maps to
                                    // wojewodztwa[2].
                                    if (rdr["Wojewodztwo"].ToString() != "0")
                                    {
                                        int woj;
                                        int.TryParse(rdr["Wojewodztwo"].ToString(), out woj);

                                        personCompanyRecord.Wojewodztwo = wojewodztwa[woj - 1];
                                    }
                                    personCompanyRecord.MiejscowoscKor = rdr["MiejscowoscKorespondencja"].ToString();
                                    personCompanyRecord.PowiatKor = rdr["PowiatKorespondencja"].ToString();
                                    personCompanyRecord.GminaKor = rdr["GminaKorespondencja"].ToString();
                                    personCompanyRecord.UlicaKor = rdr["UlicaKorespondencja"].ToString();
                                    personCompanyRecord.NrDomuKor = rdr["NumerDomuKorespondencja"].ToString();
                                    personCompanyRecord.NrLokaluKor = rdr["NumerMieszkaniaKorespondencja"].ToString();
                                    personCompanyRecord.KodPocztowyKor = rdr["KodPocztowyKorespondencja"].ToString();
                                    personCompanyRecord.PocztaKor = rdr["PocztaKorespondencja"].ToString();

                                    if (rdr["KrajKorespondencja"].ToString() != "0")
                                    {
                                        int kraj;
                                        int.TryParse(rdr["KrajKorespondencja"].ToString(), out kraj);

                                        personCompanyRecord.KrajKor = kraje[kraj - 1];
                                    }
                                    if (rdr["WojewodztwoKorespondencja"].ToString() != "0")
                                    {
                                        int woj;
                                        int.TryParse(rdr["WojewodztwoKorespondencja"].ToString(), out woj);

                                        personCompanyRecord.WojewodztwoKor = wojewodztwa[woj - 1];
                                    }
                                    personCompanyRecord.Miejscowosc = rdr["Miejscowosc"].ToString();
                                    personCompanyRecord.Powiat = rdr["Powiat"].ToString();
                                    personCompanyRecord.Gmina = rdr["Gmina"].ToString();
                                    personCompanyRecord.Ulica = rdr["Ulica"].ToString();
                                    personCompanyRecord.NrDomu = rdr["NumerDomu"].ToString();
                                    personCompanyRecord.NrLokalu = rdr["NumerMieszkania"].ToString();
                                    personCompanyRecord.KodPocztowy = rdr["KodPocztowy"].ToString();
                                    personCompanyRecord.Poczta = rdr["Poczta"].ToString();
                                    personCompanyRecord.NIP = rdr["Nip"].ToString();
                                    personCompanyRecord.REGON = rdr["Regon"].ToString();
                                    personCompanyRecord.PESEL = rdr["Pesel"].ToString();
                                    personCompanyRecord.Telefon = rdr["Telefon"].ToString();
                                    personCompanyRecord.Faks = rdr["Fax"].ToString();
                                    personCompanyRecord.mailPrzedst = rdr["Email"].ToString();
                                    personCompanyRecord.plec = rdr["Plec"].ToString() == "1" ? "K" : "M";
                                    personCompanyRecord.nazwisko = rdr["k_Nazwisko"].ToString();

                                    personCompanyRecord.krajZameldowanie = personCompanyRecord.KodKraju;
                                    personCompanyRecord.WojewodztwoZameldowanie = personCompanyRecord.Wojewodztwo;
                                    personCompanyRecord.PowiatZameldowanie = personCompanyRecord.Powiat;
                                    personCompanyRecord.GminaZameldowanie = personCompanyRecord.Gmina;
                                    personCompanyRecord.UlicaZameldowanie = personCompanyRecord.Ulica;
                                    personCompanyRecord.NrDomuZameldowanie = personCompanyRecord.NrDomu;
                                    personCompanyRecord.NrLokaluZameldowanie = personCompanyRecord.NrLokalu;
                                    personCompanyRecord.MiejscowoscZameldowanie = personCompanyRecord.Miejscowosc;
                                    personCompanyRecord.KodPocztowyZameldowanie = personCompanyRecord.KodPocztowy;
                                    personCompanyRecord.PocztaZameldowanie = personCompanyRecord.Poczta;

                                    personCompanyRecord.dataUrodzenia = rdr["RokUrodzenia"].ToString() != "0" ? String.Format("{0}-{1:D2}-{2:D2}", rdr["RokUrodzenia"].ToString(), rdr["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), rdr["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                                    personCompanyRecord.pierwszeImie = rdr["Imie1"].ToString();
                                    personCompanyRecord.drugieImie = rdr["Imie2"].ToString();
                                    personCompanyRecord.pierwszeImiePrzedst = rdr["Imie"].ToString();
                                    personCompanyRecord.nazwiskoPrzedst = rdr["t_Nazwisko"].ToString();
                                    personCompanyRecord.nazwiskoRodowe = rdr["NazwiskoPanienskie"].ToString();
                                    personCompanyRecord.obywatelstwo = rdr["Obywatelstwo"].ToString();
                                    personCompanyRecord.title = rdr["IdentyfikatorPodatkowy"].ToString() == "2" ? rdr["Imie1"].ToString() + " " + rdr["Nazwisko"].ToString() : rdr["k_Nazwa"].ToString();



                                    profileData.PersonCompanyList.Add(personCompanyRecord);

                                }
                            }
                            catch (Exception e)
                            {
                                // Same diagnostic dump and logging as in ReaXLSData; the reader is
                                // still open here, so its current row can be written out.
                                var dump = new StringWriter();
                                try
                                {
                                    ObjectDumper.Write(rdr, 1, dump);
                                }
                                catch (Exception e2) { }
                                Log.LogMsg("Błąd podczas parsowania zapytania " + @"SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;"
                                + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                                Log.LogMsg("Error cause object: " + dump.ToString());
                            }
                        }

                    }
                }
                finally
                {
                    con.Close();
                }
            }
            catch (Exception e) { }

            // Reached both after success and after a failure swallowed by the outer catch, so the
            // caller cannot tell an empty database from a failed read.
            return profileData;
        }

        /// <summary>
        /// Reads the database into one profile and writes it as XML to fileOut. A non-null
        /// fileSource becomes the database path for this call and later ones.
        /// </summary>
        public void GetAllData(string fileOut, String fileSource = null)
        {
            if (fileSource != null)
            {
                // Replaces DatabasePath on the instance, so later calls without fileSource keep
                // using this path.
                DatabasePath = fileSource;
            }

            // A UNC path gets two more backslashes in front, so \\server\share\db.sqlite becomes
            // \\\\server\share\db.sqlite. The prefixed path still starts with \\, so a second call
            // without fileSource prefixes it again.
            if (DatabasePath != null && DatabasePath.StartsWith(@"\\"))
            {
                DatabasePath = @"\\" + DatabasePath;
            }

            // A fresh list on each call, so profiles from an earlier call are not carried into
            // this output.
            profilesDataList = new List<ProfileRecord>();

            // ReadDatabaseData catches its own read errors, so this method goes on to write the
            // file even after a failed read, with an empty or partial profile.
            ProfileRecord profileData = ReadDatabaseData();

            profilesDataList.Add(profileData);

            ImportData importedData = new ImportData();


            importedData.Profiles = profilesDataList;
            // Only contractor profiles are exported; no operator data is supplied.
            importedData.Operators = null;

            // Serialized into memory first, so a serialization error throws before fileOut is
            // opened or truncated.
            StringWriter sww = new StringWriter(new StringBuilder());
            XmlSerializer xs = new XmlSerializer(importedData.GetType());

            XmlSerializerNamespaces names = new XmlSerializerNamespaces();

            xs.Serialize(sww, importedData, names);

            // Any existing file at fileOut is overwritten, not appended to, in the encoding that
            // the XML declaration names.
            StreamWriter wr = new StreamWriter(fileOut, false, Encoding.Unicode);
            // WriteLine adds a line break after the closing root tag, and the Unicode encoding
            // writes a byte order mark at the start of the new file.
            wr.WriteLine(sww.ToString());
            wr.Flush();
            wr.Close();
        }


        /// <summary>
        /// Loads every row of the sheet named Podmioty from an .xls or .xlsx workbook into a
        /// DataTable through OLE DB. It throws if the file is missing; provider and sheet errors
        /// from Fill also propagate.
        /// </summary>
        static DataTable ReadSheet(String pathName)
        {

            // The sheet name is fixed, so the workbook must contain a sheet named Podmioty or Fill
            // throws.
            String sheetName = "Podmioty";

            DataTable tbContainer = new DataTable();
            String strConn = string.Empty;

            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = "Sheet1";
            }

            FileInfo file = new FileInfo(pathName);

            // Checked before any connection is built, so a wrong path fails with a clear message
            // in place of a provider error.
            if (!file.Exists)
            {
                throw new Exception("Błąd, Plik " + pathName + " nie istnieje!");
            }

            String fileExtension = file.Extension;
            // The switch compares the extension case-sensitively, so ".XLSX" in upper case falls
            // to the default branch and uses the Jet provider.
            switch (fileExtension)
            {
                case ".xls":
                    // HDR=Yes makes the first row the column names that ReadXLSData indexes by,
                    // and IMEX=1 reads mixed-type columns as text.
                    strConn = "Provider=Microsoft.Jet.OLEDB.4.0;" +
                              "Data Source=" + pathName + ";" +
                              "Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'";
                    break;
                case ".xlsx":
                    strConn = "Provider=Microsoft.ACE.OLEDB.12.0;" +
                              "Data Source=" + pathName + ";" +
                              "Extended Properties='Excel 12.0;HDR=Yes;IMEX=1;'";
                    break;
                default:
                    strConn = "Provider=Microsoft.Jet.OLEDB.4.0;" +
                              "Data Source=" + pathName + ";" +
                              "Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'";
                    break;
            }

            // The OLE DB provider named in strConn must be registered on the machine, or the
            // connection fails when Fill opens it.
            System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(strConn);

            System.Data.OleDb.OleDbDataAdapter adapter = new System.Data.OleDb.OleDbDataAdapter(string.Format("select * from [{0}$]", sheetName), conn);

            // Fill opens the closed connection itself and closes it again when done.
            adapter.Fill(tbContainer);


            return tbContainer;
        }

        /// <summary>
        /// Builds the same kind of profile from spreadsheet rows. Here text labels stand for the
        /// numeric codes, and country and province names are copied as written, without KR.dat or
        /// Woj.dat. Phone, fax, e-mail and contact-person fields are not read. A missing column
        /// makes the row indexer throw an ArgumentException, which is not caught.
        /// </summary>
        public ProfileRecord ReadXLSData(DataTable tbContainer)
        {
            ProfileRecord profileData = new ProfileRecord();
            profileData.title = "domyślna";

            // Select with no filter returns every row of the table.
            DataRow[] rows = tbContainer.Select();

            for (int i = 0; i < rows.Length; i++)
            {
                PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();

                // Only the exact label "PESEL" marks a person ("2"); any other text or an empty
                // cell gives "1".
                personCompanyRecord.czyFirma = rows[i]["IdentyfikatorPodatkowy"].ToString() == "PESEL" ? "2" : "1";
                personCompanyRecord.czyPESEL = rows[i]["IdentyfikatorPodatkowy"].ToString() == "PESEL" ? "2" : "1";

                // The same birth-date rule as the database path: year "0" gives an empty date,
                // otherwise the month and day are padded to two characters.
                personCompanyRecord.dataUrodzenia = rows[i]["RokUrodzenia"].ToString() != "0" ? String.Format("{0}-{1:D2}-{2:D2}", rows[i]["RokUrodzenia"].ToString(), rows[i]["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), rows[i]["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                personCompanyRecord.ID_Knt_KntId = rows[i]["Id"].ToString();
                // Only the exact label PODMIOT_NIEBEDACY_OSOBA_FIZYCZNA gives "1"; everything else
                // gives "2", matching the database path's codes.
                personCompanyRecord.RodzajPodatnika = rows[i]["StatusPrawny"].ToString() == "PODMIOT_NIEBEDACY_OSOBA_FIZYCZNA" ? "1" : "2";
                personCompanyRecord.nazwa = rows[i]["NazwaSkrocona"].ToString();
                personCompanyRecord.nazwaPelna = rows[i]["Nazwa"].ToString();

                // BRAK_DANYCH leaves the field unset; any other text, including an empty cell, is
                // copied as written.
                if (rows[i]["Kraj"].ToString() != "BRAK_DANYCH")
                {
                    personCompanyRecord.KodKraju = rows[i]["Kraj"].ToString();
                }
                if (rows[i]["Wojewodztwo"].ToString() != "BRAK_DANYCH")
                {
                    personCompanyRecord.Wojewodztwo = rows[i]["Wojewodztwo"].ToString();
                }
                personCompanyRecord.MiejscowoscKor = rows[i]["MiejscowoscKorespondencja"].ToString();
                personCompanyRecord.PowiatKor = rows[i]["PowiatKorespondencja"].ToString();
                personCompanyRecord.GminaKor = rows[i]["GminaKorespondencja"].ToString();
                personCompanyRecord.UlicaKor = rows[i]["UlicaKorespondencja"].ToString();
                personCompanyRecord.NrDomuKor = rows[i]["NumerDomuKorespondencja"].ToString();
                personCompanyRecord.NrLokaluKor = rows[i]["NumerMieszkaniaKorespondencja"].ToString();
                personCompanyRecord.KodPocztowyKor = rows[i]["KodPocztowyKorespondencja"].ToString();
                personCompanyRecord.PocztaKor = rows[i]["PocztaKorespondencja"].ToString();

                if (rows[i]["KrajKorespondencja"].ToString() != "BRAK_DANYCH")
                {
                    personCompanyRecord.KrajKor = rows[i]["KrajKorespondencja"].ToString();
                }
                if (rows[i]["WojewodztwoKorespondencja"].ToString() != "BRAK_DANYCH")
                {
                    personCompanyRecord.WojewodztwoKor = rows[i]["WojewodztwoKorespondencja"].ToString();
                }
                personCompanyRecord.Miejscowosc = rows[i]["Miejscowosc"].ToString();
                personCompanyRecord.Powiat = rows[i]["Powiat"].ToString();
                personCompanyRecord.Gmina = rows[i]["Gmina"].ToString();
                personCompanyRecord.Ulica = rows[i]["Ulica"].ToString();
                personCompanyRecord.NrDomu = rows[i]["NumerDomu"].ToString();
                personCompanyRecord.NrLokalu = rows[i]["NumerMieszkania"].ToString();
                personCompanyRecord.KodPocztowy = rows[i]["KodPocztowy"].ToString();
                personCompanyRecord.Poczta = rows[i]["Poczta"].ToString();
                personCompanyRecord.NIP = rows[i]["Nip"].ToString();
                personCompanyRecord.REGON = rows[i]["Regon"].ToString();
                personCompanyRecord.PESEL = rows[i]["Pesel"].ToString();
                // Only the exact label KOBIETA gives "K"; any other text gives "M".
                personCompanyRecord.plec = rows[i]["Plec"].ToString() == "KOBIETA" ? "K" : "M";
                personCompanyRecord.nazwisko = rows[i]["Nazwisko"].ToString();

                // As in the database readers, these copies rely on the main address having been
                // read just above.
                personCompanyRecord.krajZameldowanie = personCompanyRecord.KodKraju;
                personCompanyRecord.WojewodztwoZameldowanie = personCompanyRecord.Wojewodztwo;
                personCompanyRecord.PowiatZameldowanie = personCompanyRecord.Powiat;
                personCompanyRecord.GminaZameldowanie = personCompanyRecord.Gmina;
                personCompanyRecord.UlicaZameldowanie = personCompanyRecord.Ulica;
                personCompanyRecord.NrDomuZameldowanie = personCompanyRecord.NrDomu;
                personCompanyRecord.NrLokaluZameldowanie = personCompanyRecord.NrLokalu;
                personCompanyRecord.MiejscowoscZameldowanie = personCompanyRecord.Miejscowosc;
                personCompanyRecord.KodPocztowyZameldowanie = personCompanyRecord.KodPocztowy;
                personCompanyRecord.PocztaZameldowanie = personCompanyRecord.Poczta;

                personCompanyRecord.dataUrodzenia = rows[i]["RokUrodzenia"].ToString() != "0" ? String.Format("{0}-{1:D2}-{2:D2}", rows[i]["RokUrodzenia"].ToString(), rows[i]["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), rows[i]["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                personCompanyRecord.pierwszeImie = rows[i]["Imie1"].ToString();
                personCompanyRecord.drugieImie = rows[i]["Imie2"].ToString();
                personCompanyRecord.nazwiskoRodowe = rows[i]["NazwiskoPanienskie"].ToString();
                personCompanyRecord.obywatelstwo = rows[i]["Obywatelstwo"].ToString();
                // Depends on czyPESEL set above: a person's title is Imie1 and Nazwisko joined by
                // a space, and anything else uses Nazwa.
                personCompanyRecord.title = personCompanyRecord.czyPESEL == "2" ? rows[i]["Imie1"].ToString() + " " + rows[i]["Nazwisko"].ToString() : rows[i]["Nazwa"].ToString();

                

                profileData.PersonCompanyList.Add(personCompanyRecord);
            }

            // No try here, so one bad row aborts the whole read and nothing is returned.
            return profileData;
        }

        /// <summary>
        /// Spreadsheet counterpart of GetAllData: it does not touch DatabasePath, and any error
        /// from ReadSheet or ReadXLSData propagates before fileOut is written.
        /// </summary>
        public void GetAllDataXLS(string fileIn, string fileOut)
        {
            profilesDataList = new List<ProfileRecord>();

            DataTable tb = ReadSheet(fileIn);

            ProfileRecord profileData = ReadXLSData(tb);

            profilesDataList.Add(profileData);

            ImportData importedData = new ImportData();


            importedData.Profiles = profilesDataList;
            importedData.Operators = null;

            StringWriter sww = new StringWriter(new StringBuilder());
            XmlSerializer xs = new XmlSerializer(importedData.GetType());

            XmlSerializerNamespaces names = new XmlSerializerNamespaces();

            xs.Serialize(sww, importedData, names);

            // Overwrites fileOut in UTF-16, the same output form as GetAllData.
            StreamWriter wr = new StreamWriter(fileOut, false, Encoding.Unicode);
            wr.WriteLine(sww.ToString());
            wr.Flush();
            wr.Close();
        }

        /// <summary>
        /// Rewrites configFile from scratch with an IsInstalled flag and the database path. A
        /// non-null sourcePath first replaces DatabasePath on the instance.
        /// </summary>
        public void check(String configFile, String sourcePath)
        {

            if (File.Exists(configFile))
            {
                // The old file is removed first, so the file holds only the content built below.
                File.Delete(configFile);
            }

            if (sourcePath != null)
            {
                DatabasePath = sourcePath;
            }

            


            String confFileData = "";

            try 
            {
                // With path C:\db.sqlite this yields a GofinConfig root holding IsInstalled True
                // and GofinDatabase C:\db.sqlite, one tab-indented element per line.
                confFileData = "<GofinConfig>\n";
                confFileData += "\t<IsInstalled>" + true.ToString() + "</IsInstalled>\n";
                // Escape replaces the XML special characters in the path, so C:\A&B\db.sqlite is
                // written as C:\A&amp;B\db.sqlite.
                confFileData += "\t<GofinDatabase>" + System.Security.SecurityElement.Escape(DatabasePath) + "</GofinDatabase>\n";
                confFileData += "</GofinConfig>";
            }
            catch (Exception e)
            {
                // If building the content throws, the file still gets written, with IsInstalled
                // False and no GofinDatabase element.
                confFileData = "<GofinConfig>\n";
                confFileData += "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                confFileData += "</GofinConfig>";

            }

            // This constructor writes UTF-8 and creates the file anew; WriteLine ends it with a
            // line break.
            StreamWriter wr = new StreamWriter(configFile);
            wr.WriteLine(confFileData);
            wr.Flush();
            wr.Close();
        }

    }
}
