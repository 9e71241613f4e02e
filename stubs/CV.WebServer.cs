// Stand-in for the server's CV.WebServer message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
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
