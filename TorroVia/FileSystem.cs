using System;
using System.IO;

namespace TorroVia
{
    /// <summary>
    /// Provides System.IO.File facilities not inherently contained in standard framework.
    /// This class is a utility wrapper class that provides file system interfaces.
    /// </summary>
    public class FileSystem
    {
        private FileSystem() { }

        /// <summary>
        /// Returns a temporary filename based upon the passed root filename and directory.
        /// Null or empty directory is acceptable and will result in the current working directory
        /// being used for the search.
        /// This call searches from base 0 through ulong.MaxValue for a filename matching
        /// rootfilenameXX.tmp.
        /// When a file name is found that does not exist then that filename is returned.
        /// So, we can return "" (empty string) or "temp0.tmp" or "temp29.tmp".
        /// </summary>
        public static string GetTemporaryFileName(string rootdirectory, string rootfilename)
        {
            ulong index = 0;
            Boolean fileexists = false;

            if (rootdirectory != null)
            {
                if (rootdirectory.Length > 0)
                {
                    // A trailing backslash is added so the name joins onto the directory. A null
                    // or empty directory leaves the name relative to the current directory.
                    if (rootdirectory[rootdirectory.Length - 1] != '\\')
                    {
                        rootdirectory += "\\";
                    }
                }
            }

            // The probe includes the directory, but the name returned does not. Callers have to
            // add the directory back themselves.
            while ((fileexists = File.Exists(rootdirectory + rootfilename +
                index.ToString() + ".tmp"))
                            &&
                (index < UInt64.MaxValue))
            {
                index++;
            }

            string file = "";
            // An empty string is returned only if every index up to ulong.MaxValue already exists.
            if (!fileexists)
            {
                file = rootfilename + index.ToString() + ".tmp";
            }

            return file;
        }
    }
}
