/*
 * Runs the console program under mono as a separate process, with jpk_read or jpk_prepare
 * arguments, and parses what it prints as one XML document. Each test writes variants of the
 * sample JPK file into its own temporary in folder and asserts on the errors, warnings, sums and
 * output files that are reported. xUnit builds a new instance for each test, so every test gets a
 * fresh folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace Tests
{
    public class JpkTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Variants are made by string Replace on this text, so each search string must match the
        /// sample exactly, spacing and line endings included.
        /// </summary>
        private readonly string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "jpk_vat3.xml"));

        public JpkTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "in"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string write(string name, string text)
        {
            string path = Path.Combine(dir, "in", name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Starts the program with the arguments and returns the JPK document that it prints.
        /// </summary>
        private static XmlDocument run(params string[] args)
        {
            // Each argument is wrapped in quotes, so an empty one stays an argument: ("jpk_read",
            // "/tmp/x/a.xml", "") gives ConsoleApplication1.exe "jpk_read" "/tmp/x/a.xml" "".
            Process program = Process.Start(new ProcessStartInfo("mono", "ConsoleApplication1.exe \"" + String.Join("\" \"", args) + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            // Output is read to the end before waiting; waiting first could block once the
            // redirected pipe fills.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            XmlDocument result = new XmlDocument();
            // Anything else printed on standard output makes LoadXml throw and fails the test.
            result.LoadXml(output);
            return result;
        }

        private static string[] values(XmlDocument result, string name)
        {
            // The indexer finds the first child element of the root with that name; a missing
            // element throws here.
            return result.DocumentElement[name].ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static string value(XmlDocument result, string name)
        {
            return result.DocumentElement[name].InnerText;
        }

        [Fact]
        public void ReadsAFileWhoseControlValuesAgree()
        {
            XmlDocument result = run("jpk_read", write("a.xml", sample), Path.Combine(dir, "out.txt"));

            Assert.Empty(values(result, "errors"));
            Assert.Equal("JPK_VAT (3)", value(result, "systemCode"));
            // The sample holds two sale rows and one purchase row, with 69.00 of output tax and
            // 11.50 of input tax.
            Assert.Equal("2", value(result, "LiczbaWierszySprzedazy"));
            Assert.Equal("1", value(result, "LiczbaWierszyZakupow"));
            Assert.Equal("69.00", value(result, "podatekNalezny"));
            Assert.Equal("11.50", value(result, "podatekNaliczony"));
        }

        [Fact]
        public void ReportsControlValuesThatDisagreeWithTheRows()
        {
            // Declared output tax goes from 69.00 to 70.00 and the declared purchase row count
            // from 1 to 2, while the rows stay as they were.
            string file = write("a.xml", sample.Replace("<tns:PodatekNalezny>69.00", "<tns:PodatekNalezny>70.00")
                .Replace("<tns:LiczbaWierszyZakupow>1", "<tns:LiczbaWierszyZakupow>2"));

            string[] errors = values(run("jpk_read", file, ""), "errors");

            // In both messages the value written in the file comes first and the value counted
            // from the rows second: 2/1 and 70.00/69.00.
            Assert.Equal(new[] {
                "Liczba wierszy zakupów wyliczona jest inna niż wpisana w pliku: 2/1",
                "Podatek należny wpisany w pliku jest inny niż podatek wyliczony na podstawie pozycji z JPK: 70.00/69.00" }, errors);
        }

        [Fact]
        public void ReportsWhereAFileBreaksTheSchema()
        {
            string file = write("a.xml", sample.Replace("    <tns:DataWytworzeniaJPK>2018-02-10T10:00:00</tns:DataWytworzeniaJPK>\n", ""));

            string error = Assert.Single(values(run("jpk_read", file, ""), "errors"));

            Assert.StartsWith("Linia: 7, pozycja: 6, ", error);
        }

        [Fact]
        public void WarnsOfRepeatedInvoicesAndKeepsTheBiggestWithoutLosingRows()
        {
            // Both sale rows now carry FV/1, so the file repeats one document number.
            string file = write("a.xml", sample.Replace("FV/2", "FV/1"));

            XmlDocument result = run("jpk_read", file, "");

            Assert.Equal("Powtórzone numery dowodów sprzedaży w pliku a.xml: FV/1", Assert.Single(values(result, "warnings")));
            // The biggest rows come as amount followed by number, largest first, and both FV/1
            // rows are kept. kwotaSprzedazy stays in row order: 23.00, then 46.00.
            Assert.Equal(new[] { "46.00FV/1", "23.00FV/1" }, values(result, "PozycjeSprzedazy"));
            Assert.Equal(new[] { "23.00", "46.00" }, values(result, "kwotaSprzedazy"));
        }

        [Fact]
        public void ReadsAFileDeclaredAsWindows1250()
        {
            string file = Path.Combine(dir, "in", "a.xml");
            // The bytes are written in code page 1250 and the declaration names it, so the Polish
            // letters must come through as the same text.
            File.WriteAllText(file, sample.Replace("UTF-8", "windows-1250").Replace("Firma Testowa", "Zakład Łódź"), Encoding.GetEncoding(1250));

            XmlDocument result = run("jpk_read", file, "");

            Assert.Empty(values(result, "errors"));
            Assert.Equal("Zakład Łódź", value(result, "nazwaPelna"));
        }

        [Fact]
        public void MergesTheFilesOfAFolderIntoOneValidFile()
        {
            write("a.xml", sample);
            // b.xml gets document numbers of its own, FS/ for sales and Z/2 for the purchase.
            write("b.xml", sample.Replace("FV/", "FS/").Replace("Z/1", "Z/2"));

            // Passing the folder reads both files: 2 + 2 sale rows and 69.00 + 69.00 of output
            // tax.
            XmlDocument result = run("jpk_read", Path.Combine(dir, "in"), "");

            Assert.Empty(values(result, "errors"));
            Assert.Equal("4", value(result, "LiczbaWierszySprzedazy"));
            Assert.Equal("138.00", value(result, "podatekNalezny"));
            XmlDocument merged = new XmlDocument();
            // FileNames names one zip, whose only entry is the merged file.
            using (ZipFile zip = ZipFile.Read(Assert.Single(values(result, "FileNames"))))
            {
                merged.Load(zip.Entries.Single().OpenReader());
            }
            // Sale row numbers run on across files, so the rows of b.xml follow those of a.xml: 1,
            // 2, then 3, 4.
            string[] lp = merged.DocumentElement.ChildNodes.Cast<XmlNode>().Where(n => n.LocalName == "SprzedazWiersz").Select(n => n.FirstChild.InnerText).ToArray();
            Assert.Equal(new[] { "1", "2", "3", "4" }, lp);
            // InnerText joins the Ctrl children, so row count 4 and tax 138.00 read as "4138.00".
            // For purchases, 2 rows and 23.00 (2 × 11.50) read as "223.00".
            Assert.Equal("4138.00", merged.DocumentElement.ChildNodes.Cast<XmlNode>().Single(n => n.LocalName == "SprzedazCtrl").InnerText);
            Assert.Equal("223.00", merged.DocumentElement.ChildNodes.Cast<XmlNode>().Single(n => n.LocalName == "ZakupCtrl").InnerText);
        }

        [Fact]
        public void ReadsAZipHoldingAFile()
        {
            string file = Path.Combine(dir, "in", "a.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("a.xml", sample);
                zip.Save(file);
            }

            XmlDocument result = run("jpk_read", file, "");

            Assert.Empty(values(result, "errors"));
            Assert.Equal("2", value(result, "LiczbaWierszySprzedazy"));
        }

        [Fact]
        public void PreparesAFolderForUpload()
        {
            write("a.xml", sample);

            // The last argument is a schema address under the schema location in Config.
            XmlDocument result = run("jpk_prepare", "1", Path.Combine(dir, "in"), Path.Combine(dir, "out.txt"),
                "https://secure.selmevia.example/files/selmevia/schemas/http___jpk.mf.gov.pl_wzor_2017_11_13_1113_schemat.xsd");

            Assert.Empty(values(result, "errors"));
            string initUpload = value(result, "initUpload");
            Assert.DoesNotContain("[", initUpload);
            XmlDocument upload = new XmlDocument();
            upload.LoadXml(initUpload);
            XmlNamespaceManager ns = new XmlNamespaceManager(upload.NameTable);
            // The upload document's namespace gets the prefix e for the XPath lookups below.
            ns.AddNamespace("e", "http://e-dokumenty.mf.gov.pl");
            Func<string, byte[]> base64 = path => Convert.FromBase64String(upload.SelectSingleNode(path, ns).InnerText);
            // The private key from the data folder decrypts the AES key carried in EncryptionKey;
            // false selects PKCS#1 v1.5 padding rather than OAEP.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "JPK-test.key.xml")));
            byte[] aes = File.ReadAllBytes(Assert.Single(values(result, "aesZipFiles")));
            MemoryStream zipped = new MemoryStream();
            // RijndaelManaged defaults to CBC with PKCS7 padding, so the file must have been
            // encrypted that way with the key and IV from initUpload.
            using (RijndaelManaged aesManaged = new RijndaelManaged())
            using (ICryptoTransform decryptor = aesManaged.CreateDecryptor(rsa.Decrypt(base64("//e:EncryptionKey"), false), base64("//e:IV")))
            using (CryptoStream decrypted = new CryptoStream(new MemoryStream(aes), decryptor, CryptoStreamMode.Read))
            {
                decrypted.CopyTo(zipped);
            }
            // The zip is read from the start of the decrypted bytes.
            zipped.Position = 0;
            MemoryStream xml = new MemoryStream();
            using (ZipFile zip = ZipFile.Read(zipped))
            {
                Assert.Equal("a.xml", zip.Entries.Single().FileName);
                zip.Entries.Single().Extract(xml);
            }
            // a.xml is read after the run, so the comparison is with the file as the program left
            // it on disk.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "in", "a.xml")), xml.ToArray());
            // Document/HashValue holds the SHA-256 of the plain XML, and FileSignature/HashValue
            // the MD5 of the encrypted file.
            Assert.Equal(SHA256.Create().ComputeHash(xml.ToArray()), base64("//e:Document/e:HashValue"));
            Assert.Equal(MD5.Create().ComputeHash(aes), base64("//e:FileSignature/e:HashValue"));
        }
    }
}
