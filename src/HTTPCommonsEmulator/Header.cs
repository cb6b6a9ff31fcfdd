namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    /// <summary>
    /// A mutable name/value pair used for request headers given to HttpMethodBase and for response
    /// headers it returns; getValue and Value read the same field.
    /// </summary>
    public class Header
    {
        private string name;
        private string value;

        /// <summary>
        /// val may be null; BuildRequest then sends the header with an empty value.
        /// </summary>
        public Header(string name, string val)
        {
            this.name = name;
            this.value = val;
        }

        public string getValue()
        {
            return this.value;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}
