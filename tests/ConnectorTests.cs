using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QlikView.Qvx.QvxLibrary;
using ServiceNowStandIn;
using Xunit;

namespace ServiceNowConnector.Tests
{
    public class ConnectorTests
    {
        // One ServiceNow stand-in on a free port of this machine, serving the sample data.
        private static readonly string Endpoint = StartStandIn();

        private static string StartStandIn()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TableApiServer(port, "sample-data.json", "admin", "secret").Start();
            return "http://127.0.0.1:" + port;
        }

        private static QvServiceNowConnection Connect()
        {
            // Uses the same parameter keys as the CONNECT line in StartAnswersTheHostsRequests.
            return new QvServiceNowConnection
            {
                MParameters = new Dictionary<string, string> { { "serviceNowEndpoint", Endpoint }, { "userID", "admin" }, { "password", "secret" } }
            };
        }

        [Fact]
        public void StartAnswersTheHostsRequests()
        {
            StringWriter output = new StringWriter();
            // Feeds three requests, one per line. CONNECT writes nothing, so the output holds the
            // testConnection JSON, then the SELECT's header line and its rows, ordered by
            // sys_created_on.
            Console.SetIn(new StringReader(
                "CONNECT serviceNowEndpoint=" + Endpoint + ";userID=admin;password=secret\n" +
                "testConnection " + Endpoint + ";admin;secret\n" +
                "SELECT [user_name], [email] FROM [sys_user] WHERE active=true\n"));
            Console.SetOut(output);

            typeof(QvServiceNowServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "pipe", "mapping" } });

            Assert.Equal(new[]
            {
                "{\"access\":true,\"message\":\"Test succeced!\"}",
                "user_name\temail",
                "carol.nolan\tcarol.nolan@example.com",
                "abel.tuter\tabel.tuter@example.com",
                "david.loo\tdavid.loo@example.com"
            }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void VerifyLicenseRefusesMissingFileWrongKeyAndPastTimeLimit()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string wrongKey = Path.Combine(folder, "wrong.lef");
            // The wrong-key file has a far-future TIMELIMIT, so only its key can fail. The expired
            // file carries the same key line, yet the test expects it to be reported by its date.
            File.WriteAllLines(wrongKey, new[] { "CUSTOMER;Example", "TIMELIMIT;2999-01-01", "0123abcd" });
            string expired = Path.Combine(folder, "expired.lef");
            File.WriteAllLines(expired, new[] { "CUSTOMER;Example", "TIMELIMIT;2000-01-01", "0123abcd" });

            Assert.StartsWith("License file not found", Assert.Throws<Exception>(() => QlikHelper.VerifyLicense(Path.Combine(folder, "missing.lef"), "ServiceNow")).Message);
            Assert.StartsWith("License not valid", Assert.Throws<Exception>(() => QlikHelper.VerifyLicense(wrongKey, "ServiceNow")).Message);
            Assert.StartsWith("License out of date", Assert.Throws<Exception>(() => QlikHelper.VerifyLicense(expired, "ServiceNow")).Message);
        }

        [Fact]
        public void ParametersHideThePasswordAndRefuseMissingOrEmptyValues()
        {
            QvServiceNowConnection connection = new QvServiceNowConnection
            {
                MParameters = new Dictionary<string, string> { { "userID", "admin" }, { "PassWord", "top-secret" }, { "serviceNowEndpoint", "" } }
            };

            string logged = QlikHelper.MparametersToString(connection.MParameters);
            Assert.Contains("password is hidden", logged);
            Assert.DoesNotContain("top-secret", logged);
            Assert.Equal("admin", QlikHelper.GetMParameterValue(connection, "userID"));
            Assert.Throws<Exception>(() => QlikHelper.GetMParameterValue(connection, "serviceNowEndpoint"));
            Assert.Throws<Exception>(() => QlikHelper.GetMParameterValue(connection, "instance"));
        }

        [Fact]
        public void TestCredentialsReportsFailuresWithoutThrowing()
        {
            Assert.True(ServiceNowHelper.TestCredentials(Endpoint, "admin", "secret").access);

            QvServiceNowServer.VerifyCredentialsResult wrongPassword = ServiceNowHelper.TestCredentials(Endpoint, "admin", "wrong");
            Assert.False(wrongPassword.access);
            Assert.Equal("Failed with error: ServiceNow answered 401 Unauthorized: User Not Authenticated", wrongPassword.message);

            // An empty endpoint is also reported through the result instead of throwing.
            QvServiceNowServer.VerifyCredentialsResult noEndpoint = ServiceNowHelper.TestCredentials("", "admin", "secret");
            Assert.False(noEndpoint.access);
            Assert.StartsWith("Failed with error: ", noEndpoint.message);
        }

        [Fact]
        public void GetTablesAndGetFieldsListTheData()
        {
            QvServiceNowConnection connection = Connect();

            // The tables come back ordered by name through ORDERBYname. Fields keep the data's
            // order, without the table's own entry that has an empty element.
            Assert.Equal(new[] { "sys_db_object", "sys_dictionary", "sys_user" }, connection.GetTables().Select(table => table.name));
            Assert.Equal(new[] { "name", "label" }, connection.GetFields("sys_db_object").Select(field => field.element));
        }

        [Fact]
        public void GetDataFromServiceNowReadsEveryMatchingRowOncePageByPage()
        {
            QvServiceNowConnection connection = Connect();

            // Spaces, tabs and CRLF around the parts exercise the Singleline pattern and the
            // trimming of the WHERE text. With pageSize 2, the three active users arrive in two
            // requests of 2 and 1.
            QvxTable active = connection.GetDataFromServiceNow("SELECT  \r\n\t[user_name],  \r\n\t[sys_created_on] \r\n\tFROM [sys_user] \r\n\tWHERE active=true ", null, 2, 5000, "sys_created_on");
            Assert.Equal("sys_user", active.TableName);
            Assert.Equal(new[] { "carol.nolan|2022-07-04 12:00:00", "abel.tuter|2024-03-01 10:00:00", "david.loo|2025-02-11 16:45:00" },
                active.GetRows().Select(row => row[active.Fields[0]] + "|" + row[active.Fields[1]]));

            // Without WHERE every row is read; maxPages bounds the requests.
            Assert.Equal(5, connection.GetDataFromServiceNow("SELECT [user_name] FROM [sys_user]", null, 2, 5000, "sys_created_on").GetRows().Count());
            // With 5 users and pageSize 2, the whole read needs three requests. Capping maxPages
            // at 2 stops after two full pages, so 4 rows come back.
            Assert.Equal(4, connection.GetDataFromServiceNow("SELECT [user_name] FROM [sys_user]", null, 2, 2, "sys_created_on").GetRows().Count());
        }
    }
}
