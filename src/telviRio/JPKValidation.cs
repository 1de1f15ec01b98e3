using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace telviRio
{
    partial class JPK
    {
        /// <summary>
        /// Checks one JPK file against its schema and adds what it holds to jpk_helper: the header,
        /// the counted rows with their sums, and the control values that the file declares. The
        /// schema is the one named by schemaUrl, or by the file's namespace when schemaUrl is empty.
        /// With merge set, the sale rows are copied to foutSprzedaz and the purchase rows to
        /// foutZakup, numbered on from the rows of the files before, for jpkRead to join into one
        /// file.
        /// </summary>
        private static void validateXML(string file, bool merge, bool validate, StreamWriter foutSprzedaz, StreamWriter foutZakup, String schemaUrl)
        {
            convertFromWindows1250(file);
            int lpSprzedazy = jpk_helper.LiczbaWierszySprzedazy;
            int lpZakupu = jpk_helper.LiczbaWierszyZakupow;
            int firstSprzedaz = jpk_helper.dowodySprzedazy.Count;
            int firstZakup = jpk_helper.dowodyZakupu.Count;
            try
            {
                string prefix;
                settings = new XmlReaderSettings();
                using (XmlReader root = XmlReader.Create(file))
                {
                    root.MoveToContent();
                    prefix = root.Prefix == "" ? "" : root.Prefix + ":";
                    if (validate)
                    {
                        settings.ValidationType = ValidationType.Schema;
                        settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
                        settings.Schemas.XmlResolver = new XMLResolverSelmevia(AppDomain.CurrentDomain.BaseDirectory + "schemas");
                        settings.Schemas.Add(root.NamespaceURI, String.IsNullOrEmpty(schemaUrl) ? root.NamespaceURI : schemaUrl);
                    }
                }
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    reader.Read();
                    while (!reader.EOF)
                    {
                        // Each case that reads an element's content is already on the next node,
                        // so it goes on without another Read.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.LocalName)
                            {
                                case "KodFormularza":
                                    jpk_helper.systemCode = reader.GetAttribute("kodSystemowy");
                                    jpk_helper.schemaVersion = reader.GetAttribute("wersjaSchemy");
                                    jpk_helper.formCode = reader.ReadElementContentAsString();
                                    continue;
                                case "WariantFormularza": jpk_helper.wariantFormularza = reader.ReadElementContentAsString(); continue;
                                case "CelZlozenia": jpk_helper.celZlozenia = reader.ReadElementContentAsString(); continue;
                                case "DataOd": jpk_helper.dataOd = reader.ReadElementContentAsString(); continue;
                                case "DataDo": jpk_helper.dataDo = reader.ReadElementContentAsString(); continue;
                                case "KodUrzedu": jpk_helper.kodUrzedu = reader.ReadElementContentAsString(); continue;
                                case "NIP": jpk_helper.nip = reader.ReadElementContentAsString(); continue;
                                case "PelnaNazwa": jpk_helper.nazwaPelna = reader.ReadElementContentAsString(); continue;
                                case "SprzedazWiersz": jpk_helper.LiczbaWierszySprzedazy++; break;
                                case "ZakupWiersz": jpk_helper.LiczbaWierszyZakupow++; break;
                                case "LiczbaWierszySprzedazy":
                                    jpk_helper.isplikiLiczbaWierszySprzedazy = true;
                                    jpk_helper.plikiLiczbaWierszySprzedazy += reader.ReadElementContentAsDecimal();
                                    continue;
                                case "PodatekNalezny": jpk_helper.plikiPodatekNalezny += reader.ReadElementContentAsDecimal(); continue;
                                case "LiczbaWierszyZakupow":
                                    jpk_helper.isplikiLiczbaWierszyZakupow = true;
                                    jpk_helper.plikiLiczbaWierszyZakupow += reader.ReadElementContentAsDecimal();
                                    continue;
                                case "PodatekNaliczony": jpk_helper.plikiPodatekNaliczony += reader.ReadElementContentAsDecimal(); continue;
                            }
                        }
                        reader.Read();
                    }
                }
                readSumy(File.ReadAllText(file));
                if (merge)
                {
                    copyRows(file, prefix + "SprzedazWiersz", prefix + "LpSprzedazy", lpSprzedazy, foutSprzedaz);
                    copyRows(file, prefix + "ZakupWiersz", prefix + "LpZakupu", lpZakupu, foutZakup);
                }
            }
            catch (Exception e)
            {
                jpk_helper.errors.Add(e.Message);
            }
            checkDowody(jpk_helper.dowodySprzedazy, firstSprzedaz, "sprzedaży", file);
            checkDowody(jpk_helper.dowodyZakupu, firstZakup, "zakupu", file);
            jpk_helper.PozycjeSprzedazy.Clear();
            getIndexesOfThreeBiggest(jpk_helper.kwotaSprzedazy, jpk_helper.dowodySprzedazy, jpk_helper.PozycjeSprzedazy);
            jpk_helper.PozycjeZakupu.Clear();
            getIndexesOfThreeBiggest(jpk_helper.kwotaZakupu, jpk_helper.dowodyZakupu, jpk_helper.PozycjeZakupu);
        }

        /// <summary>
        /// Copies the lines of each row element to fout, with its number element set to run on
        /// from lp.
        /// </summary>
        private static void copyRows(string file, string row, string lpName, int lp, StreamWriter fout)
        {
            bool inRow = false;
            foreach (string line in File.ReadLines(file))
            {
                string sline = line;
                if (!inRow && sline.Contains("<" + row))
                {
                    inRow = true;
                    lp++;
                }
                if (inRow)
                {
                    replaceSline(ref sline, lpName, lp.ToString());
                    fout.WriteLine(sline);
                    inRow = !sline.Contains("</" + row + ">");
                }
            }
        }

        /// <summary>
        /// Warns of document numbers that repeat among the rows of one file, from index first on.
        /// </summary>
        private static void checkDowody(StringCollection dowody, int first, string strona, string file)
        {
            string[] numery = dowody.Cast<string>().Skip(first).ToArray();
            if (!checkIfUnique(numery))
            {
                jpk_helper.warnings.Add("Powtórzone numery dowodów " + strona + " w pliku " + Path.GetFileName(file) + ": " + getAllDuplicates(numery));
            }
        }
    }
}
