/*
 * The contract for a request body part: LengthOfData gives the number of bytes SendData writes, so
 * the two must agree.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System.IO;

    public abstract class Part
    {
        protected Part()
        {
        }

        public abstract long LengthOfData();
        public abstract void SendData(Stream outs);
    }
}
