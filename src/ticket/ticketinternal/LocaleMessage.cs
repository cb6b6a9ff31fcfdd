using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace com.garsato.fms.ticket.ticketinternal
{
    /// <summary>
    /// Looks up message texts for one culture; a null culture means the current culture at the
    /// time of each lookup.
    /// </summary>
    public class LocaleMessage
    {
        /// <summary>
        /// The string resources of a package are named after it: packageName + ".Messages".
        /// </summary>
        public static readonly String RESOURCE_SUFFIX = ".Messages";

        private CultureInfo culture;

        public LocaleMessage(CultureInfo locale)
        {
            culture = locale;
        }

        /// <summary>
        /// The text of textId from the package's resources in the assembly, with {0}, {1}, ...
        /// filled from msgParams. An id that the resources do not hold comes back as the raw
        /// message.
        /// </summary>
        public String GetMessageFromTextId(Assembly assembly, String packageName, String textId, String[] msgParams)
        {
            CultureInfo theCulture = culture ?? CultureInfo.CurrentCulture;
            ResourceManager resources = new ResourceManager(packageName + RESOURCE_SUFFIX, assembly);
            String text = resources.GetString(textId, theCulture);
            if (text == null)
            {
                return LocalizableMessage.PlaceMsgParams(textId, msgParams);
            }
            return String.Format(theCulture, text, msgParams);
        }
    }
}
