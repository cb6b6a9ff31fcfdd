/*
 * Describes an error by HTTP code, numeric error code and text id, and builds its localizable
 * message text. The base class holds the three values in public fields. Each sealed subclass fixes
 * how many message parameters it accepts and passes the text id and those parameters to
 * LocalizableMessage.PlaceMsgParams. The subclasses differ only in their GetLocalizableMsg
 * signature, so the class chosen for a descriptor sets how many values a caller must supply.
 */
using System;
using com.garsato.fms.ticket.ticketinternal;

namespace com.garsato.fms.servercache.proxy
{
    public class FSCErrorInfo
    {
        public int httpCode;
        public int errorCode;
        public String textid;

        /// <summary>
        /// Private, so the base class can only be built with all three values.
        /// </summary>
        private FSCErrorInfo()
            : base()
        {
        }

        public FSCErrorInfo(int hc, int ec, String tid)
            : base()
        {
            httpCode = hc;
            errorCode = ec;
            textid = tid;
        }

    }

    public sealed class FSCErrorInfo0 : FSCErrorInfo
    {
        /// <summary>
        /// Each subclass has a private parameterless constructor, which leaves the three-value
        /// constructor as the only public way to create one.
        /// </summary>
        private FSCErrorInfo0()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfo0(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        /// <summary>
        /// With no parameters the text id itself is the message, so LocalizableMsg and
        /// GetLocalizableMsg return the same string.
        /// </summary>
        public String LocalizableMsg
        {
            get
            {
                return textid;
            }
        }

        public String GetLocalizableMsg()
        {
            return this.LocalizableMsg;
        }

    }


    public sealed class FSCErrorInfo1 : FSCErrorInfo
    {
        private FSCErrorInfo1()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfo1(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        public String GetLocalizableMsg(String param1)
        {
            return LocalizableMessage.PlaceMsgParams(this.textid, param1);
        }

    }

    public sealed class FSCErrorInfo2 : FSCErrorInfo
    {
        private FSCErrorInfo2()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfo2(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        public String GetLocalizableMsg(String param1, String param2)
        {
            return LocalizableMessage.PlaceMsgParams(this.textid, param1, param2);
        }

    }

    public sealed class FSCErrorInfo3 : FSCErrorInfo
    {
        private FSCErrorInfo3()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfo3(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        public String GetLocalizableMsg(String param1, String param2, String param3)
        {
            return LocalizableMessage.PlaceMsgParams(this.textid, param1, param2, param3);
        }

    }


    public sealed class FSCErrorInfo4 : FSCErrorInfo
    {
        private FSCErrorInfo4()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfo4(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        public String GetLocalizableMsg(String param1, String param2, String param3, String param4)
        {
            return LocalizableMessage.PlaceMsgParams(this.textid, param1, param2, param3, param4);
        }

    }

    public sealed class FSCErrorInfoN : FSCErrorInfo
    {
        private FSCErrorInfoN()
            : base(0, 0, "")
        {
        }

        public FSCErrorInfoN(int hc, int ec, String tid)
            : base(hc, ec, tid)
        {
        }

        /// <summary>
        /// Takes its parameters as an array of any length, for counts that the fixed-arity classes
        /// don't cover.
        /// </summary>
        public String GetLocalizableMsg(String[] msgParams)
        {
            return LocalizableMessage.PlaceMsgParams(this.textid, msgParams);
        }

    }
}
