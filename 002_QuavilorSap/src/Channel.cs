namespace Quavilor.Sap
{
    /// <summary>
    /// Describes one service channel declared in the profile.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Channel ID
        /// </summary>
        public readonly ushort ID;

        /// <summary>
        /// Whether to keep reliable data transmission.
        /// </summary>
        public readonly bool hasReliabilityEnabled;

        /// <summary>
        /// Priority for data transmission.
        /// </summary>
        public readonly ChannelPriority Priority;

        /// <summary>
        /// Required data transmission rate.
        /// </summary>
        public readonly ChannelDataRate DataRate;

        internal Channel(ServiceChannelInfo channelInfo)
        {
            ID = ushort.Parse(channelInfo.ID);
            Priority = channelInfo.Priority;
            DataRate = channelInfo.DataRate;
            // Reliability is enabled only for the value "enable", compared without regard to case.
            hasReliabilityEnabled = channelInfo.Reliability.ToLower() == "enable";
        }

        /// <summary>
        /// Sets only the ID; priority, data rate and reliability keep their default values.
        /// </summary>
        internal Channel(ushort channelId)
        {
            ID = channelId;
        }
    }
}
