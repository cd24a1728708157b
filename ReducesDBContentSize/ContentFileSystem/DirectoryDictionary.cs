/*
 * Keeps in-memory, process-wide counts of files placed in each letter folder, per company and per
 * branch, which ContentFSUtil uses to balance writes; counts start at zero with each process and
 * are not read from disk.
 */
using System.Collections.Concurrent;

namespace ReducesDBContentSize.ContentFileSystem
{
    public class DirectoryDictionary
    {
        private static ConcurrentDictionary<string, CompanyDirectory> manager = new ConcurrentDictionary<string, CompanyDirectory>();


        /// <summary>
        /// A fresh CompanyDirectory is built on every call, but GetOrAdd stores only the first one
        /// for a company and returns that one afterwards, so all callers share its counters.
        /// </summary>
        public static CompanyDirectory getCompanyDirectory(string guidCompany)
        {
            CompanyDirectory value = new CompanyDirectory();
            value.documentFolder = new FolderDictionary();
            value.otherFolder = new FolderDictionary();

            return manager.GetOrAdd(guidCompany, value);
        }
    }

    public class CompanyDirectory
    {
        public FolderDictionary documentFolder;
        public FolderDictionary otherFolder;
    }

    public class FolderDictionary
    {
        public ConcurrentDictionary<string, int> manager;
        private string[] directories = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };


        /// <summary>
        /// Seeds all 26 letters with a count of 0, so every folder is a candidate from the start.
        /// </summary>
        public FolderDictionary()
        {
            manager = new ConcurrentDictionary<string, int>();

           foreach(string folder in directories)
           {
                getCountFiles(folder);
           }
        }

        public int getCountFiles(string folder)
        {
            return manager.GetOrAdd(folder, 0);
        }

        /// <summary>
        /// Stores count only when the folder is absent; for an existing folder the count argument
        /// is ignored and the stored value is raised by one.
        /// </summary>
        public void setCountFiles(string folder, int count)
        {
            manager.AddOrUpdate(folder, count, (k, v) => ++v);
        } 
    }
}
