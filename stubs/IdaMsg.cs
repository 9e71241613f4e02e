// Stand-in for the server's IdaMsg message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace IdaMsg
{
    public enum TAXONOMY
    {
        eDiscovery_EXCLUDE_INDIVIDUAL_MAILBOXES
    }

    public class UserMailBoxInfo
    {
    }

}
