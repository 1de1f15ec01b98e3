using ConsoleApplication1;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace telviRio
{
    /// <summary>
    /// The whole helper, errors included, is serialized as the XML result under the root element
    /// "JPK".
    /// </summary>
    [XmlRoot("JPK")]
    [Serializable]
    public class JPKHelper
    {
        // Deklaracja
        public string celZlozenia;
        public string kodUrzedu;
        public string rok;
        public string typ;
        public string kodFormularza;
        public string wariantFormularza;
        public string kodSystemowy;
        public string wersjaSchemy;
        // Podmiot
        public string nip;
        public string nazwaPelna;
        public bool osobaFizyczna;
        public string rodzajPodatnika;
        public string dataOd;
        public string dataDo;
        public bool isDatyPrawidlowe;
        // Tablice sumujace podatki
        public List<string> numeryKontrahenta = new List<string>();
        public List<decimal> kwotaSprzedazy = new List<decimal>();
        public List<String> dowodySprzedazy = new List<string>();
        public List<string> nazwaKontrahenta = new List<string>();
        public List<decimal> kwotaZakupu = new List<decimal>();
        public List<String> dowodyZakupu = new List<string>();
        public List<string> numeryDostawcy = new List<string>();
        public List<string> nazwaDostawcy = new List<string>();
        public List<string> dataWystawienia = new List<string>();
        public List<int> numerWiersza = new List<int>();
        public List<bigInvoice> bigInvoiceList = new List<bigInvoice>();
        // wynik calosci
        public decimal podatekNalezny = 0;
        public decimal podatekNaliczony = 0;
        public decimal sumaSprzedazy = 0;
        public decimal sumaZakupu = 0;
        public int LiczbaWierszySprzedazy = 0;
        public int LiczbaWierszyZakupow = 0;
        public int numberOfInvoices = 0;
        public StringCollection errors;
        public string systemCode;
        public string schemaVersion;
        public string formCode;
        public string initUpload;
        /// <summary>
        /// sumyKeys and sumyValues form parallel key/value lists, since a dictionary would not be
        /// serialized.
        /// </summary>
        public List<string> sumyKeys = new List<string>();
        public List<decimal> sumyValues = new List<decimal>();
        /// <summary>
        /// The "pliki" fields are meant to hold the control values declared in the files; jpkRead
        /// compares them with the totals counted from the rows.
        /// </summary>
        public decimal plikiPodatekNalezny;
        public decimal plikiPodatekNaliczony;
        public decimal plikiLiczbaWierszySprzedazy;
        public decimal plikiLiczbaWierszyZakupow;
        public bool isplikiLiczbaWierszySprzedazy;
        public bool isplikiLiczbaWierszyZakupow;
        public List<String> aesZipFiles = new List<String>();
        public List<String> FileNames = new List<String>();
        public bool deleteFile;
        public bool isWGODMe = false;
        /// <summary>
        /// The constructor gives every run fresh totals and an empty error list; jpkRead creates a
        /// new helper before rechecking a merged file for this reason.
        /// </summary>
        public JPKHelper()
        {
            LiczbaWierszySprzedazy = 0;
            LiczbaWierszyZakupow = 0;
            numberOfInvoices = 0;
            errors = new StringCollection { };
            plikiLiczbaWierszySprzedazy = 0;
            plikiLiczbaWierszyZakupow = 0;
            initUpload = "";
            aesZipFiles = new List<String>();
            deleteFile = false;
        }
    }
}
