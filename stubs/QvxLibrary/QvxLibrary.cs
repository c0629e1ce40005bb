// Stand-in for Qlik's connector library (QlikView.Qvx.QvxLibrary), which no registry serves: only the
// members that the connector calls or overrides. The host's two pipes are replaced by standard input
// (one request a line) and standard output (the answers); the log goes to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxLogFacility { Application }

    public enum QvxLogSeverity { Debug, Notice, Warn, Error }

    public enum QvxFieldType { QVX_TEXT }

    public enum QvxNullRepresentation { QVX_NULL_FLAG_SUPPRESS_DATA }

    public enum FieldAttrType { ASCII }

    public static class QvxLog
    {
        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }
    }

    public class QvxField
    {
        /// <summary>
        /// Only the name is kept here; the type, null representation and attribute type are
        /// ignored, whereas Qlik's QvxField stores them for the table header it writes.
        /// </summary>
        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }

    public class QvxDataRow
    {
        private readonly Dictionary<QvxField, object> values = new Dictionary<QvxField, object>();

        public object this[QvxField field]
        {
            get { return values.TryGetValue(field, out var value) ? value : null; }
            set { values[field] = value; }
        }
    }

    public class QvxTable
    {
        public delegate IEnumerable<QvxDataRow> GetRowsHandler();

        public string TableName { get; set; }
        public QvxField[] Fields { get; set; }
        public GetRowsHandler GetRows { get; set; }
    }

    public class QvxDataTable
    {
        public QvxDataTable(QvxTable table)
        {
            Table = table;
        }

        public QvxTable Table { get; }
    }

    public abstract class QvxConnection
    {
        public Dictionary<string, string> MParameters { get; set; }

        public abstract void Init();

        public virtual QvxDataTable ExtractQuery(string query, List<QvxTable> qvxTables)
        {
            throw new NotSupportedException("This connection runs no queries");
        }
    }

    public abstract class QvxServer
    {
        public abstract QvxConnection CreateConnection();

        public virtual string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection)
        {
            throw new NotSupportedException("This server answers no requests");
        }

        /// <summary>
        /// Answers the host's requests, one a line from standard input, until input ends:
        /// "CONNECT key=value;…", a SELECT statement, or "method arg;arg;…".
        /// </summary>
        public void Run(string parentString, string appName)
        {
            QvxConnection connection = null;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] request = line.Trim().Split(' ', 2);
                if (request[0] == "CONNECT")
                {
                    connection = CreateConnection();
                    connection.MParameters = request[1].Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                    connection.Init();
                }
                else if (line.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    QvxTable table = connection.ExtractQuery(line, null).Table;
                    Console.WriteLine(string.Join("\t", table.Fields.Select(field => field.FieldName)));
                    foreach (QvxDataRow row in table.GetRows())
                    {
                        Console.WriteLine(string.Join("\t", table.Fields.Select(field => row[field])));
                    }
                }
                else if (request[0].Length > 0)
                {
                    string[] userParameters = request.Length > 1 ? request[1].Split(';') : new string[0];
                    Console.WriteLine(HandleJsonRequest(request[0], userParameters, connection));
                }
            }
        }
    }
}
