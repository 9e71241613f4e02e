using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace EduJobWfMsgStandard
{
    public class EDUJobWfMsg
    {
    }

}
