using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceNowConnector
{
    /// <summary>
    /// Reads records from the ServiceNow Table API with HTTP Basic authentication.
    /// </summary>
    class ServiceNowTableClient : IDisposable
    {
        private readonly HttpClient httpClient;

        /// <summary>
        /// An instance name holding "://" is used as the base address as it is, any other name
        /// becomes https://NAME.service-now.com.
        /// </summary>
        public ServiceNowTableClient(ServiceNowCredentials credentials)
        {
            string baseAddress = credentials.InstanceName.Contains("://") ? credentials.InstanceName : "https://" + credentials.InstanceName + ".service-now.com";
            httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password)));
        }

        public List<T> GetByQueryAsType<T>(List<string> queryParameters, List<QlikHelper.QueryField> fieldList, string tableName)
        {
            return GetByQuery(queryParameters, fieldList, tableName).ToObject<List<T>>();
        }

        /// <summary>
        /// Each query parameter is already "key=value"; the fields' unique names are added as
        /// sysparm_fields. A status other than success throws with ServiceNow's error message.
        /// </summary>
        public JArray GetByQuery(List<string> queryParameters, List<QlikHelper.QueryField> fieldList, string tableName)
        {
            List<string> parameters = new List<string>(queryParameters);
            parameters.Add("sysparm_fields=" + string.Join(",", fieldList.Select(field => field.uniqueName)));
            parameters.Add("sysparm_exclude_reference_link=true");

            using (HttpResponseMessage response = httpClient.GetAsync("api/now/table/" + tableName + "?" + string.Join("&", parameters)).Result)
            {
                string body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw QlikHelper.QlikException("ServiceNow answered " + (int)response.StatusCode + " " + response.ReasonPhrase + ": " + JObject.Parse(body).SelectToken("error.message"));
                }
                return (JArray)JObject.Parse(body)["result"];
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
