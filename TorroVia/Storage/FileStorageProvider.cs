/*
 * Hands out file-backed storage units, each on a freshly generated temporary name joined to a
 * configurable directory, along with the current persist flag. The directory is kept either empty
 * or ending in a backslash, so plain string concatenation forms the path.
 */
namespace TorroVia.Storage
{
    public class FileStorageProvider : IStorageProvider
    {
        string _directory = "";
        bool _persist = false;

        public FileStorageProvider()
        {
        }

        public FileStorageProvider(bool persist)
        {
            _persist = persist;
        }
        
        public FileStorageProvider(string temporarydirectory)
            : this(temporarydirectory, false)
        {

        }

        public FileStorageProvider(string temporarydirectory, bool persist)
        {
            // A null directory is skipped and the empty default remains; an empty string goes
            // through the setter and gives the same empty result.
            if (temporarydirectory != null)
            {
                TemporaryDirectory = temporarydirectory;
            }

            _persist = persist;
        }

        public string TemporaryDirectory
        {
            get
            {
                return _directory;
            }
            set
            {
                if (value != null && value.Length > 0)
                {
                    _directory = value;

                    // Example: "C:\Temp" becomes "C:\Temp\", while "C:\Temp\" stays as is, so the
                    // join in GetStorageUnit neither doubles nor drops the separator.
                    if (_directory[_directory.Length - 1] != '\\')
                    {
                        _directory += '\\';
                    }
                }
                else
                {
                    _directory = "";
                }
            }
        }

        public bool Persist
        {
            get
            {
                return _persist;
            }
            set
            {
                _persist = value;
            }
        }

        public StorageUnit GetStorageUnit(object state)
        {
            // The state argument is not used; each unit gets the persist value in effect at the
            // moment of this call.
            return new FileStorageUnit(_directory + TorroVia.FileSystem.GetTemporaryFileName(_directory, "NTWTMP"), _persist);
        }
    }

}
