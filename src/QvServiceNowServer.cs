/*
 * Creates the connections the host asks for and answers the connect dialog by dispatching each
 * method name to ServiceNowHelper or to the connection, returning the result serialized as JSON.
 */
using QlikView.Qvx.QvxLibrary;
using Newtonsoft.Json;

namespace ServiceNowConnector
{
    /// <summary>
    /// The server that the host starts: it creates the connections and answers the connect
    /// dialog's requests in JSON.
    /// </summary>
    class QvServiceNowServer : QvxServer
    {
        /// <summary>
        /// Serialized by its public field names, for example {"access":true,"message":"…"}.
        /// </summary>
        public class VerifyCredentialsResult
        {
            public bool access;
            public string message;

            public VerifyCredentialsResult(bool access, string message)
            {
                this.access = access;
                this.message = message;
            }
        }

        public override QvxConnection CreateConnection()
        {
            return new QvServiceNowConnection();
        }

        /// <summary>
        /// testConnection takes endpoint;userID;password, getFields a table name, getTables nothing.
        /// </summary>
        public override string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection)
        {
            object response;
            switch (method)
            {
                case "testConnection":
                    // testConnection works from its own three parameters rather than from a
                    // connection's MParameters, so it can run before any connection exists. Fewer
                    // than three parameters throw IndexOutOfRangeException.
                    response = ServiceNowHelper.TestCredentials(userParameters[0], userParameters[1], userParameters[2]);
                    break;
                case "getTables":
                    // Needs a connection from CreateConnection; with a null connection the call
                    // throws.
                    response = ((QvServiceNowConnection)connection).GetTables();
                    break;
                case "getFields":
                    response = ((QvServiceNowConnection)connection).GetFields(userParameters[0]);
                    break;
                default:
                    throw QlikHelper.QlikException("Unknown request: " + method);
            }
            // The lists serialize as JSON arrays of the typed records, using their JsonProperty
            // names.
            return JsonConvert.SerializeObject(response);
        }
    }
}
