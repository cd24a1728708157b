/*
 * Stores, reads and deletes content streams as files in a per-company folder tree on disk, under a
 * root and two name prefixes read from app settings. getPathFS builds and creates the company
 * root, choosing the document or other branch by _docType. getSubDirectoryToUse then asks the
 * process-wide counters in DirectoryDictionary for the least-used letter folder. writeContent
 * returns that letter and the file name, which the caller passes back to delete or the
 * three-argument getContentFile; the two-argument overload instead searches the tree for the
 * document. File writes in the process are serialized on one static lock.
 */
using ReducesDBContentSize.ContentFileSystem;
using UtilityCommon;
using System;
using System.Collections.Generic;
using System.Configuration;
using UtilityLogger;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReducesDBContentSize.ContentFileSystem
{
    public class ContentFSUtil
    {
        private string PREFIX_SQL = "SQL";
        private string prefixPathFSD = "";
        private string prefixPathFSO = "";
        private string pathFS = "";
        /// <summary>
        /// The 26 letter folders a company root is split into; existsDirectories compares its
        /// folder count against this length.
        /// </summary>
        private string[] directories = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        /// <summary>
        /// Shared instance built by Instance; volatile so the double-checked null test sees a fully
        /// published object.
        /// </summary>
        private static volatile ContentFSUtil instance;
        /// <summary>
        /// 0 (constDocument) selects the document prefix and document counters; any other value
        /// selects the other prefix and counters.
        /// </summary>
        private int _docType;
        private const int constOther = 1;
        private const int constDocument = 0;
        /// <summary>
        /// syncInst guards singleton creation only; syncRoot, being static, serializes file writes
        /// across all instances, not just this one.
        /// </summary>
        private static object syncInst = new Object();
        private static object syncRoot = new object();

        public ContentFSUtil(int docType)
        {
            prefixPathFSD = ConfigurationManager.AppSettings["prefixFSDocument"];
            prefixPathFSO = ConfigurationManager.AppSettings["prefixFSOther"];
            pathFS = ConfigurationManager.AppSettings["indexLocationPath"];
            _docType = docType;
        }

        /// <summary>
        /// Leaves _docType at 0, so instances built here, including the singleton, work on the
        /// document branch.
        /// </summary>
        public ContentFSUtil() {
            prefixPathFSD = ConfigurationManager.AppSettings["prefixFSDocument"];
            prefixPathFSO = ConfigurationManager.AppSettings["prefixFSOther"];
            pathFS = ConfigurationManager.AppSettings["indexLocationPath"];
        }

        public static ContentFSUtil Instance
        {
            get
            {
                    if (instance == null)
                    {
                        lock (syncInst)
                        {
                            // The second null check inside the lock stops a thread that waited on
                            // the lock from creating a second instance.
                            if (instance == null)
                            {
                                instance = new ContentFSUtil();
                            }
                        }
                    }

                    return instance;
            }
        }

        /// <summary>
        /// Returns the chosen letter and sets auxPath to the file name, or returns null with
        /// auxPath "" on failure. The caller's stream is disposed on every path.
        /// </summary>
        public string writeContent(string guidCompany, string guidDoc, Stream fileStream, out string auxPath)
        {
            string pathFS = this.getPathFS(guidCompany);
            string subDirectoryToUse = getSubDirectoryToUse(guidCompany);
            // If no letter could be chosen the path stays empty, Directory.CreateDirectory then
            // throws, and the method returns null through the catch below.
            string path = !subDirectoryToUse.Equals("") ? Path.Combine(pathFS, subDirectoryToUse) : "";

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    fileStream?.Dispose();
                    auxPath = "";
                    return null;
                }
            }

            var fileName = Path.Combine(path, guidDoc + ".xml");

            try
            {
                // Deleting first and then opening with FileMode.Create means an existing file for
                // the same document is replaced, not appended to.
                lock (syncRoot)
                {
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    using (var fileToSave = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.CopyTo(fileToSave);
                    }
                }
            }
            catch(PathTooLongException)
            {
                // Retry with the full path cut to its first 250 characters plus the extension,
                // e.g. a 300-character path becomes 250 characters plus ".xml", 254 in all. An
                // exception thrown in this handler is not caught by the catch below; it reaches
                // the caller after the finally runs.
                var extFile = Path.GetExtension(fileName);
                fileName = fileName.Substring(0, 250) + extFile;

                lock (syncRoot)
                {
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    using (var fileToSave = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.CopyTo(fileToSave);
                    }
                }
                // auxPath holds the truncated name here, so callers must store it rather than
                // rebuild it from guidDoc.
                auxPath = Path.GetFileName(fileName);
                return subDirectoryToUse;
            }
            catch (Exception e)
            {
                auxPath = "";
                return null;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }

            // On success the letter is the return value and auxPath holds only the file name,
            // without folders; delete and getContentFile need both.
            auxPath = Path.GetFileName(fileName);
            return subDirectoryToUse;
        }

        /// <summary>
        /// Returns true also when the file was already gone, since File.Delete does not throw for a
        /// missing file; returns false only when an exception occurs, such as a missing folder or
        /// denied access.
        /// </summary>
        public bool delete(string guidCompany, string fileNameDoc, string subDirectory)
        {
            string pathFS = this.getPathFS(guidCompany);
            var fullPath = Path.Combine(Path.Combine(pathFS, subDirectory), fileNameDoc);

            try
            {
                File.Delete(fullPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Stream getContentFile(string guidCompany, string filenameDoc, string subDirectory)
        {
            string pathFS = this.getPathFS(guidCompany);
            // subDirectory and filenameDoc are the values writeContent returned, so this rebuilds
            // the exact location it wrote.
            var fullPath = Path.Combine(Path.Combine(pathFS, subDirectory), filenameDoc);

            try
            {
                // Opened for reading only. The caller owns the returned stream.
                return new FileStream(fullPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Stream getContentFile(string guidCompany, string guidDoc)
        {
            string pathFS = this.getPathFS(guidCompany);
            // Matches a separator, one letter, a separator and then guidDoc anywhere in a full
            // path, e.g. "...\K\<guidDoc>.xml"; guidDoc is inserted as regex text without
            // escaping, and any file whose name starts with guidDoc matches.
            String pattern = @"(\\|\/)([a-zA-Z])(\\|\/)(" + guidDoc + ")";

            // Lists every file under the company root recursively before filtering, so cost grows
            // with the whole tree; an error from GetFiles is not caught here.
            var files = from file in Directory.GetFiles(pathFS, "*.*", SearchOption.AllDirectories)
                        where Regex.Match(file, pattern).Success
                        select file;

            // With several matches, the first one in enumeration order is opened.
            var result = files.FirstOrDefault();
            if (result != null)
            {
                try
                {
                    return new FileStream(result, FileMode.Open, FileAccess.Read);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// Ensures the 26 letter folders exist, creating them only when the count check fails;
        /// returns false if creation fails.
        /// </summary>
        private bool validateDirectory(string guidCompany)
        {
            bool created = true;

            if (!existsDirectories(guidCompany))
            {
                created = createDirectories(guidCompany);
            }

            return created;
        }

        private bool existsDirectories(string guidCompany)
        {
            string pathFS = this.getPathFS(guidCompany);
            // Counts direct subfolders whose name is a single letter of either case, and treats
            // the set as complete only when there are exactly 26.
            String patternDir = @"(\\|\/)[a-zA-Z]$";

            try
            {
                var dirs = from dir in Directory.GetDirectories(pathFS)
                           where Regex.Match(dir, patternDir).Success
                           select dir;

                return dirs.ToList().Count == directories.Length;

            }
            catch(Exception)
            {
                return false;
            }
        }

        private bool createDirectories(string guidCompany)
        {
            string pathFS = this.getPathFS(guidCompany);

            try
            {
                // Existing folders are skipped, so running this on a partly built tree only adds
                // what is missing.
                foreach (string dir in directories)
                {
                    var path = Path.Combine(pathFS, dir);

                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        private string getSubDirectoryToUse(string guidCompany)
        {
            try
            {
                string pathFS = this.getPathFS(guidCompany);

                CompanyDirectory directory = DirectoryDictionary.getCompanyDirectory(guidCompany);

                KeyValuePair<string, int> folder = new KeyValuePair<string, int>();

                if ( _docType == constDocument)
                {
                    // Sorting by key and then by count keeps key order among ties, because LINQ's
                    // OrderBy is stable; e.g. with A=3, B=1, C=1 and the rest at 2, B is chosen.
                    folder = (from x in (from y in directory.documentFolder.manager orderby y.Key select y) orderby x.Value select x).FirstOrDefault();

                    // The key already exists, so setCountFiles ignores the passed value and adds
                    // one to the stored count, taking B from 1 to 2; the count rises at selection,
                    // before any file is written.
                    directory.documentFolder.setCountFiles(folder.Key, folder.Value);
                }
                else
                {
                    folder = (from x in (from y in directory.otherFolder.manager orderby y.Key select y) orderby x.Value select x).FirstOrDefault();

                    directory.otherFolder.setCountFiles(folder.Key, folder.Value);
                }

                return folder.Key;
            }
            catch(Exception e)
            {
                // An empty string signals failure to writeContent.
                return "";
            }
            
        }

        private string getPathFS(string guidCompany)
        {
            // With root R, document prefix P and company G the result is R\G_SQL\P_G; the other
            // branch swaps in the other prefix.
            var prefixFSD = String.Format(@"{0}_{1}", prefixPathFSD, guidCompany);
            var prefixFSO = String.Format(@"{0}_{1}", prefixPathFSO, guidCompany);
            var prefixSQLDB = String.Format(@"{0}_{1}", guidCompany, PREFIX_SQL);

            var pathSQL = Path.Combine(pathFS, prefixSQLDB);
            var path = _docType == constDocument ? Path.Combine(pathSQL, prefixFSD) : Path.Combine(pathSQL, prefixFSO);

            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                // Null means the folder could not be created.
                return null;
            }

            return path;
        }
    }
}
