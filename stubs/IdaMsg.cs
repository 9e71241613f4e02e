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
