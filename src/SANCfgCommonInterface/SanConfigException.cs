/*
 * Carries a SAN configuration failure whose message is composed from a numeric code and an
 * optional detail.
 */
using System;
using System.Runtime.Serialization;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// A SAN configuration error, told by its code and an optional detail such as a service name.
    /// </summary>
    [Serializable]
    public class SanConfigException : Exception
    {
        public const int ERR_SC_ISCSISERVICENOTFOUND = 1;
        public const int ERR_SC_ISCSITARGETUNREACHABLE = 2;

        public SanConfigException(int code)
            : this(code, null)
        {
        }

        /// <summary>
        /// For example, code 1 with detail MSiSCSI gives "The iSCSI initiator service was not
        /// found: MSiSCSI"; a null or empty detail adds nothing.
        /// </summary>
        public SanConfigException(int code, string detail)
            : base(Describe(code) + (String.IsNullOrEmpty(detail) ? "" : ": " + detail))
        {
        }

        protected SanConfigException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private static string Describe(int code)
        {
            if (ERR_SC_ISCSISERVICENOTFOUND == code)
            {
                return "The iSCSI initiator service was not found";
            }

            // Every code other than 1, including unknown ones, gets this text.
            return "The iSCSI target is unreachable";
        }
    }
}
