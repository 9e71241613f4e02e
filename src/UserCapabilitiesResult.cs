/*
 * Holds a nullable user capabilities value behind a plain property.
 */
namespace EvTaskMgrManaged
{
    class UserCapabilitiesResult
    {
        private long? _userCaps;
        public long? userCaps
        {
            get { return _userCaps; }
            set { _userCaps = value; }
        }
    }
}
