/*
 * Reads JPK XML files, or the files inside ZIP archives, checks them, and prints the result as
 * serialized XML on the console. For upload, it also compresses, encrypts and hashes the checked
 * file. jpk_read and jpk_prepare each place a fresh JPKHelper in the shared static jpk_helper,
 * pass the inputs to jpkRead, and end with writeJPK, which serializes that helper. jpkRead unpacks
 * archives, runs validateXML on each file with two temporary writers, and compares paired totals.
 * For JPK_VAT it can also rebuild one file around the text collected in those writers. jpk_prepare
 * then fills the initUpload templates from the encrypted archive, and the remaining helpers feed
 * or format data held in jpk_helper.
 */
using ConsoleApplication1;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;


namespace telviRio
{
    partial class JPK
    {

        /// <summary>
        /// Every static method here shares this field, and each public entry point replaces it, so
        /// calls must not overlap. writeJPK serializes whatever the field holds at the end.
        /// </summary>
        private static JPKHelper jpk_helper;
        private static XmlReaderSettings settings;

        public static void jpk_read(string _fileIn, string _fileOut, bool fromCsv = false, String schemaUrl = "")
        {
            // A new helper for each call keeps counters and errors from an earlier run out of this
            // report.
            jpk_helper = new JPKHelper();
            List<string> filesOut = new List<string>();
            string[] filesIn;
            // For a directory, every file directly inside it is read, but not subfolders, and any
            // of them may be a ZIP. A single file is wrapped in a one-element array so that
            // jpkRead handles both cases the same way.
            if ((File.GetAttributes(_fileIn) & FileAttributes.Directory) == FileAttributes.Directory)  // folder
            {
                filesIn = Directory.GetFiles(_fileIn);
            }
            else
            {
                filesIn = new string[] { _fileIn };
            }
            // Because hash is false, jpkRead zips the checked file and lists it in
            // jpk_helper.FileNames instead of hashing it, so hashValues can be null on this path.
            jpkRead(filesIn, false, filesOut, null, fromCsv, schemaUrl);
            Program.fileOut = _fileOut;
            writeJPK();
        }

        public static void jpk_prepare(string _test, string _fileIn, string _fileOut, String schemaUrl)
        {
            jpk_helper = new JPKHelper();
            // Only the exact string "1" selects test mode, which picks the test certificate below;
            // any other value uses the production certificate.
            bool test = _test == "1";

            // Unlike jpk_read, this path must be a directory; Directory.GetFiles throws if it
            // names a file.
            string[] filesIn = Directory.GetFiles(_fileIn);
            Program.fileOut = _fileOut;
            // The AES key and IV are generated anew on each call. The key leaves this method only
            // in RSA-wrapped form, through the EncryptionKey placeholder, while the IV goes as
            // plain Base64 into the document entry.
            using (RijndaelManaged aesManaged = new RijndaelManaged())
            {
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.KeySize = 256;
                aesManaged.Padding = PaddingMode.PKCS7;
                aesManaged.BlockSize = 128;
                aesManaged.GenerateKey();
                aesManaged.GenerateIV();
                // The PEM certificate is loaded from the executable's folder. Its RSA public key
                // wraps the 32-byte AES key with PKCS#1 v1.5 padding, because the false argument
                // to Encrypt turns OAEP off.
                X509Certificate2 cert = new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + (test ? "JPK-test.pem" : "JPK.pem"));
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
                byte[] key = rsa.Encrypt(aesManaged.Key, false);

                // One slot is enough: jpkRead adds at most one path to filesOut and stores its
                // SHA-256 in hashValues[0], so the loop below runs zero times or once.
                byte[][] hashValues = new byte[1][];
                List<string> filesOut = new List<string>();
                jpkRead(filesIn, true, filesOut, hashValues, false, schemaUrl);
                // If filesOut is empty, initUploadDocument stays empty and the Documents
                // placeholder is replaced with nothing.
                string initUploadDocumentTemplate = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "initUploadDocument.xml");
                string initUploadDocument = "";


                for (int x = 0; x < filesOut.Count; x++)
                {
                    // hashValue is the SHA-256 of the XML before compression and encryption,
                    // whereas the MD5 below covers the encrypted bytes of each segment.
                    byte[] hashValue = hashValues[x];
                    string fileOut = filesOut[x];
                    using (ZipFile zip = new ZipFile())
                    {
                        zip.ParallelDeflateThreshold = -1; // numer of bytes
                        zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                        zip.FlattenFoldersOnExtract = true;
                        zip.CompressionMethod = CompressionMethod.Deflate;
                        // GetTempFileName creates an empty file, and the appended .zip gives the
                        // archive a separate name beside it.
                        string tmpfile = Path.GetTempFileName() + ".zip";
                        // The empty directory argument stores the XML at the archive root under
                        // its own file name.
                        zip.AddFile(fileOut, string.Empty);
                        zip.Comment = "Plik ZIP stworzony przez aplikację Contoso sp. z o.o. sp. k.";
                        zip.Save(tmpfile);
                        FileInfo zipFileInfo = null;
                        string FileSignature = "";
                        // With no positive MaxOutputSegmentSize, which this code does not set, the
                        // archive is a single file and numerOfFiles is 1.
                        int numerOfFiles = zip.MaxOutputSegmentSize > 0 ? zip.NumberOfSegmentsForMostRecentSave : 1;
                        for (int xx = 0; xx < numerOfFiles; xx++)
                        {
                            string fileToEncode = "";
                            if (xx == 0)
                            {
                                fileToEncode = tmpfile;
                            }
                            else
                            {
                                // For later segments, the last two characters of ".zip" are
                                // replaced by a two-digit number: with xx = 1, "a.tmp.zip" becomes
                                // "a.tmp.z01", and with xx = 12 it becomes "a.tmp.z12".
                                fileToEncode = tmpfile.Substring(0, tmpfile.Length - 2) + (xx < 10 ? "0" : "") + xx.ToString();
                            }
                            // Each segment is encrypted on its own with the same key and IV, so
                            // each starts a new CBC chain.
                            ICryptoTransform encryptor = aesManaged.CreateEncryptor(aesManaged.Key, aesManaged.IV);
                            string outFile = fileToEncode + ".aes";
                            var fsIn = new FileStream(fileToEncode, FileMode.Open);
                            var fsOut = new FileStream(outFile, FileMode.Create);

                            // Disposing the CryptoStream writes the final PKCS7-padded block and
                            // closes fsOut. An input of exactly 16 bytes therefore becomes 32
                            // encrypted bytes.
                            using (var cryptoStream = new CryptoStream(fsOut, encryptor, CryptoStreamMode.Write))
                            {
                                byte[] buffer = new byte[16];
                                int read;
                                do
                                {
                                    // The last pass reads 0 bytes and writes nothing, which ends
                                    // the loop; the 16-byte buffer only sets the chunk size, not
                                    // the output.
                                    read = fsIn.Read(buffer, 0, buffer.Length);
                                    cryptoStream.Write(buffer, 0, read);
                                }
                                while (read > 0);
                            }
                            fsIn.Close();

                            FileStream fs = new FileStream(outFile, FileMode.Open);
                            fs.Position = 0;
                            // The MD5 is taken over the finished encrypted file, reopened from
                            // position 0, and goes into that segment's FileSignature entry as
                            // Base64.
                            MD5 md5Hash = MD5.Create();
                            var hash = md5Hash.ComputeHash(fs);
                            fs.Close();
                            jpk_helper.aesZipFiles.Add(outFile);
                            zipFileInfo = new FileInfo(outFile);
                            // OrdinalNumber counts from 1, and the entries are concatenated in
                            // segment order.
                            FileSignature += "<FileSignature>" +
                            "\n    <OrdinalNumber>" + (xx + 1) + "</OrdinalNumber>" +
                            "\n    <FileName>" + zipFileInfo.Name + "</FileName>" +
                            "\n    <ContentLength>" + zipFileInfo.Length + "</ContentLength>" +
                            "\n    <HashValue algorithm=\"MD5\" encoding=\"Base64\">" + Convert.ToBase64String(hash) + "</HashValue>" +
                            "\n</FileSignature>\n";
                        }
                        // FileName and ContentLength come from zipFileInfo, which after the loop
                        // describes the last encrypted segment; with a single segment, that is the
                        // whole encrypted archive.
                        initUploadDocument += initUploadDocumentTemplate
                            .Replace("[systemCode]", jpk_helper.systemCode)
                            .Replace("[schemaVersion]", jpk_helper.schemaVersion)
                            .Replace("[FormCode]", jpk_helper.formCode)
                            .Replace("[FileName]", zipFileInfo.Name)
                            .Replace("[ContentLength]", zipFileInfo.Length.ToString())
                            .Replace("[filesNumber]", numerOfFiles.ToString())
                            .Replace("[HashValue]", Convert.ToBase64String(hashValue))
                            .Replace("[IV]", Convert.ToBase64String(aesManaged.IV))
                            .Replace("[FileSignature]", FileSignature);
                    }
                }

                // The outer template gets the Base64 RSA-wrapped AES key and the collected
                // document entries. jpk_helper.initUpload then carries the finished text into the
                // output of writeJPK.
                string initUpload = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "initUpload.xml");
                initUpload = initUpload.Replace("[EncryptionKey]", Convert.ToBase64String(key))
                    .Replace("[Documents]", initUploadDocument);
                jpk_helper.initUpload = initUpload;
            }
            writeJPK();
        }
        

        /// <summary>
        /// Collects the input paths, unpacking ZIP archives, and validates each file. It leaves
        /// either no path or exactly one in filesOut. The hash flag chooses between storing that
        /// file's SHA-256 in hashValues[0] and zipping the file for the report.
        /// </summary>
        private static void jpkRead(string[] filesIn, bool hash, List<string> filesOut, byte[][] hashValues, bool fromCsv = false, String schemaUrl = "")
        {
            List<string> tmpZipFilesIn = new List<string>();
            string diskFileName = null;
            // i indexes hashValues and is incremented only once, so slot 0 is the only one
            // written.
            int i = 0;
            for (int p = 0; p < filesIn.Length; p++)
            {
                string _fileIn = filesIn[p];
                FileInfo fileIn = new FileInfo(_fileIn);
                // The extension test is case-sensitive, so "a.ZIP" is treated as a plain file.
                if (fileIn.Extension == ".zip")
                {
                    diskFileName = _fileIn;
                    ZipFile zip1 = new ZipFile(_fileIn);
                    // GetTempFileName reserves a unique name by creating a file; deleting that
                    // file and creating a directory with the same name gives a fresh extraction
                    // folder.
                    string unzipDir = Path.GetTempFileName();
                    File.Delete(unzipDir);
                    Directory.CreateDirectory(unzipDir);
                    foreach (ZipEntry e in zip1)
                    {
                        // Entries whose path would resolve outside unzipDir, such as "../a.xml",
                        // are neither extracted nor listed below.
                        if (isInsideFolder(unzipDir, e.FileName))
                        {
                            e.Extract(unzipDir);
                        }
                    }

                    foreach (ZipEntry e in zip1)
                    {
                        // Directory entries are skipped so that only extracted files get
                        // validated; the path is joined with a backslash, in Windows form.
                        if (e.Attributes != FileAttributes.Directory && isInsideFolder(unzipDir, e.FileName))
                        {
                            tmpZipFilesIn.Add(unzipDir + "\\" + e.FileName);
                        }
                    }
                    zip1.Dispose();
                    // The source archive itself is deleted once its entries have been extracted.
                    File.Delete(diskFileName);
                }
                else
                {
                    tmpZipFilesIn.Add(_fileIn);
                }
            }

            // Both writers go to every validateXML call. The merge below copies whatever these two
            // files then hold between Podmiot1 and the closing root tag.
            string sprzedazFile = Path.GetTempFileName();
            string zakupFile = Path.GetTempFileName();
            StreamWriter foutSprzedaz = new StreamWriter(sprzedazFile);
            StreamWriter foutZakup = new StreamWriter(zakupFile);

            for (int p = 0; p < tmpZipFilesIn.Count; p++)
            {
                string _fileIn = tmpZipFilesIn[p];

                validateXML(_fileIn, true, true, foutSprzedaz, foutZakup, schemaUrl);
            }
            // The writers must be closed before writeFile reopens the same paths for reading.
            foutSprzedaz.Close();
            foutZakup.Close();


            // With no inputs at all, nothing is compared or produced and filesOut stays empty.
            if (tmpZipFilesIn.Count > 0)
            {
                // Each of the four checks compares a field with the pliki-prefixed field of the
                // same name and records both values, joined by "/", when they differ. A mismatch
                // is only reported; it does not stop the merge or the output.
                if (jpk_helper.plikiLiczbaWierszySprzedazy != jpk_helper.LiczbaWierszySprzedazy)
                {
                    jpk_helper.errors.Add("Liczba wierszy sprzedaży wyliczona jest inna niż wpisana w pliku: " + jpk_helper.plikiLiczbaWierszySprzedazy + "/" + jpk_helper.LiczbaWierszySprzedazy);
                }

                if (jpk_helper.plikiLiczbaWierszyZakupow != jpk_helper.LiczbaWierszyZakupow)
                {
                    jpk_helper.errors.Add("Liczba wierszy zakupów wyliczona jest inna niż wpisana w pliku: " + jpk_helper.plikiLiczbaWierszyZakupow + "/" + jpk_helper.LiczbaWierszyZakupow);
                }

                if (jpk_helper.plikiPodatekNalezny != jpk_helper.podatekNalezny)
                {
                    jpk_helper.errors.Add("Podatek należny wpisany w pliku jest inny niż podatek wyliczony na podstawie pozycji z JPK: " + jpk_helper.plikiPodatekNalezny + "/" + jpk_helper.podatekNalezny);
                }

                if (jpk_helper.plikiPodatekNaliczony != jpk_helper.podatekNaliczony)
                {
                    jpk_helper.errors.Add("Podatek naliczony wpisany w pliku jest inny niż podatek wyliczony na podstawie pozycji JPK: " + jpk_helper.plikiPodatekNaliczony + "/" + jpk_helper.podatekNaliczony);
                }

                // Only these three system codes count as JPK_VAT, both for merging and for the
                // code lists in readSumy.
                bool isJpkVat = jpk_helper.systemCode == "JPK_VAT (1)" || jpk_helper.systemCode == "JPK_VAT (2)" || jpk_helper.systemCode == "JPK_VAT (3)";




                // A rebuild happens for several inputs, for fromCsv, or for a JPK_VAT file whose
                // two count flags are both false or whose two counts are both 0 or less. For
                // example, one JPK_VAT file with both counts at 0 is rebuilt, while one with 3
                // sales rows and a flag set is passed on unchanged.
                if (tmpZipFilesIn.Count > 1 || fromCsv
                    || (isJpkVat
                      && ((!jpk_helper.isplikiLiczbaWierszyZakupow
                      && !jpk_helper.isplikiLiczbaWierszySprzedazy)
                    || (jpk_helper.LiczbaWierszySprzedazy <= 0 && jpk_helper.LiczbaWierszyZakupow <= 0))))
                {
                    if (isJpkVat)
                    {
                        // The first input supplies only the text up to Podmiot1. The rest comes
                        // from the two temporary files, so other inputs reach the result only
                        // through those files.
                        FileInfo fileIn = new FileInfo(tmpZipFilesIn[0]);
                        StreamReader fin = new StreamReader(tmpZipFilesIn[0]);
                        // The merged file is named after the first input plus ".xml" in the temp
                        // folder, and any existing file with that name is overwritten.
                        string mergedFile = Path.GetTempPath() + "\\" + fileIn.Name + ".xml";
                        StreamWriter fou = new StreamWriter(mergedFile);
                        bool written = false;
                        string prefix = null;
                        while (!fin.EndOfStream)
                        {
                            string sline = fin.ReadLine();
                            // The root prefix is determined once, on the first line containing
                            // "<JPK" or ":JPK"; lines before that point are copied unchanged.
                            if (prefix == null)
                            {
                                int startIndex = sline.IndexOf("<JPK");
                                if (startIndex != -1)
                                {
                                    prefix = "";
                                }
                                else
                                {
                                    // Walking back from the colon to "<" collects the prefix
                                    // including its colon. In "<tns:JPK xmlns=...", the loop
                                    // gathers ':', 's', 'n', 't', so prefix becomes "tns:".
                                    startIndex = sline.IndexOf(":JPK");
                                    if (startIndex != -1)
                                    {
                                        while (startIndex >= 0 && sline[startIndex] != '<')
                                        {
                                            prefix = sline[startIndex] + prefix;
                                            startIndex--;
                                        }
                                    }
                                }
                            }
                            if (prefix != null)
                            {
                                // Text after the Podmiot1 closing tag on this line, and every
                                // later line of the first input, is dropped. The rows files, the
                                // control elements and a closing root tag take their place.
                                string pattern = "</" + prefix + "Podmiot1>";
                                int index = sline.IndexOf(pattern);
                                if (index != -1)
                                {
                                    sline = sline.Substring(0, index + pattern.Length);
                                    fou.WriteLine(sline);
                                    // writeFile copies the rows file and then deletes it, so each
                                    // temporary file is used exactly once.
                                    writeFile(sprzedazFile, fou);
                                    if (jpk_helper.LiczbaWierszySprzedazy > 0)
                                    {
                                        // decimal.ToString follows the current culture, so a comma
                                        // separator is changed to the dot that XML expects:
                                        // 1234,50 becomes 1234.50.
                                        fou.WriteLine("<" + prefix + "SprzedazCtrl><" + prefix +
                                            "LiczbaWierszySprzedazy>" + jpk_helper.LiczbaWierszySprzedazy.ToString() +
                                            "</" + prefix + "LiczbaWierszySprzedazy><" + prefix +
                                            "PodatekNalezny>" + jpk_helper.podatekNalezny.ToString().Replace(",", ".") + "</" + prefix +
                                            "PodatekNalezny></" + prefix +
                                            "SprzedazCtrl>");
                                    }
                                    writeFile(zakupFile, fou);
                                    if (jpk_helper.LiczbaWierszyZakupow > 0)
                                    {
                                        fou.WriteLine("<" + prefix + "ZakupCtrl><" +
                                            prefix + "LiczbaWierszyZakupow>" + jpk_helper.LiczbaWierszyZakupow.ToString() +
                                            "</" + prefix + "LiczbaWierszyZakupow><" + prefix + "PodatekNaliczony>" +
                                            jpk_helper.podatekNaliczony.ToString().Replace(",", ".") + "</" + prefix + "PodatekNaliczony></" +
                                            prefix + "ZakupCtrl>");
                                    }
                                    fou.WriteLine("</" + prefix + "JPK>");
                                    written = true;
                                    // break skips the final WriteLine, so the truncated line is
                                    // not written a second time.
                                    break;
                                }
                            }
                            fou.WriteLine(sline);
                        }
                        fou.Close();
                        fin.Close();
                        // written stays false when no line has the JPK root or the Podmiot1
                        // closing tag with the found prefix; in that case an error is recorded and
                        // filesOut stays empty.
                        if (written)
                        {
                            filesOut.Add(mergedFile);
                            // The merged file is then checked with a new helper, so its counters,
                            // sums and errors replace those gathered from the inputs.
                            jpk_helper = new JPKHelper();
                            validateXML(mergedFile, false, true, null, null, schemaUrl);
                        }
                        else
                        {
                            jpk_helper.errors.Add("Przepraszamy. Nie udało się połączyć plików. Prosimy przesłać łączone pliki na serwis@helpdesk.example, abyśmy mogli sprawdzić przyczynę problemu.");
                        }
                    }
                    else
                    {
                        jpk_helper.errors.Add("Nie można łączyć plików innych niż JPK_VAT - można wysyłać tylko pojedyncze pliki");
                    }
                }
                else
                {
                    // A single input that needs no rebuild is passed on unchanged.
                    filesOut.Add(tmpZipFilesIn[0]);
                }
            }
            if (filesOut.Count > 0)
            {
                string _fileIn = filesOut[0];
                FileInfo fileIn = new FileInfo(_fileIn);
                FileStream fs = File.Open(_fileIn, FileMode.Open);
                fs.Position = 0;
                if (hash)
                {
                    // This SHA-256 of the uncompressed XML fills the HashValue placeholder in
                    // jpk_prepare.
                    SHA256 mySHA256 = SHA256.Create();
                    hashValues[i++] = mySHA256.ComputeHash(fs);
                    fs.Close();
                }
                else
                {

                    fs.Close();
                    // In read mode, the file is zipped in the temp folder under its own name plus
                    // ".zip". The archive is added to FileNames, and deleteFile is set.
                    diskFileName = Path.GetTempPath() + "\\" + fileIn.Name + ".zip";
                    ZipFile zip = new ZipFile();
                    zip.AddFile(_fileIn, "");
                    zip.Save(diskFileName);
                    jpk_helper.deleteFile = true;
                    jpk_helper.FileNames.Add(diskFileName);
                }
            }
        }

        private static bool isInsideFolder(string folder, string entryName)
        {
            // Both paths are made absolute so that ".." segments are resolved before comparing.
            // The added trailing separator stops "C:\t1x\a" from matching the folder "C:\t1", and
            // case is ignored.
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(folder, entryName));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static void writeFile(string wierszeFileName, StreamWriter fout)
        {
            // Every line of the named file is appended to fout, and the file is then deleted, so
            // each path can serve only once.
            StreamReader frw = new StreamReader(wierszeFileName);
            while (!frw.EndOfStream)
            {
                fout.WriteLine(frw.ReadLine());
            }
            frw.Close();
            File.Delete(wierszeFileName);
        }

        public static void convertToUTF8(string toConvert)
        {
            Encoding windows1250 = Encoding.GetEncoding(1250);
            Encoding utf8 = Encoding.UTF8;
            byte[] windows1250Bytes = windows1250.GetBytes(toConvert);
            byte[] utf8Bytes = Encoding.Convert(windows1250, utf8, windows1250Bytes);
            toConvert = Encoding.UTF8.GetString(utf8Bytes);
        }

        public static void convertFromWindows1250(string fileName)
        {
            // The first line is read before the encoding is known, which is enough because only
            // the ASCII declaration is tested; an empty file makes First throw.
            string firstline = File.ReadAllLines(fileName).First();
            if (firstline.ToLower().IndexOf("encoding=\"windows-1250\"") > -1)
            {
                // The whole first line is lower-cased, not only the encoding attribute, and the
                // declaration is set to UTF-8.
                firstline = firstline.ToLower().Replace("encoding=\"windows-1250\"", "encoding=\"UTF-8\"");
                // All lines are read again, decoding code page 1250; the write below stores them
                // as UTF-8 without a byte order mark.
                string[] lines = File.ReadAllLines(fileName, Encoding.GetEncoding(1250));
                lines[0] = firstline;
                foreach (var line in lines)
                {
                    convertToUTF8(line);
                }
                UTF8Encoding utf8 = new UTF8Encoding(false);
                File.WriteAllLines(fileName, lines, utf8);
            }
        }

        private static bool checkIfUnique(string[] tab)
        {
            // Returns true when Distinct removes nothing, using ordinal string equality, so an
            // empty array counts as unique.
            var unique = tab.Distinct().ToArray();
            if (tab.Length == unique.Length)
                return true;
            else
                return false;
        }

        private static string getAllDuplicates(string[] tab)
        {
            string duplicates = "";
            // Each repeated value appears once, in order of first appearance:
            // {"A","B","A","C","B"} gives "A, B", and an array with no repeats gives "".
            var dubs = tab
            .GroupBy(t => t)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key).
            ToList();

            foreach (string t in dubs)
            {
                if (duplicates == "")
                {
                    duplicates = duplicates + t;
                }
                else
                {
                    duplicates = duplicates + ", " + t;
                }
            }

            return duplicates;
        }

        private static void replaceSline(ref string sline, string findStr, string replace)
        {
            // The opening tag is rebuilt without attributes: "<X a=\"1\">5</X>" with replace "7"
            // becomes "<X>7</X>". The closing tag must be on the same line, because a missing one
            // gives endIndex -1 and Substring throws.
            int startIndex = sline.IndexOf("<" + findStr);
            if (startIndex != -1)
            {
                int endIndex = sline.IndexOf("</" + findStr + ">");
                sline = sline.Substring(0, startIndex) + "<" + findStr + ">" + replace + sline.Substring(endIndex);
            }
        }


        private static void readSumy(String xml)
        {

            StringReader stream = new StringReader(xml);
            XmlReader reader = XmlReader.Create(stream);

            string[] kSprzedazVAT = new string[] { };
            string[] kKorektaVAT = new string[] { };
            string[] kNaliczonyVAT = new string[] { };
            string[] kSprzedaz = new string[] { };
            string[] kZakup = new string[] { };
            // A code other than these three leaves all five lists empty. Rows are then still added
            // to sumyKeys and sumyValues, but nothing goes into the tax or sale sums.
            switch (jpk_helper.systemCode)
            {
                case "JPK_VAT (1)":
                    kSprzedazVAT = new string[] { "K_16", "K_18", "K_20", "K_24", "K_26", "K_28", "K_30", "K_33", "K_35", "K_36", "K_37" };
                    kKorektaVAT = new string[] { "K_38" };
                    kNaliczonyVAT = new string[] { "K_43", "K_45", "K_46", "K_47", "K_48" };
                    kSprzedaz = new string[] { };
                    kZakup = new string[] { };
                    break;
                case "JPK_VAT (2)":
                case "JPK_VAT (3)":
                    kSprzedazVAT = new string[] { "K_16", "K_18", "K_20", "K_24", "K_26", "K_28", "K_30", "K_33", "K_35", "K_36", "K_37" };
                    kKorektaVAT = new string[] { "K_38", "K_39" };
                    kNaliczonyVAT = new string[] { "K_44", "K_46", "K_47", "K_48", "K_49", "K_50" };
                    kSprzedaz = new string[] { "K_10", "K_11", "K_12", "K_13", "K_14", "K_15", "K_17", "K_19", "K_21", "K_22", "K_23", "K_25", "K_27", "K_29", "K_31", "K_32", "K_34" };
                    kZakup = new string[] { "K_43", "K_45" };
                    break;
            }



            while (!reader.EOF)
            {
                String startName = "";
                // The inner loop starts on the row's start element and reads until it reaches a
                // node with the same local name again, normally the row's end tag.
                if (reader.LocalName == "SprzedazWiersz" || reader.LocalName == "ZakupWiersz")
                {
                    startName = reader.LocalName;
                    bool isSprzedaz = startName == "SprzedazWiersz";
                    JPKPersonCompany person = new JPKPersonCompany(isSprzedaz);
                    decimal tmpAmount = 0;
                    do
                    {
                        if (reader.LocalName != "" && reader.LocalName != startName)
                        {
                            if (reader.LocalName.Length > 2 && reader.LocalName.Substring(0, 2) == "K_" && reader.NodeType == XmlNodeType.Element)
                            {
                                string KName = reader.LocalName;
                                // ReadElementContentAsDecimal consumes the whole element and moves
                                // to the next node, so this branch needs no extra Read; the
                                // content must be an XML decimal written with a dot.
                                tmpAmount = reader.ReadElementContentAsDecimal();
                                // The sale and purchase lists are checked separately from the tax
                                // chain below.
                                if (kSprzedaz.Contains(KName))
                                {
                                    person.sumaSprzedazy += tmpAmount;
                                }
                                if (kZakup.Contains(KName))
                                {
                                    person.sumaZakupu += tmpAmount;
                                }

                                // The else-if chain adds each code to at most one tax total, and
                                // correction codes lower the output tax: with K_16 = 100 and K_38
                                // = 10 in one row, podatekNalezny is 90.
                                if (kSprzedazVAT.Contains(KName))
                                {
                                    person.podatekNalezny += tmpAmount;
                                }
                                else if (kKorektaVAT.Contains(KName))
                                {
                                    person.podatekNalezny -= tmpAmount;
                                }
                                else if (kNaliczonyVAT.Contains(KName))
                                {
                                    person.podatekNaliczony += tmpAmount;
                                }
                                // sumyKeys and sumyValues are parallel lists. A code seen for the
                                // first time is appended with its amount, and later amounts are
                                // added at the same index, so K_16 values of 5 and 7 give one
                                // entry of 12.
                                int indexOfT = jpk_helper.sumyKeys.IndexOf(KName);
                                if (indexOfT > -1)
                                {
                                    jpk_helper.sumyValues[indexOfT] += tmpAmount;
                                }
                                else
                                {
                                    jpk_helper.sumyValues.Add(tmpAmount);
                                    jpk_helper.sumyKeys.Add(KName);
                                }

                            }
                            else if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Any other child element is stored by its local name with its
                                // text; a child that has element children of its own makes
                                // ReadElementContentAsString throw.
                                person.addParam(reader.LocalName, reader.ReadElementContentAsString());
                            }
                            else
                            {
                                reader.Read();
                            }
                        }
                        else
                        {
                            reader.Read();
                        }
                    } while (reader.LocalName != startName);

                    // The row totals are added to the file-wide sums, and each row appends one
                    // entry to each of the four matching lists, which keeps those lists
                    // index-aligned by row.
                    if (isSprzedaz)
                    {
                        jpk_helper.podatekNalezny += person.podatekNalezny;
                        jpk_helper.sumaSprzedazy += person.sumaSprzedazy;
                        jpk_helper.kwotaSprzedazy.Add(person.podatekNalezny);
                        jpk_helper.dowodySprzedazy.Add(person.dowod);
                        jpk_helper.numeryKontrahenta.Add(person.nip);
                        jpk_helper.nazwaKontrahenta.Add(person.nazwa);

                    }
                    else
                    {
                        jpk_helper.podatekNaliczony += person.podatekNaliczony;
                        jpk_helper.sumaZakupu += person.sumaZakupu;
                        jpk_helper.kwotaZakupu.Add(person.podatekNaliczony);
                        jpk_helper.dowodyZakupu.Add(person.dowod);
                        jpk_helper.numeryDostawcy.Add(person.nip);
                        jpk_helper.nazwaDostawcy.Add(person.nazwa);
                    }
                }

                // This Read moves past the row's end tag, or past any node outside a row.
                reader.Read();
            }

            reader.Close();
        }

        public static void writeJPK()
        {
            // Every public member of jpk_helper, including errors and initUpload, is written as
            // XML to the console through Program.write; bigInvoice is given to the serializer as
            // an extra known type.
            XmlSerializer ser = new XmlSerializer(typeof(JPKHelper), new Type[] { typeof(bigInvoice) });
            using (StringWriter sww = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sww))
                {
                    ser.Serialize(writer, jpk_helper);
                    Program.write(sww.ToString());
                }
            }
        }

        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            // Once the list holds ten or more entries, whether they came from here or elsewhere,
            // further validation messages are dropped. Each message records the line and position
            // of the exception.
            if (jpk_helper.errors.Count < 10)
            {
                jpk_helper.errors.Add("Linia: " + args.Exception.LineNumber + ", pozycja: " + args.Exception.LinePosition + ", " + args.Message);
            }
        }

        /// <summary>
        /// The loop removes up to three largest values from cloneL, a copy, so the caller's list
        /// stays whole. The indexes it returns are positions after the earlier removals, and ties
        /// go to the earliest position.
        /// </summary>
        private static List<int> getIndexesOfThreeBiggest(List<decimal> lista, StringCollection nazwy, List<object> saveTo)
        {
            // The names are copied into a list so they can be removed in step with cloneL. nazwy
            // must have at least as many entries as lista, or ElementAt throws.
            string[] nazwyFaktur = new string[nazwy.Count];
            nazwy.CopyTo(nazwyFaktur, 0);
            List<String> tmplista = nazwyFaktur.ToList();
            List<decimal> cloneL = new List<decimal>(lista);
            List<int> biggest = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                if (cloneL.Count == 0)
                {
                    break;
                }
                // For example, lista {5, 9, 9, 1} returns 1, 1, 0 and adds bigInvoice values 9, 9
                // and 5 with the names at those positions; a list shorter than three gives fewer
                // entries.
                int _biggestIndex = cloneL.IndexOf(cloneL.Max());
                biggest.Add(_biggestIndex);
                bigInvoice element = new bigInvoice(cloneL.ElementAt(_biggestIndex), tmplista.ElementAt(_biggestIndex));
                saveTo.Add(element);
                cloneL.RemoveAt(_biggestIndex);
                tmplista.RemoveAt(_biggestIndex);
            }
            return biggest;
        }
    }

    /// <summary>
    /// A serializable amount paired with a name. XmlSerializer, which writeJPK uses, needs the
    /// parameterless constructor.
    /// </summary>
    [Serializable]
    public class bigInvoice
    {
        public decimal value;
        public String name;

        public bigInvoice()
        {
            value = 0;
            name = "";
        }

        public bigInvoice(decimal val, String nam)
        {
            value = val;
            name = nam;
        }
    }



}
