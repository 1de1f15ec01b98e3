/*
 * Resolves XML schema references by preferring local files in a schema directory over remote
 * fetches. ResolveUri redirects a fixed list of known schema names to fixed directory URIs on the
 * tax-schema host and passes every other name to the base resolver. GetEntity flattens an absolute
 * URI into one file name by turning slashes and colons into underscores. It opens that file from
 * schemaDir when it exists. Otherwise it asks the base resolver for a rewritten URI under the
 * configured schema location, and then for the original URI.
 */
using System;
using System.IO;

namespace telviRio
{
   class XMLResolverSelmevia : System.Xml.XmlUrlResolver
   {
	/// <summary>
	/// Directory searched for local schema files, joined to each file name with a backslash.
	/// </summary>
	private string schemaDir;

	public XMLResolverSelmevia (string schemaDir) : base()
	{
		this.schemaDir = schemaDir;
	}

        /// <summary>
        /// Reports any exception raised while checking as the file being absent, so resolution
        /// continues to the remote fallback instead of stopping.
        /// </summary>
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
	   string uri = absoluteUri.AbsoluteUri;
           Uri selmeviaUri = null;
           // Rewrites tax-schema URIs into a flat name under the configured location. For example,
           // a URI "a:/b/c" would become the prefix followed by "a__b_c".
           if (uri.StartsWith("http://jpk.mf.gov.pl/", StringComparison.Ordinal))
           {
               uri = Config.SELMEVIA_SCHEMA_LOCATION + uri.Replace("/", "_").Replace(':', '_').Trim();
               selmeviaUri = new System.Uri(uri);
           }
           // For the other government host, a URI not ending in xsd is treated as a directory.
           // Only the remote fallback URI gets schemat.xsd appended, and uri itself is left
           // unchanged.
           if (uri.StartsWith("http://crd.gov.pl/", StringComparison.Ordinal) && ( uri.Substring(uri.Length -3, 3) != "xsd"))
           {
               selmeviaUri = new System.Uri(uri + "schemat.xsd");
           }
           // Removes the prefix and then replaces slashes and colons. This gives the same local
           // name for a rewritten URI and for its original, because a second replacement changes
           // nothing.
           string schemaFileName = uri.Trim();
           schemaFileName = schemaFileName.Replace(Config.SELMEVIA_SCHEMA_LOCATION, "");
           schemaFileName = schemaFileName.Replace("/", "_").Replace(':', '_').Trim();
           // Shortens long names to a fixed size: a 120-character name keeps its first 95
           // characters plus ".xsd", which makes 99.
           if (schemaFileName.Length > 99)
           {
               schemaFileName = schemaFileName.Substring(0, 95) + ".xsd";
           }
           // A name with no matching file and no .xsd ending is treated as a directory reference,
           // so schemat.xsd is appended before the second lookup.
           if (!_fileExists(schemaDir + "\\" +schemaFileName) && schemaFileName.Substring(schemaFileName.Length-4) != ".xsd")
           {
               schemaFileName = schemaFileName + "schemat.xsd";
           }
           if (_fileExists(schemaDir + "\\" + schemaFileName))
           {
               // Returns an open read-only stream, which the caller must dispose.
               System.IO.Stream resultStream = new System.IO.FileStream( schemaDir + "\\" + schemaFileName , System.IO.FileMode.Open, System.IO.FileAccess.Read);
               return resultStream;
           }
           else
            {
               // When neither host rule produced a rewrite, the remote attempt uses the flattened
               // name under the configured location.
               if (selmeviaUri == null)
               {
                  selmeviaUri = new System.Uri(Config.SELMEVIA_SCHEMA_LOCATION + schemaFileName);
               }

               object result = null;
               // The rewritten URI is tried first and the original absolute URI second. If both
               // fail, one exception names both URIs and wraps the last error.
               try
               {
                  result = base.GetEntity(selmeviaUri, role, ofObjectToReturn);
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
                     string selmeviaText = (selmeviaUri != null) ? selmeviaUri.ToString() : null;
                     throw new Exception("Nie znaleziono schematu: " + originalText + ", " + selmeviaText + ". " + exception2.Message, exception2);
                  }
               }
               return result;
            }
        }

        /// <summary>
        /// Matches each known schema name either bare or with its published web path, and returns a
        /// directory URI ending in a slash. GetEntity later flattens that URI and appends
        /// schemat.xsd to it.
        /// </summary>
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
