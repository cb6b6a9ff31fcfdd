/*
 * Wraps an optional file as the data of a part. With a file, it opens a read-only FileStream and
 * reports the file's length. With null, it gives an empty MemoryStream and length 0. The
 * constructor throws FileNotFoundException when the FileInfo names a file that does not exist.
 * Filename uses the explicit name first, then the file's own name, and "noname" when neither is
 * set.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System.IO;

    public class FilePartSource
    {
        private System.IO.FileInfo file;
        private string fileName;

        public FilePartSource(System.IO.FileInfo file)
        {
            this.file = file;
            if (file != null)
            {
                if (!file.Exists)
                {
                    throw new FileNotFoundException("File is not a normal file.");
                }
                this.fileName = file.Name;
            }
        }

        /// <summary>
        /// The file check in this(file) runs first; a non-null fileName then replaces the file's
        /// own name.
        /// </summary>
        public FilePartSource(string fileName, System.IO.FileInfo file) : this(file)
        {
            if (fileName != null)
            {
                this.fileName = fileName;
            }
        }

        public Stream CreateInputStream()
        {
            if (this.file != null)
            {
                return new FileStream(this.file.ToString(), FileMode.Open, FileAccess.Read);
            }
            return new MemoryStream();
        }

        public long Length
        {
            get
            {
                if (this.file != null)
                {
                    return this.file.Length;
                }
                return 0L;
            }
        }

        public string Filename
        {
            get
            {
                if (this.fileName != null)
                {
                    return this.fileName;
                }
                return "noname";
            }
        }
    }
}
