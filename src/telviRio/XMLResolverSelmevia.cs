using System;
using System.IO;

namespace telviRio
{
   class XMLResolverSelmevia : System.Xml.XmlUrlResolver
   {
	private string schemaDir;

	public XMLResolverSelmevia (string schemaDir) : base()
	{
		this.schemaDir = schemaDir;
	}

        private bool _fileExists(string fileName)
        {
            bool result;
            try
            {
                result = System.IO.File.Exists(fileName);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
	   string AU = absoluteUri.AbsoluteUri;
           Uri SelmeViaURI = null;
           if (AU.StartsWith("http://jpk.mf.gov.pl/", StringComparison.Ordinal))
           {
               AU = Config.SELMEVIA_SCHEMA_LOCATION + AU.Replace("/", "_").Replace(':', '_').Trim();
               SelmeViaURI = new System.Uri(AU);
           }
           if (AU.StartsWith("http://crd.gov.pl/", StringComparison.Ordinal) && ( AU.Substring(AU.Length -3, 3) != "xsd"))
           {
               SelmeViaURI = new System.Uri(AU + "schemat.xsd");
           }
           string AU_SN = AU.Trim();
           AU_SN = AU_SN.Replace(Config.SCHEMA_SERVER_URL, "");
           AU_SN = AU_SN.Replace(Config.SELMEVIA_SCHEMA_LOCATION, "");
           AU_SN = AU_SN.Replace("https://secure.selmevia.example/files/selmevia/schemas/", "");
           AU_SN = AU_SN.Replace("/", "_").Replace(':', '_').Trim();
           if (AU_SN.Length > 99)
           {
               AU_SN = AU_SN.Substring(0, 95) + ".xsd";
           }
           if (!_fileExists(schemaDir + "\\" +AU_SN) && AU_SN.Substring(AU_SN.Length-4) != ".xsd")
           {
               AU_SN = AU_SN + "schemat.xsd";
           }
           if (_fileExists(schemaDir + "\\" + AU_SN))
           {
               System.IO.Stream resultStream = new System.IO.FileStream( schemaDir + "\\" + AU_SN , System.IO.FileMode.Open, System.IO.FileAccess.Read);
               return resultStream;
           }
           else
            {
               if (SelmeViaURI == null)
               {
                  SelmeViaURI = new System.Uri(Config.SELMEVIA_SCHEMA_LOCATION + AU_SN);
               }

               object result = null;
               try
               {
                  result = base.GetEntity(SelmeViaURI, role, ofObjectToReturn);
               }
               catch (Exception)
               {
                  try
                  {
                     result = base.GetEntity(absoluteUri, role, ofObjectToReturn);
                  }
                  catch (Exception exception2)
                  {
                     string originalText = (absoluteUri != null) ? absoluteUri.ToString() : null;
                     string selmeViaText = (SelmeViaURI != null) ? SelmeViaURI.ToString() : null;
                     throw new Exception("Nie znaleziono schematu: " + originalText + ", " + selmeViaText + ". " + exception2.Message, exception2);
                  }
               }
               return result;
            }
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_VAT(2)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_VAT(2)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/10/26/10261/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_KR(1)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_KR(1)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03091/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_WB(1)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_WB(1)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03092/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_MAG(1)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_MAG(1)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03093/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_VAT(1)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_VAT(1)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03094/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_FA(1)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_FA(1)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03095/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_PKPIR_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_PKPIR_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03096/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_PKPIR(2)_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_PKPIR(2)_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/10/26/10262/"));
           else
           if ("http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_EWP_v1-0.xsd" == relativeUri ||
               "Schemat_JPK_EWP_v1-0.xsd" == relativeUri)
               return (new System.Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03097/"));
           else
               return base.ResolveUri(baseUri, relativeUri);
        }
    }
}
