/*
 * Shared helpers for the connector: logging through QvxLog at four severities, turning columns,
 * fields and parameter dictionaries into pipe-separated strings for the log, reading required
 * connection parameters, SHA-256 hex hashing, locating the install folder, a file-based license
 * check, and building a one-column in-memory QvxTable. QlikException logs at error severity and
 * returns the exception for the caller to throw. VerifyLicense finds the license file, checks any
 * TIMELIMIT date, then hashes every line but the last together with a fixed salt and the connector
 * type. It compares that hash, through VerifyHash and GetHash, with the file's last line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QlikView.Qvx.QvxLibrary;
using System.Data;
using System.Security.Cryptography;
using System.IO;
using System.Linq;

namespace ServiceNowConnector
{
    class QlikHelper
    {

        public static void QlikLog(string logMessage)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, logMessage);
        }
        public static void QlikError(string logMessage)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, logMessage);
        }

        /// <summary>
        /// The exception is returned, not thrown, so callers write "throw QlikException(...)" and
        /// the throw stays at the call site; the message is logged even if the caller never throws
        /// it.
        /// </summary>
        public static Exception QlikException(string logMessage)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, logMessage);
            return new Exception(logMessage);
        }

        public static void QlikDebug(string logMessage)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, logMessage);
        }

        public static void QlikWarning(string logMessage)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Warn, logMessage);
        }

        public static string DataTableFieldsToString(DataTable dataTable)
        {
            string returnString = "";
            foreach (DataColumn dc in dataTable.Columns)
            {
                // Each column adds its name, its zero-based ordinal and a trailing separator; for
                // columns "id" and "name" the result is "id - 0 | name - 1 | ".
                returnString += dc.ColumnName + " - " + dc.Ordinal.ToString() + " | ";
            }

            return returnString;

        }

        public static string FieldListToString(List<QvxField> fields)
        {
            string returnString = "";
            foreach (var field in fields)
            {
                returnString += field.FieldName + " | ";
            }

            return returnString;

        }

        public static string MparametersToString(Dictionary<string, string> MParameters)
        {
            string returnString = "";
            foreach (KeyValuePair<string, string> kvp in MParameters)
            {
                // The key match ignores case, so "Password" is masked as well; every other pair is
                // written in KeyValuePair's "[key, value]" form.
                if (kvp.Key.Equals("password", StringComparison.OrdinalIgnoreCase))
                {
                    returnString += "password is hidden  | ";
                }
                else
                {
                    returnString += kvp.ToString() + " | ";
                }
            }

            return returnString;

        }

        public static string GetMParameterValue(QvxConnection connection, string parameterName)
        {
            string parameterValue;
            if (connection.MParameters != null)
            {
                // A key that is present but has an empty value counts as missing; that case, an
                // absent key and a null MParameters all end in the logged exception below.
                if ((connection.MParameters.TryGetValue(parameterName, out parameterValue)) && (parameterValue.Length > 0))
                {
                    return parameterValue;
                }
            }
            throw QlikException("Could not get " + parameterName + ", from Qlik");
        }

        public static string AddCatalogNameToConnectionString(string connectionString, string catalogName)
        {
            // The catalog clause is appended with a leading space and a closing semicolon: "a=b;"
            // with catalog "db" gives "a=b; initial catalog=db;".
            return connectionString + " initial catalog=" + catalogName + ";";
        }

        public static string GetHash(string input)
        {
            using (var hashAlgorithm = SHA256.Create())
            {
                // The input is hashed as UTF-8 bytes; each of the 32 hash bytes becomes two
                // lowercase hex digits, so the result is always 64 characters long.
                var byteValue = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

                var byteHash = new StringBuilder();
                foreach (var b in byteValue)
                    byteHash.Append(b.ToString("x2"));

                return byteHash.ToString();
            }
        }

        public static bool VerifyHash(string input, string hash)
        {
            var hashOfInput = GetHash(input);
            // The comparison ignores case, so a key stored in uppercase hex still matches
            // GetHash's lowercase output.
            return StringComparer.OrdinalIgnoreCase.Compare(hashOfInput, hash) == 0;
        }

        public static string[] ReadLicenseFile(string licenseFilePath)
        {
            return File.ReadAllLines(licenseFilePath);
        }

        public static string GetConnectorPath(string connectorFolder)
        {
            string qlikServerConnectorPath = @"C:\Program Files\Common Files\Qlik\Custom Data\" + connectorFolder;
            // This desktop path is relative to the current working directory, so it only resolves
            // when the process runs two folder levels below the folder that contains Common Files.
            string qlikDesktopConnectorPath = @"..\..\Common Files\Qlik\Custom Data\" + connectorFolder;

            //Qlik Server
            if (Directory.Exists(qlikServerConnectorPath))
            {
                return qlikServerConnectorPath;
            }//Qlik Desktop
            else if (Directory.Exists(qlikDesktopConnectorPath))
            {
                QlikHelper.QlikLog("Connector is running on Qlik Desktop");
                return qlikDesktopConnectorPath;
            }

            throw QlikHelper.QlikException("Connector path not found");
        }

        public static bool VerifyLicense(string licenseFilePath, string connectorType)
        {

            const string hashBase = "<license-salt>";

            string licenseTimeLimit = null;
            string licenseHashKey = null;
            // The lookup order is the server install folder, then the desktop-relative folder,
            // then the given path as it stands; the first file that exists replaces
            // licenseFilePath.
            string qlikServerPath = @"C:\Program Files\Common Files\Qlik\Custom Data\QvServiceNowConnector\" + licenseFilePath;
            string qlDeskPath = @"..\..\Common Files\Qlik\Custom Data\QvServiceNowConnector\" + licenseFilePath;
            if (File.Exists(qlikServerPath))
            {
                QlikLog("Connector is running on Qlik Server");
                licenseFilePath = qlikServerPath;
            }else if (File.Exists(qlDeskPath))
            {
                QlikLog("Connector is running on Qlik Desktop");
                licenseFilePath = qlDeskPath;
            }else if (File.Exists(licenseFilePath))
            {
                QlikLog("Connector found license file in same directory");
            }
            else
            {
                throw new Exception("License file not found at: " + qlikServerPath+"  or "+qlDeskPath +" or locally");
            }
            
            string[] licenseFileContent = ReadLicenseFile(licenseFilePath);
            var hashBuilder = new StringBuilder();


            for (int i = 0; i < licenseFileContent.Length; i++)
            {
                string line = licenseFileContent[i];
                if (line.Contains("TIMELIMIT"))
                {

                    // The date is the text after the last semicolon on the line. It must be
                    // exactly yyyy-MM-dd, or ParseExact throws. Because the check uses <=, a
                    // license dated today counts as expired.
                    licenseTimeLimit = licenseFileContent[i].Split(';').Last();
                    DateTime licenseDate = DateTime.ParseExact(licenseTimeLimit, "yyyy-MM-dd", null);
                    if (licenseDate <= DateTime.Today)
                    {
                        throw new Exception("License out of date, please renew, expired on " + licenseDate.ToString());
                    }
                }

                // The last line is the expected hash and is not hashed itself. All earlier lines,
                // TIMELIMIT included, are joined with no separator, so a one-line file hashes only
                // the salt and the connector type.
                if (i == licenseFileContent.Length - 1)
                {
                    licenseHashKey = line;
                }
                else
                {
                    hashBuilder.Append(line);
                }

            }
            // The salt and then the connector type go after the lines. Changing either value, or
            // their order, changes the hash, so every existing license would stop matching.
            hashBuilder.Append(hashBase);
            hashBuilder.Append(connectorType);

            // The method never returns false: it either returns true or throws with the expected
            // key in the message.
            if (VerifyHash(hashBuilder.ToString(), licenseHashKey))
            {
                return true;
            }
            else
            {
                throw new Exception("License not valid, Key: |" + licenseHashKey);
            }
        }

        /// <summary>
        /// Pairs an optional QvxField with a unique name and an alias.
        /// ServiceNowHelper.GetDataObjectList sets both names to the same JSON property name and
        /// leaves qvxField null.
        /// </summary>
        public class QueryField
        {
            public QvxField qvxField;
            public string uniqueName;
            public string aliasName;
            public QueryField(QvxField qvxField, string uniqueName, string aliasName)
            {
                this.qvxField = qvxField;
                this.uniqueName = uniqueName;
                this.aliasName = aliasName;
            }
        }

        /// <summary>
        /// Every row is built up front as QVX_TEXT in the single column, with one row for each
        /// element of rowData. The GetRows delegate returns that same list on every call.
        /// </summary>
        public static QvxTable CreateSimpleTable(string tableName, string columnName, string[] rowData)
        {
            // Create a single field
            List<QvxField> fields = new List<QvxField>()
            {
                new QvxField(columnName,QvxFieldType.QVX_TEXT,QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII)
            };

            // Build data rows from rowData
            List<QvxDataRow> dataRows = new List<QvxDataRow>();
            foreach (string rowValue in rowData)
            {
                // Create a new row
                QvxDataRow row = new QvxDataRow();

                // Set the value of the field and add this row to the list
                row[fields[0]] = rowValue;
                dataRows.Add(row);
            }

            QvxTable result = new QvxTable
            {
                TableName = tableName,
                Fields = fields.ToArray(),
                GetRows = delegate
                {
                    return dataRows;
                }
            };
            return result;
        }

        public static string GetAboutText()
        {
            // The version is read from the executing assembly's metadata, so it follows the
            // assembly version set at build time.
            return "ServiceNowConnector for Qlik Sense by Stretch Telviza Aps\n" +
            "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() +"\n";
        }

    }
}
