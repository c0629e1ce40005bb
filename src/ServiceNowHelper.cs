/*
 * Bridges connection settings and the ServiceNow table client. Credentials are copied from a
 * connection's MParameters into a ServiceNowCredentials object. GetDataObjectList derives the
 * fields to request from JsonProperty attributes on the target type, then queries one table
 * through a disposable ServiceNowTableClient. TestCredentials runs that path against sys_db_object
 * and turns every outcome into a VerifyCredentialsResult instead of throwing.
 */
using QlikView.Qvx.QvxLibrary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ServiceNowConnector
{
    class ServiceNowHelper
    {

        /// <summary>
        /// A data contract whose members map to the JSON names name, id, sys_name, type and label.
        /// </summary>
        [DataContract]
        public class ServiceNowItem
        {

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "sys_name")]
            public string sys_name { get; set; }

            [DataMember(Name = "type")]
            public string Type { get; set; }

            [DataMember(Name = "label")]
            public string Label { get; set; }
        }

        public static QvServiceNowServer.VerifyCredentialsResult TestCredentials(string serviceNowEndpoint, string userName, string password) {
            // The result starts as a failure and is overwritten only on success or in the catch
            // block.
            QvServiceNowServer.VerifyCredentialsResult returnValue = new QvServiceNowServer.VerifyCredentialsResult(false, "Credentials Invalid!");
            try
            {
                // Only access needs to be proven, so the query is capped at ten rows.
                List<string> queryParameter = new List<string>() 
                {
                            "sysparm_limit=10"
                };

                ServiceNowCredentials credentials = new ServiceNowCredentials();
                credentials.InstanceName = serviceNowEndpoint;
                credentials.UserName = userName;
                credentials.Password = password;
                
                var resultObject = GetDataObjectList<ServiceNowTableDefinition.sys_db_object>(credentials, queryParameter, "sys_db_object");

                if (resultObject.Count > 0) {
                    returnValue.access = true;
                    returnValue.message = "Test succeced!";
                }
                else
                {
                    // An empty result is treated as a failure and thrown, so the catch below
                    // builds the message "Failed with error: " followed by this text.
                    throw new System.Exception("service failed to return info about the tables, check the right of the user!");
                }
            }
            catch (System.Exception e)
            {
               
                QlikHelper.QlikError("Failed to validate credential, with message: "+ e.Message);
                returnValue.access = false;
                returnValue.message = "Failed with error: " + e.Message;
            }

            return returnValue;

        }

        public static ServiceNowCredentials GetServiceNowCredentials(QvxConnection connection)
        {
            // When MParameters is null the method returns null, so callers must check for it. A
            // missing key leaves its credential property null, because TryGetValue sets its out
            // value to null.
            ServiceNowCredentials credentials = null;
            if (connection.MParameters != null)
            {
                string userID;
                connection.MParameters.TryGetValue("userID", out userID);
                string password;
                connection.MParameters.TryGetValue("password", out password);
                string serviceNowEndpoint;
                connection.MParameters.TryGetValue("serviceNowEndpoint", out serviceNowEndpoint);

                credentials = new ServiceNowCredentials();
                credentials.UserName = userID;
                credentials.Password = password;
                credentials.InstanceName = serviceNowEndpoint;
            }


            return credentials;
        }
        public static List<T> GetDataObjectList<T>(ServiceNowCredentials serviceNowCredentials, List<string> queryParameters, string tableName)
        {

            List<QlikHelper.QueryField> fieldList = new List<QlikHelper.QueryField>();
            foreach (var prop in typeof(T).GetProperties())
            {
                // The attribute is matched by its type name string, not by type, so any attribute
                // named JsonPropertyAttribute counts. Properties without one are not requested.
                var attr = prop.CustomAttributes.FirstOrDefault(x => x.AttributeType.Name == "JsonPropertyAttribute");
                if (attr != null)
                {
                    // The first string constructor argument, which is the JSON property name, is
                    // used as both the unique name and the alias.
                    var stringAttr = attr.ConstructorArguments.FirstOrDefault(x => x.ArgumentType.Name == "String");
                    fieldList.Add(new QlikHelper.QueryField(null, (string)stringAttr.Value, (string)stringAttr.Value));
                }
            }

            // The client is disposed when the using block ends, after the query has produced the
            // list that is returned.
            using (ServiceNowTableClient apiClient = new ServiceNowTableClient(serviceNowCredentials))
            {
                return apiClient.GetByQueryAsType<T>(queryParameters, fieldList, tableName);
            }

           
        }
    }
}
