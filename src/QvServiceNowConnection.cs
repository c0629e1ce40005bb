/*
 * Lists ServiceNow tables from sys_db_object and their columns from sys_dictionary, and turns a
 * bracketed SELECT statement into a QvxTable whose rows come from the Table API only when they are
 * enumerated. GetTables, GetFields and ReadRows each build credentials from the connection's
 * MParameters through ServiceNowHelper.GetServiceNowCredentials, so MParameters must be set before
 * any of them runs. GetDataFromServiceNow only parses the statement and builds the encoded query.
 * ReadRows then opens one ServiceNowTableClient and requests page after page until a short page
 * arrives or maxPages is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QlikView.Qvx.QvxLibrary;
using Newtonsoft.Json.Linq;

namespace ServiceNowConnector
{
    /// <summary>
    /// A connection to one ServiceNow instance, with the endpoint, user and password in MParameters.
    /// </summary>
    class QvServiceNowConnection : QvxConnection
    {
        public override void Init()
        {
            // Init only logs the parameters. Credentials are read again on every request, so a bad
            // endpoint surfaces at the first call, not here.
            QlikHelper.QlikLog(QlikHelper.MparametersToString(MParameters));
        }

        public List<ServiceNowTableDefinition.sys_db_object> GetTables()
        {
            // ORDERBYname sorts the table list by name on the ServiceNow side, so the caller gets
            // it alphabetically.
            List<string> queryParameters = new List<string>() { "sysparm_query=ORDERBYname" };
            return ServiceNowHelper.GetDataObjectList<ServiceNowTableDefinition.sys_db_object>(ServiceNowHelper.GetServiceNowCredentials(this), queryParameters, "sys_db_object");
        }

        /// <summary>
        /// The table's own entry in sys_dictionary has an empty element and is left out.
        /// </summary>
        public List<ServiceNowTableDefinition.sys_dictionary> GetFields(string tableName)
        {
            // Escaping keeps characters such as & or ^ in a table name from breaking the query
            // string or the encoded query. The result is an exact match: for example, sys_user
            // gives sysparm_query=name=sys_user.
            List<string> queryParameters = new List<string>() { "sysparm_query=name=" + Uri.EscapeDataString(tableName) };
            var fields = ServiceNowHelper.GetDataObjectList<ServiceNowTableDefinition.sys_dictionary>(ServiceNowHelper.GetServiceNowCredentials(this), queryParameters, "sys_dictionary");
            return fields.Where(field => !string.IsNullOrEmpty(field.element)).ToList();
        }

        public override QvxDataTable ExtractQuery(string query, List<QvxTable> qvxTables)
        {
            // Uses fixed paging of 1000 records a request and at most 5000 requests. The rows are
            // ordered by sys_created_on so that offset paging walks one stable order and doesn't
            // skip or repeat records between pages.
            return new QvxDataTable(GetDataFromServiceNow(query, qvxTables, 1000, 5000, "sys_created_on"));
        }

        /// <summary>
        /// Reads "SELECT [field], … FROM [table] WHERE encoded query"; WHERE may be absent. The rows
        /// are read when GetRows is enumerated, pageSize records a request, at most maxPages requests.
        /// </summary>
        public QvxTable GetDataFromServiceNow(string sqlQuery, List<QvxTable> qvxTables, int pageSize, int maxPages, string orderByField)
        {
            // The field list is matched lazily up to the first whitespace before FROM, and the
            // table name must be in brackets. Singleline lets the dot match newlines, so a WHERE
            // clause or field list spread over several lines is still captured whole.
            Match match = Regex.Match(sqlQuery, @"SELECT\s+(.*?)\s+FROM\s+\[([^\]]+)\](?:\s+WHERE\s+(.*))?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw QlikHelper.QlikException("Could not read the query: " + sqlQuery);
            }

            List<QlikHelper.QueryField> queryFields = new List<QlikHelper.QueryField>();
            // Only bracketed names are taken as fields; commas and any other text between them are
            // ignored.
            foreach (Match fieldName in Regex.Matches(match.Groups[1].Value, @"\[([^\]]+)\]"))
            {
                // Every column is typed as text, whatever its ServiceNow type.
                QvxField field = new QvxField(fieldName.Groups[1].Value, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII);
                // Both names are set to the ServiceNow column name, because GetByQuery requests
                // uniqueName in sysparm_fields and ReadRows reads the JSON property by the same
                // name.
                queryFields.Add(new QlikHelper.QueryField(field, field.FieldName, field.FieldName));
            }
            List<QvxField> fields = queryFields.Select(queryField => queryField.qvxField).ToList();
            QlikHelper.QlikLog("Fields: " + QlikHelper.FieldListToString(fields));

            // Group 3 is empty when there is no WHERE. Trim drops trailing spaces and line breaks,
            // so they don't end up inside the encoded query.
            string whereText = match.Groups[3].Value.Trim();
            // The caret joins encoded-query terms. For example, "active=true" with sys_created_on
            // becomes "active=true^ORDERBYsys_created_on"; with no WHERE it is just
            // "ORDERBYsys_created_on".
            string serviceNowQuery = (whereText.Length > 0 ? whereText + "^" : "") + "ORDERBY" + orderByField;
            string tableName = match.Groups[2].Value;

            return new QvxTable
            {
                TableName = tableName,
                Fields = fields.ToArray(),
                GetRows = () => ReadRows(tableName, queryFields, serviceNowQuery, pageSize, maxPages)
            };
        }

        private IEnumerable<QvxDataRow> ReadRows(string tableName, List<QlikHelper.QueryField> queryFields, string serviceNowQuery, int pageSize, int maxPages)
        {
            // The client is disposed when enumeration ends, including when the consumer stops
            // early and the iterator is disposed.
            using (ServiceNowTableClient apiClient = new ServiceNowTableClient(ServiceNowHelper.GetServiceNowCredentials(this)))
            {
                for (int page = 0; page < maxPages; page++)
                {
                    // The offset advances by whole pages: with pageSize 2, the requests use
                    // offsets 0, 2, 4 and so on.
                    List<string> queryParameters = new List<string>()
                    {
                        "sysparm_query=" + Uri.EscapeDataString(serviceNowQuery),
                        "sysparm_limit=" + pageSize,
                        "sysparm_offset=" + page * pageSize
                    };
                    JArray records = apiClient.GetByQuery(queryParameters, queryFields, tableName);
                    foreach (JToken record in records)
                    {
                        QvxDataRow row = new QvxDataRow();
                        foreach (QlikHelper.QueryField queryField in queryFields)
                        {
                            // A property missing from the record yields null here rather than an
                            // exception.
                            row[queryField.qvxField] = (string)record[queryField.uniqueName];
                        }
                        yield return row;
                    }
                    // A short page marks the end. For example, 5 records with pageSize 2 arrive as
                    // 2, 2 and 1, and the loop stops after three requests. With exactly 4 records,
                    // a third request returns 0 and ends the loop.
                    if (records.Count < pageSize)
                    {
                        break;
                    }
                }
            }
        }
    }
}
