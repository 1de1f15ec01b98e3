/*
 * Reads an install directory from the registry, checks it for biuro.exe, and turns the INI and DTA
 * files found there into an XML document of profiles and operators. ReadRegistry yields the
 * directory that the other two methods take as ipsPath. CheckIpsAndWriteConfigFile writes a small
 * IpsConfig XML that says whether biuro.exe exists, and GetAllData runs the full import.
 * GetAllData reads each SPODAT.INI entry and its subfolder into a Spodat, folds each Spodat into a
 * ProfileRecord, reads operators from FORMUL.INI, and then serializes the collected ImportData
 * with XmlSerializer. A failure while parsing one entry's files is logged and skips only that
 * entry, so a partial import still produces a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;

namespace telviRio
{
    /// <summary>
    /// Keeps no fields, so each method works only from its arguments, the registry and the files on
    /// disk. GetAllData and CheckIpsAndWriteConfigFile need a directory path such as the one
    /// ReadRegistry returns.
    /// </summary>
    class IpsImporter
    {
        /// <summary>
        /// Returns the parent directory of the path stored in the LastPath value under
        /// SOFTWARE\IPSPI\FromIPS\Params in the LocalMachine hive. It returns null when that key or
        /// value is absent, and callers treat null as no directory found.
        /// </summary>
        public String ReadRegistry()
        {
            string ipsPathKeyValue = null;
            // Both registry handles are released when this using block ends, so the value is
            // turned into a string before then and kept in a local variable.
            using (RegistryKey localRegistryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, @""))
            using (RegistryKey ipsPathKey = localRegistryKey.OpenSubKey(@"SOFTWARE\IPSPI\FromIPS\Params"))
            {
                // A key without LastPath leaves the value null.
                if(ipsPathKey != null)
                    ipsPathKeyValue = ipsPathKey.GetValue("LastPath")?.ToString();
            }

            string ipsPath = null;

            // Directory.GetParent drops the last path segment: C:\IPS\data gives C:\IPS, while
            // C:\IPS\data\ with a trailing backslash gives C:\IPS\data, so the exact form of the
            // stored value decides which folder is returned.
            if(ipsPathKeyValue != null)
                ipsPath = Directory.GetParent(ipsPathKeyValue).FullName;

            return ipsPath;
        }

        /// <summary>
        /// Recreates xmlFilePath as a small IpsConfig document. IsInstalled is True when ipsPath
        /// holds biuro.exe, and in that case IpsInstallPath carries the path. Only the presence of
        /// biuro.exe is tested, not any of the data files that GetAllData reads.
        /// </summary>
        public void CheckIpsAndWriteConfigFile(string xmlFilePath, string ipsPath)
        {
            // The path is built by plain concatenation, so C:\IPS gives C:\IPS\biuro.exe.
            // GetAllData makes the same test to decide whether any import happens.
            bool isBiuroExeExist = File.Exists((ipsPath + "\\biuro.exe"));

            // The old file is removed before the new content is built, so a write that fails
            // further down leaves no config file rather than a stale one.
            if(File.Exists(xmlFilePath))
            {
                File.Delete(xmlFilePath);
            }

            string xmlContent = "";

            if(isBiuroExeExist == true)
            {
                xmlContent += "<IpsConfig>\n";
                // bool.ToString gives True or False with a capital first letter, and that text is
                // what the element carries.
                xmlContent += "\t<IsInstalled>" + true.ToString() + "</IsInstalled>\n";
                xmlContent += "\t<IpsInstallPath>" + ipsPath + "</IpsInstallPath>\n";
                xmlContent += "</IpsConfig>";
            }
            else
            {
                // The not-installed document has no IpsInstallPath element at all, rather than an
                // empty one.
                xmlContent += "<IpsConfig>\n";
                xmlContent += "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                xmlContent += "</IpsConfig>";
            }

            // A StreamWriter built from a bare path writes UTF-8, and WriteLine adds a newline
            // after the closing tag.
            System.IO.StreamWriter configFile = new System.IO.StreamWriter(xmlFilePath);
            configFile.WriteLine(xmlContent);
            // Flush pushes the buffered text to disk before Close releases the file handle.
            configFile.Flush();
            configFile.Close();
        }

        /// <summary>
        /// Builds an ImportData from the files under ipsPath and serializes it to filePath. When
        /// biuro.exe is absent it still writes a file, which then holds only the three empty lists.
        /// </summary>
        public void GetAllData(string filePath, string ipsPath)
        {
            ImportData resultImportData = new ImportData();

            // The lists are created up front so that they exist even when nothing is imported.
            // This method never adds anything to UnattachedPersonCompanyRecords, so it is
            // serialized empty.
            resultImportData.Profiles = new List<ProfileRecord>();
            resultImportData.Operators = new List<OperatorRecord>();
            resultImportData.UnattachedPersonCompanyRecords = new List<PersonCompanyRecord>();

            // Gates the whole import: without biuro.exe, every step before the serializer is
            // skipped.
            bool isBiuroExeExist = File.Exists((ipsPath + "\\biuro.exe"));

            if(isBiuroExeExist == true)
            {
                // Collects one Spodat for each SPODAT.INI key that parsed in full. A key whose
                // processing throws is never added, because the Add call comes last in its try
                // block.
                List<Spodat> spodatList = new List<Spodat>();

                string spodatFilePath = ipsPath + "\\SPODAT.INI";

                if(File.Exists(spodatFilePath) == true)
                {
                    IniParser spodatIniFile = new IniParser(spodatFilePath);
                    // Each key in the nazwy section names a taxpayer entry and also a subfolder
                    // under ipsPath. That subfolder holds the entry's PODATNIK.INI and DTA files.
                    String[] spodatNazwyKeys = spodatIniFile.EnumSection("nazwy");

                    foreach(String spodatNazwyKey in spodatNazwyKeys)
                    {
                        // This try covers each read for the current key. Any exception is logged
                        // in the catch, and the loop then moves on to the next key.
                        try
                        {
                            Spodat spodat = new Spodat();
                            spodat.key = spodatNazwyKey;
                            // Nazwa and Param come from the nazwy and param sections under the
                            // same key. Nazwa becomes the profile title unless PODATNIK.INI
                            // replaces it.
                            spodat.Nazwa = spodatIniFile.GetSetting("nazwy", spodatNazwyKey);
                            spodat.Param = spodatIniFile.GetSetting("param", spodatNazwyKey);

                            //PODATNIK.INI
                            string podatnikFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"PODATNIK.INI");
                            // With ipsPath C:\IPS and key 3, the path is C:\IPS\3\PODATNIK.INI.
                            // When that file exists, its podatnik nazwa replaces the name from
                            // SPODAT.INI, whatever that read returns.
                            if(File.Exists(podatnikFilePath) == true)
                            {
                                IniParser podatnikIniFile = new IniParser(podatnikFilePath);
                                spodat.Nazwa = podatnikIniFile.GetSetting("podatnik", "nazwa");
                                spodat.Rodzaj = podatnikIniFile.GetSetting("podatnik", "rodzaj");
                                spodat.Kod = podatnikIniFile.GetSetting("podatnik", "kod");
                                spodat.KodProg = podatnikIniFile.GetSetting("podatnik", "kodProg");
                            }

                            //SKON.DTA
                            string skontFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"SKON.DTA");
                            // Contractors need both files. SKON.DTA lists them by key in its nazwy
                            // section, and KONT.DTA holds each one's details in a Kontr_<key>
                            // section. If either file is missing, kontrahenci stays null.
                            string kontFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"KONT.DTA");
                            if(File.Exists(skontFilePath) == true && File.Exists(kontFilePath) == true)
                            {
                                spodat.kontrahenci = new List<PersonCompanyRecord>();
                                IniParser skontIniFile = new IniParser(skontFilePath);
                                IniParser kontIniFile = new IniParser(kontFilePath);

                                String[] skontNazwyKeys = skontIniFile.EnumSection("nazwy");

                                foreach(String skontNazwyKey in skontNazwyKeys)
                                {
                                    PersonCompanyRecord spodatKontrahenci = new PersonCompanyRecord();

                                    // The id joins the taxpayer key and the contractor key, so
                                    // taxpayer 3 and contractor 12 give 3_12. The prefix keeps ids
                                    // from different taxpayers apart.
                                    spodatKontrahenci.IPS_kontr_id = spodat.key + "_" + skontNazwyKey;
                                    spodatKontrahenci.nazwaPelna = skontIniFile.GetSetting("nazwy", skontNazwyKey);

                                    // The record is added before its fields are set. This works
                                    // because the list holds the same object that the following
                                    // lines fill in.
                                    spodat.kontrahenci.Add(spodatKontrahenci);

                                    // Contractors are always marked with czyFirma and
                                    // RodzajPodatnika both set to 1, whatever the files contain.
                                    spodatKontrahenci.czyFirma = "1";
                                    spodatKontrahenci.RodzajPodatnika = "1";

                                    spodatKontrahenci.NIP = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "NIP");
                                    // This replaces the name read from SKON.DTA a few lines above,
                                    // so the KONT.DTA value wins even when that read comes back
                                    // empty or null.
                                    spodatKontrahenci.nazwaPelna = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "nazwa");

                                    spodatKontrahenci.Ulica = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "ulica");
                                    spodatKontrahenci.NrDomu = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "nrDomu");
                                    spodatKontrahenci.NrLokalu = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "nrLok");
                                    spodatKontrahenci.Miejscowosc = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "miejsc");
                                    spodatKontrahenci.KodPocztowy = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "kodPoczt");
                                    spodatKontrahenci.Poczta = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "poczta");
                                    spodatKontrahenci.Telefon = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "telefon");
                                    spodatKontrahenci.Faks = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "faks");
                                    spodatKontrahenci.REGON = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "regon");

                                    spodatKontrahenci.NazwaBanku = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "bank");
                                    spodatKontrahenci.Rachunek = kontIniFile.GetSetting(String.Format("Kontr_{0}", skontNazwyKey), "kontoBank");
                                }
                            }

                            //DANEST.DTA
                            string daneFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"DANEST.DTA");
                            // DANEST.DTA lists variants in its warianty section and keeps each one
                            // in a wariant-<key> section. mainDataList is created even when that
                            // list is empty, which keeps the taxpayer from being skipped in the
                            // later loop. It still yields a profile only if other lists add
                            // persons.
                            if (File.Exists(daneFilePath) == true)
                            {
                                IniParser daneIniFile = new IniParser(daneFilePath);
                                String[] danestWariantyKeys = daneIniFile.EnumSection("warianty");

                                spodat.mainDataList = new List<PersonCompanyRecord>();
                                foreach(String danestWariantyKey in danestWariantyKeys)
                                {
                                    PersonCompanyRecord pcr = new PersonCompanyRecord();
                                    // IPS_person_id follows the same taxpayer_key pattern as the
                                    // contractor ids, for example 3_1.
                                    pcr.IPS_person_id = spodat.key + "_" + danestWariantyKey;

                                    pcr.NIP = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "NIP");
                                    pcr.nazwaPelna = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nazwa");
                                    pcr.nazwa = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "skrot");

                                    String radio_nieFiz = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_nieFiz");
                                    // Main-data records are always marked as a firm with czyFirma
                                    // 1. Only RodzajPodatnika depends on the file.
                                    pcr.czyFirma = "1";
                                    // Only the exact string "1" in radio_nieFiz gives type "1".
                                    // Anything else, including a missing key, gives "2".
                                    pcr.RodzajPodatnika = (radio_nieFiz == "1") ? "1" : "2";

                                    pcr.REGON = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "regon");

                                    try
                                    {
                                        String dataRozpDzStr = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "dataRozpDz");
                                        // The date must match dd-MM-yyyy exactly. A missing (null)
                                        // value or one in any other shape throws, and the catch
                                        // stores null instead of abandoning the record.
                                        DateTime dataRozpDzDateTime = DateTime.ParseExact(dataRozpDzStr, "dd-MM-yyyy", CultureInfo.CurrentCulture);
                                        // Stores the time since 1970-01-01 midnight as a
                                        // millisecond string: 02-01-1970 gives 86400000, and
                                        // 31-12-1969 gives -86400000. No time zone is applied, and
                                        // the parsed date counts as midnight.
                                        pcr.dataRozpoczeciaDzial = (dataRozpDzDateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalMilliseconds.ToString();
                                    }
                                    catch (Exception)
                                    {
                                        pcr.dataRozpoczeciaDzial = null;
                                    }

                                    // The Dzial address fields and the plain address fields below
                                    // read the same keys, so both start as copies. The plain set
                                    // may then be replaced from the _f keys.
                                    pcr.KodKrajuDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kraj");
                                    pcr.WojewodztwoDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "woj");
                                    pcr.GminaDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "gmina");
                                    pcr.UlicaDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "ulica");
                                    pcr.NrDomuDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nrDomu");
                                    pcr.NrLokaluDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "NrLok");
                                    pcr.MiejscowoscDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "miejsc");
                                    pcr.KodPocztowyDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kodPoczt");
                                    pcr.PocztaDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "poczta");
                                    pcr.TelefonDzial = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "telefon");

                                    pcr.KodKraju = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kraj");
                                    pcr.Wojewodztwo = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "woj");
                                    pcr.Gmina = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "gmina");
                                    pcr.Ulica = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "ulica");
                                    pcr.NrDomu = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nrDomu");
                                    pcr.NrLokalu = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "NrLok");
                                    pcr.Miejscowosc = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "miejsc");
                                    pcr.KodPocztowy = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kodPoczt");
                                    pcr.Poczta = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "poczta");
                                    pcr.Telefon = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "telefon");

                                    // Powiat is first set here from powiat, and the _f branch
                                    // below may replace it with powiat_f.
                                    pcr.KodUrzedu = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "US");
                                    pcr.Powiat = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "powiat");
                                    pcr.USKonto = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "konto_bank_us");

                                    pcr.nazwisko = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nazwisko");
                                    pcr.pierwszeImie = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "imie1");
                                    pcr.drugieImie = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "imie2");

                                    // A non-null miejsc_f switches the plain address to the _f
                                    // variants. KodKraju keeps the value from kraj, Kraj is set
                                    // only in this branch, and Telefon is not replaced.
                                    if ((daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "miejsc_f")) != null)
                                    {
                                        pcr.Kraj = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kraj_f");
                                        pcr.Wojewodztwo = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "woj_f");
                                        pcr.Gmina = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "gmina_f");
                                        pcr.Powiat = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "powiat_f");
                                        pcr.Ulica = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "ulica_f");
                                        pcr.NrDomu = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nrDomu_f");
                                        pcr.NrLokalu = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nrLok_f");
                                        pcr.Miejscowosc = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "miejsc_f");
                                        pcr.KodPocztowy = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kodPoczt_f");
                                        pcr.Poczta = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "poczta_f");
                                    }


                                    try
                                    {
                                        String dataUr = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "dataUr");
                                        // This is the same conversion as for dataRozpDz: a
                                        // dd-MM-yyyy date becomes a millisecond string, and any
                                        // parse failure gives null.
                                        DateTime dataUrDateTime = DateTime.ParseExact(dataUr, "dd-MM-yyyy", CultureInfo.CurrentCulture);
                                        pcr.dataUrodzenia = (dataUrDateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalMilliseconds.ToString();
                                    }
                                    catch (Exception)
                                    {
                                        pcr.dataUrodzenia = null;
                                    }

                                    pcr.miejsceUrodzenia = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "miejsceUr");                                    
                                    pcr.PESEL = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "pesel");

                                    pcr.DONumer = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "dowOsob");
                                    pcr.PaszportNumer = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "paszport");

                                    pcr.obywatelstwo = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "obywatelstwo");
                                    pcr.nazwiskoRodowe = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "nazwRodowe");
                                    pcr.imieOjca = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "imieOjca");
                                    pcr.imieMatki = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "imieMatki");
                                    pcr.plec = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "plec");

                                    pcr.OrganRejestrowy = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "organRej");
                                    pcr.Rejestr = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "rejestr");
                                    // dataRej is stored as the raw text from the file, unlike
                                    // dataRozpDz and dataUr, which are converted to milliseconds.
                                    pcr.DataRejestracji = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "dataRej");
                                    pcr.KRS = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "numerWRej");
                                    pcr.KodRodzUpraw = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kodRodzUpraw");

                                    pcr.NazwaBanku = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "bank");
                                    pcr.Rachunek = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "kontoBank");
                                    pcr.PosiadaczRachunku = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "posiadaczKontaBank");

                                    pcr.RodzajDzialalnosci = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "rodzDzial");
                                    pcr.RodzajDzialalnosci2 = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "rodzDzial_2");
                                    pcr.KGN = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "KGN");
                                    pcr.EKD = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "EKD");
                                    pcr.KGN2 = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "KGN_2");
                                    pcr.EKD2 = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "EKD_2");
                                    pcr.pkd1 = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "PKD");
                                    pcr.pkd2 = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "PKD_2");

                                    pcr.Sad = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "sad");
                                    // The radio_ values are copied as raw strings. Only
                                    // radio_nieFiz above is interpreted.
                                    pcr.Zastawnik = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_zastawnik");
                                    pcr.Zastawca = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_zastawca");
                                    pcr.SkarbPanstwa = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_skarbPanstwa");
                                    pcr.InnyPodmiot = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_innyPodmiot");
                                    pcr.NKP = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "NKP");
                                    pcr.OddzialZUS = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "oddzialZUS");
                                    pcr.OddzialGus = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "oddzialGUS");

                                    pcr.CzyJestReprezentant = daneIniFile.GetSetting(String.Format("wariant-{0}", danestWariantyKey), "radio_czyOsobaRepr");

                                    // A read that throws while building a variant aborts the whole
                                    // taxpayer, not just this variant, because the try that covers
                                    // it is the per-key one.
                                    spodat.mainDataList.Add(pcr);
                                }
                            }

                            //SPRA.DTA                        
                            string spraFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"SPRA.DTA");
                            string pracFilePath = String.Format(@"{0}\{1}\{2}", ipsPath, spodatNazwyKey, @"PRAC.DTA");

                            // Employees need both files, as contractors do. SPRA.DTA's nazwy
                            // section lists the keys, and PRAC.DTA holds prac_<key> sections.
                            // pracownicy stays null if either file is missing.
                            if (File.Exists(spraFilePath) == true && File.Exists(pracFilePath) == true)
                            {
                                IniParser spraIniFile = new IniParser(spraFilePath);
                                IniParser pracIniFile = new IniParser(pracFilePath);

                                String[] spraNazwyKeys = spraIniFile.EnumSection("nazwy");

                                spodat.pracownicy = new List<PersonCompanyRecord>();
                                foreach (String spraNazwyKey in spraNazwyKeys)
                                {
                                    PersonCompanyRecord spodatPracownicy = new PersonCompanyRecord();

                                    spodat.pracownicy.Add(spodatPracownicy);

                                    // Employees are always marked with czyFirma 2 and
                                    // RodzajPodatnika 2.
                                    spodatPracownicy.czyFirma = "2";
                                    spodatPracownicy.RodzajPodatnika = "2";
                                    spodatPracownicy.IPS_prac_id = spodat.key + "_" + spraNazwyKey;

                                    // The main address and identity fields come from the _f keys
                                    // in PRAC.DTA. The _w2_ keys further down fill the
                                    // Zameldowanie and Zamieszkania fields.
                                    spodatPracownicy.KodUrzedu = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "US_f");
                                    spodatPracownicy.NIP = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "NIP_f");
                                    spodatPracownicy.nazwisko = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "nazwisko");
                                    spodatPracownicy.drugieImie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "imie2");
                                    spodatPracownicy.pierwszeImie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "imie1");
                                    spodatPracownicy.imieOjca = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "imieOjca");
                                    spodatPracownicy.imieMatki = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "imieMatki");

                                    try
                                    {
                                        String dataUr = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "dataUr");
                                        // This is the same dd-MM-yyyy to milliseconds conversion;
                                        // a bad or missing date leaves dataUrodzenia null.
                                        DateTime dataUrDateTime = DateTime.ParseExact(dataUr, "dd-MM-yyyy", CultureInfo.CurrentCulture);
                                        spodatPracownicy.dataUrodzenia = (dataUrDateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalMilliseconds.ToString();
                                    }
                                    catch (Exception)
                                    {
                                        spodatPracownicy.dataUrodzenia = null;
                                    }

                                    spodatPracownicy.miejsceUrodzenia = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "miejsce_ur");
                                    spodatPracownicy.PESEL = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "pesel");

                                    spodatPracownicy.Kraj = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kraj_f");
                                    spodatPracownicy.Wojewodztwo = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "woj_f");
                                    spodatPracownicy.Gmina = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "gmina_f");
                                    spodatPracownicy.Ulica = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "ulica_f");
                                    spodatPracownicy.NrDomu = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "nrDomu_f");
                                    spodatPracownicy.NrLokalu = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "nrLok_f");
                                    spodatPracownicy.Miejscowosc = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "miejsc_f");
                                    spodatPracownicy.KodPocztowy = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodPoczt_f");
                                    spodatPracownicy.Poczta = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "poczta_f");
                                    spodatPracownicy.Skrytka = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "skr_f");
                                    spodatPracownicy.Telefon = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "telefon_f");
                                    spodatPracownicy.Faks = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "faks_f");
                                    spodatPracownicy.Powiat = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "powiat_f");

                                    //Zameldowanie
                                    spodatPracownicy.krajZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_kraj_f");
                                    spodatPracownicy.WojewodztwoZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_woj_f");
                                    spodatPracownicy.PowiatZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_powiat_f");


                                    spodatPracownicy.nazwiskoRodowe = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "nazwRodowe");
                                    spodatPracownicy.DONumer = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "dowOsob");
                                    spodatPracownicy.plec = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "plec");

                                    spodatPracownicy.obywatelstwo = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "obywatelstwo");

                                    spodatPracownicy.USKonto = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "konto_bank_us_f");

                                    //Zameldowanie
                                    spodatPracownicy.UlicaZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_ulica_f");
                                    spodatPracownicy.NrDomuZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_nrDomu_f");
                                    spodatPracownicy.NrLokaluZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_nrLok_f");
                                    spodatPracownicy.MiejscowoscZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_miejsc_f");
                                    spodatPracownicy.KodPocztowyZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_kodPoczt_f");
                                    spodatPracownicy.PocztaZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_poczta_f");

                                    spodatPracownicy.SkrPocztZamieszkania = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_skr_f");
                                    spodatPracownicy.TelefonZamieszkania = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_telefon_f");
                                    spodatPracownicy.FaxZamieszkania = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_faks_f");
                                    spodatPracownicy.GminaZameldowanie = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "_w2_gmina_f");

                                    // KodZUS joins four parts with no separator. A missing part
                                    // formats as empty text, so 01, 10, 0 and 0 give 011000, while
                                    // 01 and 10 alone give 0110.
                                    spodatPracownicy.KodZUS = String.Format("{0}{1}{2}{3}", pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodTytUa"),
                                        pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodTytUb"),
                                        pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodTytUc"),
                                        pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodTytUd"));
                                    spodatPracownicy.WymiarCzasuPrA = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "wymiarCzasuA");
                                    spodatPracownicy.WymiarCzasuPrB = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "wymiarCzasuB");

                                    spodatPracownicy.KasaChorychKod = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kodKCh");
                                    spodatPracownicy.KasaChorychNazwa = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "nazwaKCh");
                                    try
                                    {
                                        String dataKCh = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "dataKCh");
                                        // The dataKCh date goes through the same conversion, and a
                                        // failure gives null.
                                        DateTime dataKChDateTime = DateTime.ParseExact(dataKCh, "dd-MM-yyyy", CultureInfo.CurrentCulture);
                                        spodatPracownicy.KasaChorychDataPrzystap = (dataKChDateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalMilliseconds.ToString();
                                    }
                                    catch (Exception)
                                    {
                                        spodatPracownicy.KasaChorychDataPrzystap = null;
                                    }

                                    spodatPracownicy.NazwaBanku = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "bank");
                                    spodatPracownicy.Rachunek = pracIniFile.GetSetting(String.Format("prac_{0}", spraNazwyKey), "kontoBank");
                                }
                            }

                            // Reached only when every read for this key succeeded. Lists whose
                            // files were absent stay null, and the next loop tests for that.
                            spodatList.Add(spodat);
                        }
                        catch (Exception ex)
                        {
                            // Logs the failing method, the message and the stack trace, then drops
                            // this taxpayer. The remaining keys are still processed.
                            Log.LogMsg("Błąd parsowania danych podatnika: " + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                        }
                    }
                }

                foreach(Spodat spodat in spodatList)
                {
                    // A taxpayer with none of the three data file sets present has all three lists
                    // null, so it gets no profile.
                    if(spodat.mainDataList == null && spodat.pracownicy == null && spodat.kontrahenci == null)
                    { 
                        continue;
                    }

                    ProfileRecord profile = new ProfileRecord();

                    // The title is the PODATNIK.INI name when that file existed, and otherwise the
                    // value from the SPODAT.INI nazwy section.
                    profile.title = spodat.Nazwa;

                    try
                    {
                        // Persons are appended in a fixed order: main-data variants first, then
                        // employees, then contractors.
                        if (spodat.mainDataList != null)
                        {
                            foreach (PersonCompanyRecord profilePerson in spodat.mainDataList)
                            {
                                profile.PersonCompanyList.Add(profilePerson);
                            }
                        }

                        if (spodat.pracownicy != null && spodat.pracownicy.Count > 0)
                        {
                            foreach (PersonCompanyRecord profilePerson in spodat.pracownicy)
                            {
                                profile.PersonCompanyList.Add(profilePerson);
                            }
                        }

                        if (spodat.kontrahenci != null && spodat.kontrahenci.Count > 0)
                        {
                            foreach (PersonCompanyRecord profilePerson in spodat.kontrahenci)
                            {
                                profile.PersonCompanyList.Add(profilePerson);
                            }
                        }

                        // A profile is kept only if at least one person was added. For example, an
                        // empty warianty section with no employee or contractor files yields
                        // nothing.
                        if (profile.PersonCompanyList.Count > 0)
                        {
                            resultImportData.Profiles.Add(profile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here drops only this profile; the other profiles and the
                        // operator import still go ahead.
                        Log.LogMsg("Błąd podczas przygotowywania sparsowanych danych: " + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                    }
                }

                //FORMUL.INI

                try
                {
                    // Operators come from FORMUL.INI next to biuro.exe. Each key in operatorzy
                    // gives a title, and the same key in operatorzy_tel gives the phone number.
                    string formulFilePath = ipsPath + "\\FORMUL.INI";
                    if (File.Exists(formulFilePath) == true)
                    {
                        IniParser formulIniFile = new IniParser(formulFilePath);

                        String[] formulOperatorzyKeys = formulIniFile.EnumSection("operatorzy");
                        foreach (String formulOperatorzyKey in formulOperatorzyKeys)
                        {
                            OperatorRecord or = new OperatorRecord();
                            or.title = formulIniFile.GetSetting("operatorzy", formulOperatorzyKey);
                            or.phoneNumber = formulIniFile.GetSetting("operatorzy_tel", formulOperatorzyKey);
                            resultImportData.Operators.Add(or);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception here stops reading operators but keeps the ones already added,
                    // and serialization still runs afterwards.
                    Log.LogMsg("Błąd podczas parsowania danych operatorów: " + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                }
            }

            /*Zapisywanie danych do pliku XML*/
            StringWriter stringWriter = new StringWriter(new StringBuilder());
            // This step runs whether or not the import ran. filePath is therefore written unless
            // an exception escaped earlier, such as one from opening SPODAT.INI or listing its
            // keys, which no try covers.
            XmlSerializer serializer = new XmlSerializer(resultImportData.GetType());
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            serializer.Serialize(stringWriter, resultImportData, namespaces);

            // This overwrites any existing file at filePath, in the encoding that the XML
            // declaration names. WriteLine appends a trailing newline after the XML. The file is
            // closed also when a write fails.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, false, Encoding.Unicode))
            {
                string xml = stringWriter.ToString();
                file.WriteLine(xml);
                file.Flush();
            }
        }        
    }

    /// <summary>
    /// Holds an id and a nazwa as public fields, which XmlSerializer writes as elements of those
    /// names.
    /// </summary>
    public class SKontrahent
    {
        public String id;
        public String nazwa;
    }

    /// <summary>
    /// An operator entry that is serialized inside ImportData. GetAllData fills only title and
    /// phoneNumber, and XmlSerializer omits the other reference fields while they are null.
    /// </summary>
    public class OperatorRecord
    {
        /// <summary>
        /// type is written as an XML attribute rather than an element, and it carries this fixed
        /// default unless something changes it.
        /// </summary>
        [XmlAttribute("type")]
        public string type = "com.efile.data.DBUser";
        /// <summary>
        /// title is typed object, so XmlSerializer tags its element with an xsi:type naming the
        /// runtime type. GetAllData stores a string here.
        /// </summary>
        public object title;
        public string phoneNumber;
        public string optima_Ope_OpeID;
        public object surname;
        public object name;
    }
}
