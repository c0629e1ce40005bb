/*
 * Starts the connector either as a Qlik connector server or as a local console test harness. With
 * at least two arguments it logs them, builds a QvServiceNowServer and passes both arguments
 * unchanged to Run; any exception is logged, and its message is written to Dump.txt. With fewer
 * arguments it runs a test path whose flags all start off, so by default it only prints its start
 * and finish lines. Each enabled test builds its own QvServiceNowConnection and gives it the same
 * parameter dictionary.
 */
using System;

using System.IO;
using System.Collections.Generic;

namespace ServiceNowConnector
{
    static class Program
    {

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// Args[0] = Server Port, 
        /// Args[1] server Mapping
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args != null && args.Length >= 2)
            {
                QlikHelper.QlikLog("Server: " + args[0] + ", "+ args[1]);
                try
                {
                    var server = new QvServiceNowServer();

                    // The about text is logged before Run, so the version appears in the log even
                    // if Run fails.
                    QlikHelper.QlikLog(QlikHelper.GetAboutText());
                    server.Run(args[0], args[1]);
                }catch(Exception e)
                {
                    QlikHelper.QlikLog("Program error " + e.Message);
                    // The relative path resolves against the current working directory, and
                    // WriteAllText overwrites the file, so only the most recent error message is
                    // kept.
                    File.WriteAllText("Dump.txt", e.Message);
                }
            }
            else // For local testing
            {
                Console.WriteLine("Start App");
                // This is an int rather than a bool: any non-zero value turns on the license check
                // below.
                int verifyLicense = 0;
                bool testGettingTables = false;
                bool testGettingData = false;
                bool testGettingTableColumns = false;
                bool testCredentials = false;

                string serviceNowEndpoint = "your-instance";
                string userID = "admin";
                string password = "<password>";

                // These keys must match the names that ServiceNowHelper.GetServiceNowCredentials
                // reads, which are "userID", "password" and "serviceNowEndpoint"; a different
                // spelling leaves that credential null.
                Dictionary<string, string> MParameters = new Dictionary<string, string>()
                {
                   {"serviceNowEndpoint", serviceNowEndpoint},
                    {"userID", userID },
                 {"password", password },
         
                };

            

                //****************************
                //Verify Licens
                //***********************
                if (verifyLicense != 0)
                {
                    // VerifyLicense signals a missing, expired or mismatched license by throwing,
                    // not by returning false, and nothing catches it here, so the test run stops.
                    QlikHelper.VerifyLicense("License.lef", "ServiceNow");
                }

                if (testGettingTables)
                {
                    QvServiceNowConnection testConnection = new QvServiceNowConnection();
                    // The parameters must be assigned before any call, because the connection
                    // reads its credentials from MParameters.
                    testConnection.MParameters = MParameters;
                    var result = testConnection.GetTables();
                    Console.WriteLine($"list contains {result.Count} items");
                }

                if (testCredentials)
                {

                    // TestCredentials catches its own errors and reports them in the returned
                    // result, so a failed login is printed here rather than thrown.
                    var testResult = ServiceNowHelper.TestCredentials(serviceNowEndpoint, userID, password);

                    Console.WriteLine($"Test credentials result {testResult}");
                }

                if(testGettingTableColumns)
                {
                    QvServiceNowConnection testConnection = new QvServiceNowConnection();
                    testConnection.MParameters = MParameters;
                    var result = testConnection.GetFields("sys_dictionary");
                    Console.WriteLine($"list contains {result.Count} items");
                }

                if (testGettingData)
                {
                    QvServiceNowConnection testConnection = new QvServiceNowConnection();
                    testConnection.MParameters = MParameters;


                    string sqlQuery = @"SELECT  
	[accumulated_roles],  
	[active],  
	[avatar],  
	[average_daily_fte],  
	[building],  
	[calendar_integration],  
	[city],  
	[company],  
	[cost_center],  
	[country],  
	[date_format],  
	[default_perspective],  
	[department],  
	[email],  
	[employee_number],  
	[enable_multifactor_authn],  
	[failed_attempts],  
	[first_name],  
	[gender],  
	[home_phone],  
	[internal_integration_user], 
	[introduction], 
	[last_login], 
	[last_login_time], 
	[last_name], 
	[ldap_server], 
	[location], 
	[locked_out], 
	[managed_domain], 
	[manager], 
	[middle_name], 
	[mobile_phone],  
	[name], 
	[notification], 
	[password_needs_reset], 
	[phone], 
	[photo], 
	[preferred_language], 
	[roles], 
	[schedule], 
	[source],  
	[sso_source], 
	[state], 
	[street], 
	[sys_class_name], 
	[sys_created_by], 
	[sys_created_on], 
	[sys_domain], 
	[sys_domain_path],  
	[sys_id], 
	[sys_mod_count], 
	[sys_updated_by], 
	[sys_updated_on], 
	[time_format], 
	[time_sheet_policy], 
	[time_zone],  
	[title],  
	[user_name], 
	[user_password], 
	[u_anonymised], 
	[u_claim], 
	[u_comments], 
	[u_deactivation_date], 
	[u_default_assigment_group], 
	[u_external_account_name], 
	[u_faktureringsdatoend], 
	[u_faktureringsdatostart], 
	[u_it_approves], 
	[u_it_organization], 
	[u_last_refreshed], 
	[u_scheduled_retirement], 
	[u_superbruger], 
	[u_user_type],  
	[vip],  
	[web_service_access_only],  
	[zip] 
	FROM [sys_user] 
	WHERE active=true ";

                    // The query text uses bracketed column names and a WHERE clause; the remaining
                    // arguments are passed as literals for this test.
                    var result = testConnection.GetDataFromServiceNow(sqlQuery, null, 1000, 5000, "sys_created_on");

                    int count = 0;
                    // The count starts at 0, so the last printed record number is one less than
                    // the number of rows enumerated.
                    foreach (var row in result.GetRows())
                    {
                        Console.WriteLine($"Processing record {count}");
                        count++;
                    }
                }
                Console.WriteLine("Done");
            }
        }

       
    }
}
