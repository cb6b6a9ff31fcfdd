/*
 * A mutable wrapper around a long; parts use a null reference to mean their length has not been
 * computed yet.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    public class Long
    {
        public long value;

        public Long(long value)
        {
            this.value = value;
        }
    }
}
