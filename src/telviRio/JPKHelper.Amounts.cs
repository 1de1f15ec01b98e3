/*
 * Holds the state for reading JPK data. JPKPersonCompany stores one counterparty under one of two
 * name sets, chosen by its constructor flag. Sales-side names and purchase-side names map onto the
 * same nip, nazwa and dowod fields. The JPKHelper part holds shared state: header values, running
 * totals, the control values declared in the files, row counts, messages and per-row lists. Every
 * collection and total starts empty or at zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.Windows.Forms;

using Newtonsoft.Json;
using System.Security.Cryptography;
using Ionic.Zip;
using telviRio;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace telviRio
{
    class JPKPersonCompany
    {
       /// <summary>
       /// Chooses which name set addParam and getParam answer to. The field is public, so changing
       /// it later switches sets without clearing nip, nazwa or dowod.
       /// </summary>
       public bool kontrahent;
       /// <summary>
       /// Both arrays list their names in the same order, mapping to nip, nazwa and dowod.
       /// </summary>
       string[] kontrahentParams = new string[] { "NrKontrahenta", "NazwaKontrahenta", "DowodSprzedazy" };
       string[] dostawcaParams = new string[] { "NrDostawcy", "NazwaDostawcy", "DowodZakupu" };
       /// <summary>
       /// The amounts use decimal so money sums avoid binary rounding. Neither shown method sets
       /// them.
       /// </summary>
       public decimal kwota = 0;
       public decimal podatekNaliczony = 0;
       public decimal podatekNalezny = 0;
       public decimal sumaSprzedazy = 0;
       public decimal sumaZakupu = 0;
       /// <summary>
       /// These start as "" so getParam gives an empty string, not null, for a name that was never
       /// set.
       /// </summary>
       public string nip = "";
       public string nazwa = "";
       public string dowod = "";

       public JPKPersonCompany(bool kontrahent)
       {
           this.kontrahent = kontrahent;
       }

       /// <summary>
       /// A name from the other set is silently ignored. With kontrahent false,
       /// addParam("NrKontrahenta", "1") changes nothing. Repeating a name overwrites the earlier
       /// value.
       /// </summary>
       public void addParam(string paramName, string param)
       {
           if (kontrahent)
           {
               // Contains on a string array comes from System.Linq. Any name outside the set skips
               // the switch.
               if (kontrahentParams.Contains(paramName))
               {
                   switch (paramName)
                   {
                       case "NrKontrahenta":       nip = param;    break;
                       case "NazwaKontrahenta":    nazwa = param;  break;
                       case "DowodSprzedazy":      dowod = param;  break;
                   }
               }
           }
           else 
           {
               if (dostawcaParams.Contains(paramName))
               {
                   switch (paramName)
                   {
                       case "NrDostawcy":          nip = param;    break;
                       case "NazwaDostawcy":       nazwa = param;  break;
                       case "DowodZakupu":         dowod = param;    break;
                   }
               }
           }
       
        }

       /// <summary>
       /// Returns "" both for an unset field and for a name outside the active set, so a caller
       /// cannot tell the two apart.
       /// </summary>
       public string getParam(string paramName)
       {
           if (kontrahent)
           {
               if (kontrahentParams.Contains(paramName))
               {
                   switch (paramName)
                   {
                       case "NrKontrahenta": return nip;
                       case "NazwaKontrahenta": return nazwa;
                       case "DowodSprzedazy": return dowod;
                   }
               }
           }
           else
           {
               if (dostawcaParams.Contains(paramName))
               {
                   switch (paramName)
                   {
                       case "NrDostawcy": return nip;
                       case "NazwaDostawcy": return nazwa;
                       case "DowodZakupu": return dowod;
                   }
               }
           }
           return "";
       }
    }

    /// <summary>
    /// Collects the totals, row counts, messages and per-row lists gathered from the JPK files.
    /// The printed result lists these fields before those of JPKHelper.cs, as this file is
    /// compiled first.
    /// </summary>
    public partial class JPKHelper
    {
        public string systemCode;
        public string schemaVersion;
        public string formCode;
        public XmlDocumentFragment xmlNaglowek;
        public bool deleteFile;
        public string initUpload;
        public bool isplikiLiczbaWierszySprzedazy;
        public bool isplikiLiczbaWierszyZakupow;
        /// <summary>
        /// Keys and values sit in two separate lists. Keeping entry i of each paired is up to the
        /// code that fills them.
        /// </summary>
        public StringCollection sumyKeys = new StringCollection();
        public List<Decimal> sumyValues = new List<decimal>();

        public StringCollection errors = new StringCollection();
        public StringCollection warnings = new StringCollection();
        public StringCollection FileNames = new StringCollection();

        public decimal podatekNalezny = 0;
        public decimal podatekNaliczony = 0;
        public decimal sumaSprzedazy = 0;
        public decimal sumaZakupu = 0;
        /// <summary>
        /// The "pliki" fields hold the control values declared in the files; jpkRead
        /// compares them with the totals counted from the rows.
        /// </summary>
        public decimal plikiLiczbaWierszySprzedazy = 0;
        /// <summary>
        /// The declared counts are decimal while the counted ones below are int. An int converts
        /// implicitly when the two are compared.
        /// </summary>
        public decimal plikiLiczbaWierszyZakupow = 0;
        public decimal plikiPodatekNalezny = 0;
        public decimal plikiPodatekNaliczony = 0;
        public int LiczbaWierszySprzedazy = 0;
        public int LiczbaWierszyZakupow = 0;

        /// <summary>
        /// The per-row lists are independent collections. Whether the same index refers to the same
        /// row depends on them being appended together.
        /// </summary>
        public StringCollection dowodySprzedazy = new StringCollection();
        public StringCollection dowodyZakupu = new StringCollection();
        public StringCollection numeryDostawcy = new StringCollection();
        public StringCollection numeryKontrahenta = new StringCollection();


        public List<Decimal> kwotaSprzedazy = new List<decimal>();
        public List<Decimal> kwotaZakupu = new List<decimal>();
        public StringCollection nazwaDostawcy = new StringCollection();
        public StringCollection nazwaKontrahenta= new StringCollection();


        /// <summary>
        /// List&lt;Object&gt; accepts any element type, so readers must cast each item back to the
        /// type that was stored.
        /// </summary>
        public List<Object> PozycjeSprzedazy = new List<object>();
        public List<Object> PozycjeZakupu = new List<object>();

    }
}
