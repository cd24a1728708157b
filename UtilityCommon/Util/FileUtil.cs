/*
 * Saves and reads per-company XML and JSON documents under one folder in the system temp
 * directory, and reads embedded template resources. The static constructor finds and creates that
 * root once. Every save or read resolves its folder through getCompanyPath, which creates the
 * company subfolder when needed, so callers need no setup step. Saves remove any existing file
 * before writing.
 */
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace UtilityCommon.Util {
    public class FileUtil {
        private static string _TMPPATH;

        static FileUtil() {
            _TMPPATH = getTmpDirectory();
        }

        public static void saveJSON(string guidCompany, string json, string guidDocument) {
            string FILENAME = guidDocument + ".json";
            string filename = Path.Combine(getCompanyPath(guidCompany), FILENAME);
            deleteFile(filename);
            File.WriteAllText(filename, json);
        }

        public static string getContentFile(string guidCompany, string guidDocument, bool isJson = false){
            // With isJson false, guid "abc" reads abc.xml; with true, abc.json. A missing file
            // makes the StreamReader constructor throw.
            var FILENAME = isJson ? guidDocument + ".json" : guidDocument+ ".xml";

            using (var sr = new StreamReader(Path.Combine(getCompanyPath(guidCompany),FILENAME))) {
                return sr.ReadToEnd();
            }

        }

        public static void saveXML(string guidCompany, XElement element, string guidDocument) {
            string FILENAME = guidDocument + ".xml";
            string filename = Path.Combine(getCompanyPath(guidCompany), FILENAME);
            deleteFile(filename);
            // DisableFormatting writes the element without added indentation or line breaks.
            element.Save(filename, SaveOptions.DisableFormatting);
        }

        private static void deleteFile(string filename) {
            if (File.Exists(filename)) {
                File.Delete(filename);
            }
        }
    
        public static string loadFile(string filename) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "XMLTemplate";

            // For filename "a.xml" in an assembly named Foo this gives "Foo.XMLTemplate.a.xml". If
            // no resource has that name the stream is null and the StreamReader constructor
            // throws.
            string str = string.Format("{0}.{1}.{2}",assembly.GetName().Name, resourceName, filename);

            using (Stream stream = assembly.GetManifestResourceStream(str)) 
            using (StreamReader sr = new StreamReader(stream)) {
                return sr.ReadToEnd();
            }
        }
    
        private static string getTmpDirectory() {
            string tmppath = Path.Combine(Path.GetTempPath(),"FixDoc40");
            if (!Directory.Exists(tmppath)) {
                Directory.CreateDirectory(tmppath);
            }
            return tmppath;
        }
    
        private static string getCompanyPath(string guidCompany) {
            string path = Path.Combine(_TMPPATH, guidCompany);
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
