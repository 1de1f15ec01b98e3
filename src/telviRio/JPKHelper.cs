/*
 * Holds everything a single JPK run collects and reports, serialized by writeJPK under a root
 * element named JPK: declaration and taxpayer fields, per-row lists, errors, counters and upload
 * data. The constructor zeroes the counters and creates an empty error list and file list.
 * jpk_read and jpk_prepare create one helper per run, and jpkRead replaces it after a merge.
 */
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
    [XmlRoot("JPK")]
    [Serializable]
    public partial class JPKHelper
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
        public List<string> dataWystawienia = new List<string>();
        public List<int> numerWiersza = new List<int>();
        public List<bigInvoice> bigInvoiceList = new List<bigInvoice>();
        // wynik calosci
        public int numberOfInvoices = 0;
        /// <summary>
        /// Paths of the encrypted archive segments that jpk_prepare writes, listed in the order
        /// they were created.
        /// </summary>
        public List<String> aesZipFiles = new List<String>();
        public bool isWGODMe = false;
        public JPKHelper()
        {
            LiczbaWierszySprzedazy = 0;
            LiczbaWierszyZakupow = 0;
            numberOfInvoices = 0;
            // The error list starts empty so that ValidationCallBack and jpkRead can append to it
            // straight away.
            errors = new StringCollection { };
            plikiLiczbaWierszySprzedazy = 0;
            plikiLiczbaWierszyZakupow = 0;
            initUpload = "";
            aesZipFiles = new List<String>();
            deleteFile = false;
        }
    }
}
