/*
 * Holds whether the personal channel is encrypted, fixed at construction: an explicit flag wins,
 * otherwise encryption is on only when more than one user is allowed.
 */
using PELDEBEX.ServerCluster.Channel.Secure;

namespace PELDEBEX.ServerCluster.Personal
{
    public class PersonalChannelSettings : IChannelSettings
    {
        private readonly bool _useEncryptedChannel;

        public PersonalChannelSettings(bool? useEncryptedChannel, int userUpperLimit)
        {
            if (useEncryptedChannel.HasValue)
                _useEncryptedChannel = useEncryptedChannel.Value;
            else
                _useEncryptedChannel = userUpperLimit > 1;
        }

        public bool UseEncryptedChannel
        {
            get => _useEncryptedChannel;
            set { }
        }
    }
}
