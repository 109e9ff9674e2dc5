/*
 * Hands out a new DdsDataRegistrationCdsRow on each CreateRowObject call, as the row type for
 * registration data.
 */
using DdsBase;

namespace EvviLio.Dds
{
    public class DdsDataRegistration
    {
        public string TableName
        {
            get { return (""); }
        }

        public object CreateRowObject()
        {
            return new DdsDataRegistrationCdsRow();
        }

        public static void Log(string lastname, string email, string macId)
        {
        }
    }
}
