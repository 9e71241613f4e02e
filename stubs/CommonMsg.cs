using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace CommonMsg
{
    public class IPAddress
    {
        public string address;
        public int family;
        public string subnet;
    }

}
