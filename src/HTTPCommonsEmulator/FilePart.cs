/*
 * Base for parts whose data comes from a FilePartSource; the part filename is read from the source
 * in the constructor, so a null source fails there. GetSource and Fps return the same object.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    public abstract class FilePart : FilePartBase
    {
        private FilePartSource fps;

        public FilePart(string name, FilePartSource fps, string contentType, string charset) : base(name, fps.Filename, contentType, charset)
        {
            this.fps = fps;
        }

        public FilePartSource GetSource()
        {
            return this.fps;
        }

        public FilePartSource Fps
        {
            get
            {
                return this.fps;
            }
        }
    }
}
