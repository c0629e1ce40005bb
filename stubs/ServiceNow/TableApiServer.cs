// Stand-in for a ServiceNow instance, which can't be had here: a small Table API server over HTTP on
// 127.0.0.1 that answers GET /api/now/table/{table} from the records of a JSON file.
// Start: dotnet run --project stubs/ServiceNow -- PORT DATA.json USER PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ServiceNowStandIn
{
    public class TableApiServer
    {
        private const string TablePath = "/api/now/table/";
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly string expectedAuthorization;

        public TableApiServer(int port, string dataPath, string user, string password)
        {
            data = JObject.Parse(File.ReadAllText(dataPath));
            expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new TableApiServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("ServiceNow stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Answers requests on a background thread of its own.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    int status;
                    JObject answer;
                    try
                    {
                        answer = Answer(context.Request, out status);
                    }
                    catch (Exception e)
                    {
                        answer = Error(500, e.Message, out status);
                    }
                    byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private JObject Answer(HttpListenerRequest request, out int status)
        {
            string path = request.Url.AbsolutePath;
            string table = path.StartsWith(TablePath) ? path.Substring(TablePath.Length) : path;
            if (request.Headers["Authorization"] != expectedAuthorization)
            {
                return Error(401, "User Not Authenticated", out status);
            }
            if (!(data[table] is JArray records))
            {
                return Error(400, "Invalid table " + table, out status);
            }

            IEnumerable<JObject> result = records.Children<JObject>();
            // Only ascending ORDERBY, compared ordinally, and exact field=value terms are
            // understood. ServiceNow's other encoded-query operators, such as != or LIKE, are
            // misread as equality or ignored.
            foreach (string term in (request.QueryString["sysparm_query"] ?? "").Split('^', StringSplitOptions.RemoveEmptyEntries))
            {
                if (term.StartsWith("ORDERBY"))
                {
                    string field = term.Substring("ORDERBY".Length);
                    result = result.OrderBy(record => (string)record[field], StringComparer.Ordinal);
                }
                else
                {
                    string[] condition = term.Split('=', 2);
                    result = result.Where(record => (string)record[condition[0]] == condition[1]);
                }
            }
            result = result.Skip(int.Parse(request.QueryString["sysparm_offset"] ?? "0"));
            if (request.QueryString["sysparm_limit"] != null)
            {
                result = result.Take(int.Parse(request.QueryString["sysparm_limit"]));
            }
            if (request.QueryString["sysparm_fields"] != null)
            {
                string[] fields = request.QueryString["sysparm_fields"].Split(',');
                result = result.Select(record => new JObject(fields.Select(field => new JProperty(field, record[field] ?? ""))));
            }
            status = 200;
            return new JObject(new JProperty("result", new JArray(result)));
        }

        private static JObject Error(int code, string message, out int status)
        {
            status = code;
            return new JObject(new JProperty("error", new JObject(new JProperty("message", message))));
        }
    }
}
