// Stand-in for the server's CV.WebServer.Messages.Browse message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace CV.WebServer.Messages.Browse
{
    public class Criteria
    {
        public CV.WebServer.Messages.Browse.LogicalOperator connector;
        public CV.WebServer.Messages.Browse.FilteredBrowseCriteriaValue criteria;
    }

    public enum DataOperator
    {
        MATCHES
    }

    public class FilteredBrowseCriteriaValue
    {
        public CV.WebServer.Messages.Browse.DataOperator dataOperator;
        public CV.WebServer.Messages.Browse.SizeUnit dataUnits;
        public CV.WebServer.Messages.Browse.FilteredBrowseField field;
        public List<string> values;
    }

    public enum FilteredBrowseField
    {
        FileExtension,
        FileSize,
        DateModified
    }

    public enum LogicalOperator
    {
        AND
    }

    public class Query
    {
        public CV.WebServer.Messages.Browse.QueryType type;
        public List<CV.WebServer.Messages.Browse.Criteria> whereClause;
    }

    public enum QueryType
    {
        CVQ_AND
    }

    public enum SizeUnit
    {

    }

}
