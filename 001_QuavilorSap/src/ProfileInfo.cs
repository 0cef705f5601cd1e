/*
 * Plain data holders for a parsed profile and its service channels, with value equality operators.
 * ProfileInfo equality first compares the four strings. It then compares the service channels
 * position by position using ServiceChannelInfo's operator, and finally features and transports by
 * count and membership. The collections are enumerated several times, so a deferred sequence from
 * ParseXMLHelper is re-evaluated on each pass.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quavilor.Sap
{
    internal class ProfileInfo
    {
        public string ID { get; internal set; }
        public string Name { get; internal set; }
        public string Role { get; internal set; }
        public string Version { get; internal set; }
        public IEnumerable<TransportTypes> SupportedTransports { get; internal set; }
        public IEnumerable<FeatureTypes> SupportedFeatures { get; internal set; }
        public IEnumerable<ServiceChannelInfo> ServiceChannels { get; internal set; }

        /// <summary>
        /// Expects both arguments to be non-null; a null p1 or p2 throws when its ID is read.
        /// Example: two profiles equal in the four strings whose channels are [a, b] and [b, a]
        /// compare unequal, while transports [X, Y] and [Y, X] compare equal.
        /// </summary>
        public static bool operator ==(ProfileInfo p1, ProfileInfo p2)
        {
            if (!p1.ID.Equals(p2.ID))
                return false;
            else if (!p1.Name.Equals(p2.Name))
                return false;
            else if (!p1.Role.Equals(p2.Role))
                return false;
            else if (!p1.Version.Equals(p2.Version))
                return false;
            else if (
                p1.ServiceChannels.Count() != p2.ServiceChannels.Count() ||
                p1.ServiceChannels.Select((c1, index) => (c1, index))
                    .Select(p => p.c1 == p2.ServiceChannels.ElementAt(p.index))
                    .Any(x => !x)
                )
                return false;
            else if (
                p1.SupportedFeatures.Count() != p2.SupportedFeatures.Count() ||
                p1.SupportedFeatures
                    .Select(f1 => p2.SupportedFeatures.Contains(f1)).Any(x => !x)
                )
                return false;
            else if (
                p1.SupportedTransports.Count() != p2.SupportedTransports.Count() ||
                p1.SupportedTransports
                    .Select(t1 => p2.SupportedTransports.Contains(t1)).Any(x => !x)
                )
                return false;
            return true;
        }

        public static bool operator !=(ProfileInfo p1, ProfileInfo p2)
        {
            return !(p1 == p2);
        }

        /// <summary>
        /// Delegates to the operator. A null or non-ProfileInfo argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ProfileInfo info)
                return this == info;
            return false;
        }
    }

    /// <summary>
    /// One service_channel entry of a profile. Its operators compare data rate, ID, priority and
    /// reliability, and a null operand throws.
    /// </summary>
    internal class ServiceChannelInfo
    {
        public string ID { get; internal set; }
        public ChannelDataRate DataRate { get; internal set; }
        public ChannelPriority Priority { get; internal set; }
        public string Reliability { get; internal set; }

        public static bool operator ==(ServiceChannelInfo sc1, ServiceChannelInfo sc2)
        {
            if (!sc1.DataRate.Equals(sc2.DataRate))
                return false;
            if (!sc1.ID.Equals(sc2.ID))
                return false;
            if (!sc1.Priority.Equals(sc2.Priority))
                return false;
            if (!sc1.Reliability.Equals(sc2.Reliability))
                return false;
            return true;
        }

        public static bool operator !=(ServiceChannelInfo sc1, ServiceChannelInfo sc2)
        {
            return !(sc1 == sc2);
        }

        /// <summary>
        /// A null or non-ServiceChannelInfo argument gives false; otherwise the operator decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ServiceChannelInfo info)
                return this == info;
            return false;
        }
    }
}
