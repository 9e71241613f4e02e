using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace CV.WebServer
{
    public enum VerbosityLevels
    {
        error,
        detail,
        stackTrace,
        debug,
        trace
    }

}
