/*
 * Reads parameter rows from an XML settings file, checks a work order against a REST API and
 * forwards a fluid transaction to it as JSON. It records each transaction outcome and can e-mail a
 * warning when one fails. IsJobValid and ForwardTransaction are the entry points, and both first
 * call GetSettings, which fills the shared settings values that every later step reads.
 * ForwardTransaction fills a body template from its arguments and hands it to callAPI_transaction,
 * which first calls callAPI_check to look up a service order id and then posts. When tokens are
 * enabled, each API call first asks GetAccessToken for a bearer token, and all API posts go
 * through one static HttpClient whose default headers are rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Net.Mail;
using System.IO;
using System.Globalization;

namespace ManagedCSharp
{
    /// <summary>
    /// Holds only static members, so the XML tables and the HttpClient with its default headers are
    /// shared by all calls in the process.
    /// </summary>
    static public class ManagedClass
    {
        /// <summary>
        /// One client is reused for every request. callAPI_check and callAPI_check's caller clear
        /// and refill its DefaultRequestHeaders before each post, so the method that ran last
        /// decides which headers are sent.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Set by GetSettings on each call. The DataSet holds the parsed XML, and dtsettings is its
        /// first table, whose rows carry ParameterName, ParameterValue and ParameterType columns.
        /// </summary>
        private static DataSet dsXML;
        private static DataTable dtsettings;

        /// <summary>
        /// Loads the XML file, expands custom placeholders and copies known parameters into
        /// settings. Returns 1 on success and 0 on any exception, such as a missing file, an XML
        /// with no tables (Tables[0] throws) or a row lacking one of the three columns.
        /// </summary>
        private static int GetSettings(string SettingsXmlFileName)
        {
            try
            {
                // A new DataSet is built on every call, so the tables from an earlier call are
                // replaced rather than merged.
                dsXML = new DataSet("OCP");
                dsXML.ReadXml(SettingsXmlFileName);
                dtsettings = dsXML.Tables[0];
                // Collects every Custom_ row as a token/value pair before any substitution, so a
                // custom value can be used anywhere in the file whatever the row order.
                DataTable dtCUSTOMPARAM = new DataTable();
                dtCUSTOMPARAM.Columns.Add("ParamName");
                dtCUSTOMPARAM.Columns.Add("Value");

                if (dtsettings.Rows.Count > 0)
                {
                    DataRow drCustom;
                    String ps;
                    String paramValue;
                    foreach (DataRow drparams in dtsettings.Rows)
                    {
                        ps = drparams["ParameterName"].ToString();
                        if (ps.StartsWith("Custom_"))
                        {
                            drCustom = dtCUSTOMPARAM.NewRow();
                            // A row named Custom_Host becomes the token %@Host, and the loop below
                            // replaces each %@Host in non-custom values with that row's value.
                            drCustom["ParamName"] = "%@" + ps.Replace("Custom_", "");
                            paramValue = drparams["ParameterValue"].ToString();
                            // Values of rows whose ParameterType is exactly Password are stored as
                            // reversed hex and are turned back into text with FromAscciReverse
                            // before substitution.
                            if (drparams["ParameterType"].ToString() == "Password")
                            {
                                paramValue = FromAscciReverse(paramValue);
                            }
                            drCustom["Value"] = paramValue;
                            dtCUSTOMPARAM.Rows.Add(drCustom);
                        }
                    }
                    // Substitution pass: each custom token is replaced in each non-custom row's
                    // value, in the order the custom rows appear. Custom rows are never expanded
                    // themselves, so one custom value cannot reference another. Tokens match as
                    // plain text, so %@A also matches inside %@AB if %@A's row comes first.
                    foreach (DataRow dr in dtCUSTOMPARAM.Rows)
                    {
                        foreach (DataRow row in dtsettings.Rows)
                        {
                            ps = row["ParameterName"].ToString();
                            if (!ps.StartsWith("Custom_"))
                            {
                                if (row["ParameterValue"].ToString().Contains(dr["ParamName"].ToString()))
                                {
                                    row["ParameterValue"] = row["ParameterValue"].ToString().Replace(dr["ParamName"].ToString(), dr["Value"].ToString()); 
                                }
                            }
                        }
                    }
                    // Mapping pass, run after substitution so settings receive the expanded
                    // values. Most names are matched exactly, but Token_URL and the IsJobValid_
                    // names from URL to ResultStatus are matched with Contains, so any longer name
                    // that embeds them is also taken. When several rows hit the same field, the
                    // last row wins. Names with no branch are ignored and leave their field
                    // unassigned.
                    foreach (DataRow dr in dtsettings.Rows)
                    {
                        ps = dr["ParameterName"].ToString();
                        if (ps == "Log_SeverityLevel")
                        {
                            settings.LogSeverityLevel = dr["ParameterValue"].ToString();
                        } else if (ps == "Log_FileName")
                        {
                            settings.LogFileName = dr["ParameterValue"].ToString();
                        } else if (ps == "Log_MaxLines")
                        {
                            // Any value int.TryParse rejects, such as an empty string or 12.5,
                            // falls back to 200 lines.
                            if (IsNumeric(dr["ParameterValue"].ToString()))
                            {
                                settings.LogMaxLines = Convert.ToInt32(dr["ParameterValue"].ToString());
                            }
                            else
                            {
                                settings.LogMaxLines = 200;
                            }
                                
                        } else if (ps == "Special_StaticQuantity")
                        {
                            settings.Special_StaticQuantity = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_Activated")
                        {
                            // Only the exact string 1 enables tokens; values like true, yes or 01
                            // disable them.
                            if (dr["ParameterValue"].ToString() == "1")
                            {
                                settings.TokenActivated = true;
                            } else
                            {
                                settings.TokenActivated = false;
                            }
                            
                        } else if (ps.Contains("Token_URL"))
                        {
                            settings.TokenUrl = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_Method")
                        {
                            settings.TokenMethod = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_ContentType")
                        {
                            settings.Token_ContentType = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_Headers")
                        {
                            settings.TokenHeaders = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_VariableName")
                        {
                            settings.TokenVariableName = dr["ParameterValue"].ToString();
                        } else if (ps == "Token_Query")
                        {
                            settings.TokenQuery = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_URL"))
                        {
                            settings.IsJobValid_URL = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_Method"))
                        {
                            settings.IsJobValid_Method = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_ContentType"))
                        {
                            settings.IsJobValid_ContentType = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_Headers"))
                        {
                            settings.IsJobValid_Headers = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_Body"))
                        {
                            settings.IsJobValid_Body = dr["ParameterValue"].ToString();
                        } else if (ps.Contains("IsJobValid_ResultStatus"))
                        {
                            settings.IsJobValid_ResultStatus = dr["ParameterValue"].ToString();
                        } else if (ps == "IsJobValid_ResultDescription")
                        {
                            settings.IsJobValid_ResultDescription = dr["ParameterValue"].ToString();
                        } else if (ps == "IsJobValid_ValidResult")
                        {
                            settings.IsJobValid_ValidResult = dr["ParameterValue"].ToString();
                        } else if (ps == "IsJobValid_ResultDescriptionList")
                        {
                            settings.IsJobValid_ResultDescriptionList = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_URL")
                        {
                            settings.ForwardTransaction_URL = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_Method")
                        {
                            settings.ForwardTransaction_Method = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_ContentType")
                        {
                            settings.ForwardTransaction_ContentType = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_Headers")
                        {
                            settings.ForwardTransaction_Headers = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_Body")
                        {
                            settings.ForwardTransaction_Body = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_ResultStatus")
                        {
                            settings.ForwardTransaction_ResultStatus = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_ResultDescription")
                        {
                            settings.ForwardTransaction_ResultDescription = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_SuccessResult")
                        {
                            settings.ForwardTransaction_SuccessResult = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_SuccessWithWarning")
                        {
                            settings.ForwardTransaction_SuccessWithWarning = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_RetryResult")
                        {
                            settings.ForwardTransaction_RetryResult = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_ResultDescriptionList")
                        {
                            settings.ForwardTransaction_ResultDescriptionList = dr["ParameterValue"].ToString();
                        } else if (ps == "ForwardTransaction_BlockOrder")
                        {
                            settings.ForwardTransaction_BlockOrder = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_Activated")
                        {
                            settings.OCPmail_Activated= dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_SMTPserver")
                        {
                            settings.OCPmail_SMTPserver = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_SmtpPort")
                        {
                            settings.OCPmail_SmtpPort = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_FromAddress")
                        {
                            settings.OCPmail_FromAddress = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_ToAddress")
                        {
                            settings.OCPmail_ToAddress = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_Subject")
                        {
                            settings.OCPmail_Subject= dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_Message")
                        {
                            settings.OCPmail_Message = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_EnableSsl")
                        {
                            settings.OCPmail_EnableSsl = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_DefaultCredentials")
                        {
                            settings.OCPmail_DefaultCredentials = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_User")
                        {
                            settings.OCPmail_User = dr["ParameterValue"].ToString();
                        } else if (ps == "OCPmail_Password")
                        {
                            settings.OCPmail_Password = dr["ParameterValue"].ToString();
                        }


                    }
                }
                // Also reached when the table has no rows; then no setting is assigned and 1 is
                // still returned.
                OCPLog.Main("Read settings from xml file -> SUCCESS", "Info");
                return 1;
            } catch (Exception e)
            {
                // A failure of the logger itself is swallowed here, so the method still reports 0
                // to its caller.
                try
                {
                    OCPLog.Main("Error readings xml settings: " + e.Message, "Error");
                } catch { }
                
                return 0;
            }
        }

        /// <summary>
        /// Requests a bearer token with HttpWebRequest using the Token_ settings, posting
        /// TokenQuery as the raw body and reading AccessToken from the JSON reply. Returns the
        /// token, which stays empty when no response object arrives. Any failure while waiting for
        /// or reading the response is logged and rethrown as a generic exception. Failures before
        /// that point, such as creating the request or opening its stream, propagate unchanged.
        /// </summary>
        private static String GetAccessToken ()
        {
            string AccessToken = "";
            OCPLog.Main("GetAccessToken: Url: " + settings.TokenUrl, "Debug");
            // Keeps TokenQuery, the request body, out of the log.
            OCPLog.Main("GetAccessToken: Query: [hidden]", "Debug");

            // The numbered Test debug lines mark how far the request got, so a log that ends at a
            // given number shows which step stopped.
            OCPLog.Main("GetAccessToken: Test1", "Debug");
            // ServicePointManager settings are process-wide. They are set again before each API
            // call and also apply to later connections.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest httpReq = (HttpWebRequest) WebRequest.Create(settings.TokenUrl);
            OCPLog.Main("GetAccessToken: Test2", "Debug");

            httpReq.Method = settings.TokenMethod;
            OCPLog.Main("GetAccessToken: Test3", "Debug");

            httpReq.ContentType = settings.Token_ContentType;
            OCPLog.Main("GetAccessToken: Test4", "Debug");

            string headers = "Token headers:\n";
            //Add Headers
            String[] HeadersArray = settings.TokenHeaders.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (String head in HeadersArray)
            {
                // Each line of TokenHeaders has the form name,value. Lines with any other number
                // of commas, blank lines included, are skipped, so a header value that contains a
                // comma cannot be sent.
                string[] headerVariabel = head.Split(',');
                if (headerVariabel.Count() == 2)
                {
                    var headerName = headerVariabel[0];
                    var headerValue = headerVariabel[1];
                    if (headerValue.Contains("%@AT"))
                    {
                        headerValue = headerValue.Replace("%@AT", AccessToken);
                    }
                    httpReq.Headers.Add(headerName, headerValue);
                    headers += headerName + "," + headerValue + " \n";
                }
            }
            OCPLog.Main(headers, "Debug");

            // Writing the body opens the request stream, so Method and all headers must be set
            // before this point. This step is outside the try, so an exception here, such as a GET
            // method refusing a body, propagates to the caller.
            using (var streamWriter = new StreamWriter(httpReq.GetRequestStream()))
            {
                streamWriter.Write(settings.TokenQuery);
            }
            OCPLog.Main("GetAccessToken: Test5", "Debug");

            TokenResponseTemp tokenResponse = new TokenResponseTemp();
            String result = "";
            try
            {
                using (var httpResponse = httpReq.GetResponse() as HttpWebResponse)
                {
                    
                    OCPLog.Main("GetAccessToken: Test6", "Debug");

                    // If no HTTP response object is returned, the token stays empty, and both
                    // callers treat an empty token as a failure.
                    if (httpReq.HaveResponse && httpResponse != null)
                    {
                        OCPLog.Main("GetAccessToken: Test7", "Debug");

                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            OCPLog.Main("GetAccessToken: Test8", "Debug");
                            result = streamReader.ReadToEnd();
                            OCPLog.Main("GetAccessToken: Response received, length: " + result.Length, "Debug");

                            // The reply must be JSON matching TokenResponseTemp; a parse error
                            // lands in the general catch below.
                            tokenResponse = JsonConvert.DeserializeObject<TokenResponseTemp>(result);
                            OCPLog.Main("GetAccessToken: Got the token.", "Debug");
                            AccessToken = tokenResponse.AccessToken;
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // For HTTP error statuses the server's body is read and logged, then a generic
                // exception replaces the WebException. An exception thrown inside this clause is
                // not caught by the next catch clause.
                if (wex.Response != null)
					using (var errorResponse = (HttpWebResponse)wex.Response)
					using (var reader = new StreamReader(errorResponse.GetResponseStream()))
					{
						result = reader.ReadToEnd();
						OCPLog.Main(string.Format("GetAccessToken: Error get the token:\n{0}", result), "Error");
					}
                if (wex.Message != null)
                    OCPLog.Main(string.Format("GetAccessToken: WebException:\n{0}", wex.Message), "Error");

				throw new Exception("Could not get AccessToken");
			}
			catch (Exception e)
			{
				OCPLog.Main(string.Format("GetAccessToken: :\n{0}", e.Message), "Error");

                throw new Exception("Could not get AccessToken");
            }
            return AccessToken;
        }

        /// <summary>
        /// Asks the IsJobValid endpoint whether work order WO is valid and returns a checkResponse.
        /// It is valid with ServiceOrderId when the reply's ok is true, and otherwise valid false
        /// with an error message. The decision rests only on the JSON body; the HTTP status code is
        /// logged but not tested. Other exceptions, including token failures, are logged by the
        /// outer catch, and the response is returned with only the fields set so far.
        /// </summary>
        public static checkResponse callAPI_check(string WO)
        {
            string responseStatusCode = "";
            string responseDescription = "";
            String serviceOrderId = "";
            bool isOk = false;
            checkResponse checkresponse = new checkResponse();
            try
            {
                string AccessToken = "";
                if (settings.TokenActivated)
                {
                    // A token failure throws past the API call; the outer catch logs it and the
                    // checkResponse goes back as it was created.
                    AccessToken = GetAccessToken();
                    if(AccessToken == "")
                    {
                        throw new Exception("Could not get AccessToken");
                    }
                }

                try
                {
                    string endpoint = settings.IsJobValid_URL;
                    // The URL receives WO as passed in, before the WB prefix is added below, while
                    // the body and logs get the prefixed value. A caller passing 123 puts 123 in
                    // the URL and WB123 in the body.
                    endpoint = endpoint.Replace("%@01", WO);
                    if (!WO.StartsWith("WB"))
                    {
                        WO = "WB" + WO;
                    }
                    
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    OCPLog.Main(string.Format("IsJobValid: Url: {0}", endpoint), "Debug");
                    OCPLog.Main(string.Format("IsJobValid: ContentType: {0}", settings.IsJobValid_ContentType), "Debug");
                    //Add Headers
                    httpClient.DefaultRequestHeaders.Clear();
                    // Clearing the headers first keeps those of the previous call off this
                    // request. Each configured line must be name:value with exactly one colon, so
                    // a value that contains a port number, like host:8080, splits into three parts
                    // and is skipped.
                    String[] HeadersArray = settings.IsJobValid_Headers.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (String head in HeadersArray)
                    {
                        string[] headerVariabel = head.Split(':');
                        if (headerVariabel.Count() == 2)
                        {
                            var headerName = headerVariabel[0].Trim();
                            var headerValue = headerVariabel[1].Trim();
                            if (headerValue.Contains("%@AT"))
                            {
                                headerValue = headerValue.Replace("%@AT", AccessToken);
                            }

                            // User-Agent and Authorization need typed properties on HttpClient
                            // headers. Every other name goes through Add, which throws for content
                            // headers such as Content-Type; that exception is not a WebException,
                            // so the outer catch handles it.
                            if (headerName == "User-Agent")
                            {
                                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(headerValue);
                            }
                            else if (headerName == "Authorization") 
                            {
                                // With a fetched token, the configured Authorization value is
                                // ignored and the token is sent as Bearer. Without one, the
                                // configured value is sent after the word Bearer is removed, so
                                // Bearer abc and abc both become Bearer abc.
                                if (AccessToken != "")
                                {
                                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
                                }
                                else
                                {
                                    headerValue = headerValue.Replace("Bearer", "").Trim();
                                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", headerValue);
                                }
                            }                                
                            else
                                httpClient.DefaultRequestHeaders.Add(headerName, headerValue);
                        }
                    }

                    //Add body
                    var dataJson = settings.IsJobValid_Body;
                    // An empty or blank body template is posted unchanged as the request content.
                    if (dataJson.Trim() != "")
                    {
                        dataJson = dataJson.Replace("%@01", WO);
                        OCPLog.Main(string.Format("IsJobValid: JSON body:\n {0}\n", dataJson), "Debug");
                    }

                    String result = "";
                    //Make Api post
                    string allheaders = string.Join(Environment.NewLine, httpClient.DefaultRequestHeaders.Select(h => h.Key + ": " + (h.Key == "Authorization" ? "***" : string.Join(", ", h.Value))));
                    // The header dump masks Authorization with *** so the token does not reach the
                    // log.
                    OCPLog.Main(string.Format("IsJobValid: Headers:\n {0}", allheaders),"Debug");

                    // The content type is always application/json; IsJobValid_ContentType is only
                    // logged above. Setting ContentType again replaces the charset=utf-8 parameter
                    // that StringContent adds, leaving the bare media type.
                    var content = new StringContent(dataJson, Encoding.UTF8, "application/json");
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    // Blocking with GetAwaiter().GetResult() makes the calling thread wait for the
                    // reply, and exceptions surface unwrapped rather than as AggregateException.
                    using (var response = httpClient.PostAsync(endpoint, content).GetAwaiter().GetResult())
                    {
                        // The body is read whatever the status code, so an error status that
                        // carries a JSON body is judged by its ok field like any other reply.
                        result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        int statuscode = (int)response.StatusCode;
                        // Bodies longer than 100 characters are left out of the log, and only the
                        // status code is written.
                        if (result.Length > 100)
                        {
                            OCPLog.Main(string.Format("IsJobValid: Response from API:\n Code:{0}", statuscode), "Debug");
                        }
                        else
                        {
                            OCPLog.Main(string.Format("IsJobValid: Response from API:\n Code:{0}\n{1}\n", statuscode, result), "Debug");
                        }
                        try
                        {
                            var o = JObject.Parse(result);
                            if (o != null)
                            {
                                // A missing or null ok field counts as false.
                                isOk = ((bool?)o["ok"]).GetValueOrDefault();
                                if (isOk)
                                {
                                    // A missing service_order_id becomes 0, which is not empty, so
                                    // callAPI_transaction goes on to post with 0 in its URL.
                                    serviceOrderId = (string)o["service_order_id"] ?? "0";
                                    responseStatusCode = "ok=true";
                                    checkresponse.valid = true;
                                    checkresponse.ServiceOrderId = serviceOrderId;
                                }
                                else
                                {
                                    // When ok is false, the reply must carry an error object. If
                                    // it is missing or not an object, the cast or indexer throws,
                                    // and the catch below reports the exception text instead.
                                    JObject error = (JObject)o["error"];
                                    responseStatusCode = (string)error["code"] ?? "";
                                    responseDescription = (string)error["message"] ?? "";
                                    checkresponse.valid = false;
                                    checkresponse.errorMessage = responseDescription;
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            OCPLog.Main(string.Format("IsJobValid: exception [{0}]", ex.Message), "Error");
                            checkresponse.valid = false;
                            checkresponse.errorMessage = ex.Message;
                        }
                    }
                }
                catch (WebException wex)
                {
                    OCPLog.Main(string.Format("IsJobValid: WebException from API:\n {0}\n", wex.Message), "Error");
                    checkresponse.valid = false;
                    checkresponse.errorMessage = wex.Message;
                }
                // The summary is logged at Info level for both outcomes, and WO here already
                // carries the WB prefix.
                if (isOk)
                {
                    string message = "IsJobValid: WorkOrdernr[" + WO + "]";
                    message = message + " is Valid. Returned status=[" + responseStatusCode + "]";
                    if (responseDescription != "")
                    {
                        message = message + ", description=[" + responseDescription + "]";
                    }
                    message += " -> SUCCESS";
                    OCPLog.Main(message, "Info");
                }
                else
                {
                    string message = "IsJobValid: WorkOrdernr[" + WO + "]";
                    message = message + " is NOT Valid. Returned status=[" + responseStatusCode + "]";
                    if (responseDescription != "")
                    {
                        message = message + ", description=[" + responseDescription + "]";
                    }
                    message += " -> NOT VALID";
                    OCPLog.Main(message, "Info");
                }
            }
            catch (Exception e)
            {
                OCPLog.Main("IsJobValid Error: " + e.Message, "Error");
            }
            
            return checkresponse;
        }

        /// <summary>
        /// Posts the prepared JSON transaction for WO and maps the reply to exportResponse. It
        /// returns success with code OK when ok is true, the API's error code and message when ok
        /// is false, and a message alone for exceptions. Every exception in the body is caught and
        /// turned into success false.
        /// </summary>
        public static exportResponse callAPI_transaction(string WO, string json)
        {
            string responseStatusCode = "";
            string responseDescription = "";
            exportResponse result = new exportResponse();
            try
            {
                string AccessToken = "";
                if (settings.TokenActivated)
                {
                    // A token failure throws to the outer catch, which returns success false with
                    // the exception message.
                    AccessToken = GetAccessToken();
                    if (AccessToken == "")
                    {
                        throw new Exception("Could not get AccessToken");
                    }
                }

                try
                {
                    // Adding the prefix before the lookup means callAPI_check sees WB already
                    // present, so its URL, its body and this method's URL all carry the same work
                    // order.
                    if (!WO.StartsWith("WB"))
                    {
                        WO = "WB" + WO;
                    }
                   
                    String endpoint = settings.ForwardTransaction_URL;
                    // The lookup runs before this method sets its headers, because callAPI_check
                    // clears and replaces the shared HttpClient headers. With tokens enabled, the
                    // lookup fetches a second token of its own.
                    checkResponse check = callAPI_check( WO);
                    // callAPI_check assigns ServiceOrderId only when ok is true. When the id is
                    // null or empty, this returns without posting and leaves result.code unset.
                    if (String.IsNullOrEmpty(check.ServiceOrderId))
                    {
                        result.success = false;
                        result.message = string.Format("ForwardTransaction: Exception:\n Could not find service_order_id for WO [{0}]\n", WO);
                        return result;
                    }

                    // %@01 takes the prefixed work order and %@serviceOrderId takes the id from
                    // the lookup.
                    endpoint = endpoint.Replace("%@01", WO);
                    endpoint = endpoint.Replace("%@serviceOrderId", check.ServiceOrderId);

                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    OCPLog.Main(string.Format("ForwardTransaction: Url: {0}", endpoint), "Debug");
                    OCPLog.Main(string.Format("ForwardTransaction: ContentType: {0}", settings.IsJobValid_ContentType), "Debug");
                    //Add Headers
                    httpClient.DefaultRequestHeaders.Clear();
                    // Follows the header rules of callAPI_check, but reads
                    // ForwardTransaction_Headers. The Clear just above discards the headers the
                    // lookup set.
                    String[] HeadersArray = settings.ForwardTransaction_Headers.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (String head in HeadersArray)
                    {
                        string[] headerVariabel = head.Split(':');
                        if (headerVariabel.Count() == 2)
                        {
                            var headerName = headerVariabel[0].Trim();
                            var headerValue = headerVariabel[1].Trim();
                            if (headerValue.Contains("%@AT"))
                            {
                                headerValue = headerValue.Replace("%@AT", AccessToken);
                            }
                            if (headerName == "User-Agent")
                            {
                                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(headerValue);
                            }
                            else if (headerName == "Authorization")
                            {
                                if (AccessToken != "")
                                {
                                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
                                }
                                else
                                {
                                    headerValue = headerValue.Replace("Bearer", "").Trim();
                                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", headerValue);
                                }
                            }
                            else
                                httpClient.DefaultRequestHeaders.Add(headerName, headerValue);
                        }
                    }

                    String responseBody = "";
                    //Make Api post
                    string allheaders = string.Join(Environment.NewLine, httpClient.DefaultRequestHeaders.Select(h => h.Key + ": " + (h.Key == "Authorization" ? "***" : string.Join(", ", h.Value))));
                    OCPLog.Main(string.Format("ForwardTransaction: Headers:\n {0}", allheaders), "Debug");

                    // The json argument is posted as given, since ForwardTransaction has already
                    // filled its placeholders.
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    using (var response = httpClient.PostAsync(endpoint, content).GetAwaiter().GetResult())
                    {
                        responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        int statuscode = (int)response.StatusCode;
                        if (responseBody.Length > 100)
                        {
                            OCPLog.Main(string.Format("ForwardTransaction: Response from API:\n Code:{0}", statuscode), "Debug");
                        }
                        else
                        {
                            OCPLog.Main(string.Format("ForwardTransaction: Response from API:\n Code:{0}\n{1}\n", statuscode, responseBody), "Debug");
                        }
                        try
                        {
                            var o = JObject.Parse(responseBody);
                            if (o != null)
                            {
                                // The reply has the same ok/error shape as the lookup, and a
                                // missing error object ends in the catch below with success false.
                                bool isOk = ((bool?)o["ok"]).GetValueOrDefault();
                                if (isOk)
                                {
                                    responseStatusCode = "ok=true";
                                    result.success = true;
                                    result.code = "OK";
                                }
                                else
                                {
                                    JObject error = (JObject)o["error"];
                                    responseStatusCode = (string)error["code"] ?? "";
                                    responseDescription = (string)error["message"] ?? "";
                                    result.success = false;
                                    result.code = responseStatusCode;
                                    result.message = responseDescription;
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            result.success = false;
                            result.message = string.Format("ForwardTransaction: exception [{0}]", ex.Message);
                        }
                    }
                }
                catch (WebException wex)
                {
                    // HttpClient usually reports transport failures as HttpRequestException rather
                    // than WebException; those reach the outer catch, which also sets success
                    // false.
                    result.success = false;
                    result.message = string.Format("ForwardTransaction: WebException from API:\n {0}\n", wex.Message);
                }
            }
            catch (Exception e)
            {
                result.success = false;
                result.message = string.Format("ForwardTransaction: Exception:\n {0}\n", e.Message);
            }
            return result;
        }
        public static int IsJobValid(string SettingsXmlFileName, string WO, string jobno)
        {
            int returnValue = 0;
            try
            {
                //Read settings from xml file
                if (GetSettings(SettingsXmlFileName) != 1)
                {
                    return 0;
                }
                // Settings are reloaded from the file on every call, so edits to the XML take
                // effect on the next call.
                checkResponse check = callAPI_check(WO);
                if (check.valid)
                {
                    returnValue = 1;
                }
                
            }
            catch (Exception e)
            {
                OCPLog.Main("IsJobValid Error: " + e.Message, "Error");
            }
            return returnValue;
        }

        /// <summary>
        /// Entry point that builds the transaction JSON from ForwardTransaction_Body and the
        /// arguments, sends it and stores the outcome. Returns 3 when settings cannot be read, 1
        /// when the order is blocked or the post succeeds, and 0 on any other failure. Every result
        /// from callAPI_transaction, and any exception after settings load, is saved with
        /// SaveExportResultToDB. Failures also send a warning mail when OCPmail_Activated is 1.
        /// </summary>
        public static int ForwardTransaction(string SettingsXmlFileName, string TransNo, string WO, string jobno, string UserID, string UserName,
            string ReelNo, string SphereNo, string TankNo, string FluidName, string FluidPartNo, string Dvolume,
            string RVolume, string TodayDayNo, string YYYY, string YY, string mm,
            string DD, string HH, string MM, string SS)
        {
            int ReturnValue = 0;
            string responseStatusCode = "";
            string responseDescription = "";
            try
            {
                //Read settings from xml file
                if (GetSettings(SettingsXmlFileName) != 1)
                {
                    return 3;
                }
                // A non-empty BlockOrder matches either the bare work order or the work order and
                // job joined by a dot; with WO 123 and jobno 4, both 123 and 123.4 match. A
                // matching order returns 1 without any API call or database record.
                if (settings.ForwardTransaction_BlockOrder != "")
                {
                    if (WO == settings.ForwardTransaction_BlockOrder || WO + "." + jobno == settings.ForwardTransaction_BlockOrder)
                    {
                        OCPLog.Main("ForwardTransaction: WO["+WO+"] matched the settings for ForwardTransaction_BlockOrder. No transaction will be sent to connected DMS", "Warning");
                        return 1;
                    }
                }
                string UserID2 = "";
                // A UserID of a_b is split so that %@03 gets a and %@33 gets b, and anything after
                // a second underscore is dropped. The shortened UserID is also what the logs and
                // the mail show.
                if (UserID != null && UserID.Contains("_"))
                {
                    string[] strsplit = UserID.Split('_');
                    UserID = strsplit[0];
                    UserID2 = strsplit[1];
                }
                
                string bodyJson = settings.ForwardTransaction_Body;
                // Placeholders are plain text replacements applied in this order. The numbered
                // ones are distinct four-character tokens, so %@01 does not touch %@10. A null
                // argument removes its placeholder, because String.Replace treats a null
                // replacement as empty.
                bodyJson = bodyJson.Replace("%@01", TransNo);
                bodyJson = bodyJson.Replace("%@02", SphereNo);
                bodyJson = bodyJson.Replace("%@03", UserID);
                bodyJson = bodyJson.Replace("%@33", UserID2);
                bodyJson = bodyJson.Replace("%@04", UserName);
                bodyJson = bodyJson.Replace("%@05", ReelNo);
                bodyJson = bodyJson.Replace("%@06", TankNo);
                bodyJson = bodyJson.Replace("%@07", WO);
                // %@08 gets RVolume unchanged. The scaled forms below are filled only when the
                // value parses as a number in invariant format; otherwise their placeholders stay
                // in the body.
                bodyJson = bodyJson.Replace("%@08", RVolume);
                if (checkIfDeimalCultureConvert(RVolume))
                {
                    if (bodyJson.Contains("%@D8"))
                    {
                        // %@D8, %@C8 and %@K8 give the volume times 10, 100 and 1000 without
                        // rounding. For RVolume 12.345, %@D8 becomes 123.450, because decimal
                        // multiplication keeps the three decimals.
                        bodyJson = bodyJson.Replace("%@D8", GetDecimalString(RVolume, -1, 10));
                    }
                    if (bodyJson.Contains("%@C8"))
                    {
                        bodyJson = bodyJson.Replace("%@C8", GetDecimalString(RVolume, -1, 100));
                    }
                    if (bodyJson.Contains("%@K8"))
                    {
                        bodyJson = bodyJson.Replace("%@K8", GetDecimalString(RVolume, -1, 1000));
                    }
                    if (bodyJson.Contains("%@8d"))
                    {
                        // %@8d is followed by one digit that sets the number of decimals: %@8d2
                        // with RVolume 12.345 gives 12.34, since Math.Round rounds halves to even.
                        // Only the first occurrence sets the digit, but Replace swaps every copy
                        // of that exact five-character token. A %@8d at the very end with no digit
                        // after it makes Substring throw.
                        string placeholder = bodyJson.Substring(bodyJson.IndexOf("%@8d"), 5);
                        if (!IsNumeric(placeholder.Substring(4, 1)))
                        {
                            throw new Exception("Volume parameter have wrong format [" + placeholder + "] character after %@8d must be numeric, it shows number of decimals to use.");
                        }
                        int numberofDec = Convert.ToInt32(placeholder.Substring(4, 1));
                        bodyJson = bodyJson.Replace(placeholder, GetDecimalString(RVolume, numberofDec, 0));
                    }
                }
                if (checkIfDeimalCultureConvert(Dvolume))
                {
                    // Unlike %@08, %@09 is filled only when Dvolume parses, so an unparseable
                    // Dvolume leaves %@09 and its scaled forms unreplaced.
                    bodyJson = bodyJson.Replace("%@09", Dvolume);
                    if(bodyJson.Contains("%@D9"))
                    {
                        bodyJson = bodyJson.Replace("%@D9", GetDecimalString(Dvolume, -1, 10));
                    }
                    if (bodyJson.Contains("%@C9"))
                    {
                        bodyJson = bodyJson.Replace("%@C9", GetDecimalString(Dvolume, -1, 100));
                    }
                    if (bodyJson.Contains("%@K9"))
                    {
                        bodyJson = bodyJson.Replace("%@K9", GetDecimalString(Dvolume, -1, 1000));
                    }
                    if (bodyJson.Contains("%@9d"))
                    {
                        string placeholder = bodyJson.Substring(bodyJson.IndexOf("%@9d"),5);
                        if (!IsNumeric(placeholder.Substring(4, 1)))
                        {
                            throw new Exception("Volume parameter have wrong format [" + placeholder + "] character after %@9d must be numeric, it shows number of decimals to use.");
                        }
                        int numberofDec = Convert.ToInt32(placeholder.Substring(4, 1));
                        bodyJson = bodyJson.Replace(placeholder, GetDecimalString(Dvolume, numberofDec, 0));
                    }
                }

                // Date and time parts are inserted as given; mm is the month and MM the minute.
                bodyJson = bodyJson.Replace("%@10", YYYY);
                bodyJson = bodyJson.Replace("%@11", YY);
                bodyJson = bodyJson.Replace("%@12", mm);
                bodyJson = bodyJson.Replace("%@13", DD);
                bodyJson = bodyJson.Replace("%@14", HH);
                bodyJson = bodyJson.Replace("%@15", MM);
                bodyJson = bodyJson.Replace("%@16", SS);
                // %@ud is the Unix time in seconds of the given parts, read as local time on this
                // machine. ParseExact with yyyy-MM-dd HH:mm:ss needs two-digit month, day, hour,
                // minute and second, so a month of 3 instead of 03 throws and the transaction
                // returns 0.
                if (bodyJson.Contains("%@ud"))
                {
                    string dates = YYYY + "-" + mm + "-" + DD + " " + HH + ":" + MM + ":" + SS;
                    string format = "yyyy-MM-dd HH:mm:ss";
                    var localTime = new DateTimeOffset(DateTime.ParseExact(dates, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal));
                    long unixTime = localTime.ToUnixTimeSeconds();
                    bodyJson = bodyJson.Replace("%@ud", unixTime.ToString());
                }
                bodyJson = bodyJson.Replace("%@17", jobno);
                bodyJson = bodyJson.Replace("%@21", FluidName);
                // FluidPartNo 123.45 with %@24 in the body gives %@24 = 123 and %@23 = 45, and
                // parts after a second dot are dropped. Without a dot, or without %@24 in the
                // body, %@23 receives the whole part number.
                if (FluidPartNo.Contains(".") && bodyJson.Contains("%@24"))
                {
                    string[] items = FluidPartNo.Split('.');
                    bodyJson = bodyJson.Replace("%@24", items[0]);
                    bodyJson = bodyJson.Replace("%@23", items[1]);
                }
                else
                {
                    bodyJson = bodyJson.Replace("%@23", FluidPartNo);
                }
                bodyJson = bodyJson.Replace("%@td", TodayDayNo);
                
                OCPLog.Main(string.Format("ForwardTransaction: JSON body:\n {0}\n", bodyJson), "Debug");

                // callAPI_transaction catches its own exceptions, so failures arrive here as
                // success false rather than as exceptions.
                exportResponse exportresponse = callAPI_transaction( WO, bodyJson);

                if (!exportresponse.success)
                {
                    ReturnValue = 0;
                    // The failed result is stored with a null code saved as empty and is then
                    // mailed. The log line includes employeeNumber only when UserID is not NA.
                    SaveExportResultToDB(TransNo, exportresponse.code ?? "", exportresponse.message, ReturnValue);
                    if (settings.OCPmail_Activated == "1")
                    {
                        SendMail(WO, jobno, UserID, UserName, ReelNo, SphereNo, TankNo, FluidName, FluidPartNo, Dvolume,
                            RVolume, TodayDayNo, YYYY, YY, mm, DD, HH, MM, SS, exportresponse.code, exportresponse.message);
                    }
                    
                    String message = "ForwardTransaction: Transactionnr[" + TransNo + "] WorkOrdernr[" + WO + "]";
                    if(UserID != "NA")
                    {
                        message = message + " employeeNumber[" + UserID + "]";
                    }
                    message = message + " Rest API returned status=[" + exportresponse.code + "]";
                    if (exportresponse.message != null && exportresponse.message != "")
                    {
                        message = message + ", description=[" + exportresponse.message + "]";
                    }
                    message += " -> FAILED";
                    OCPLog.Main(message, "Error");
                    return 0;
                }
                else
                {
                    String message = "ForwardTransaction: Transactionnr[" + TransNo + "] WorkOrdernr[" + WO + "]";
                    if (UserID != "NA")
                    {
                        message = message + " employeeNumber[" + UserID + "]";
                    }
                    message = message + " Rest API returned status=[" + exportresponse.code + "]";
                    if (exportresponse.message != null && exportresponse.message != "")
                    {
                        message = message + ", description=[" + exportresponse.message + "]";
                    }
                    message += " -> SUCCESS";
                    OCPLog.Main(message, "Info");
                    ReturnValue = 1;
                    // On success, a null API message is stored as an empty description.
                    responseDescription = exportresponse.message ?? "";
                    SaveExportResultToDB(TransNo, exportresponse.code, responseDescription, ReturnValue);
                }
            }
            catch (Exception e)
            {
                // Exceptions from filling placeholders or parsing the date end here.
                // responseStatusCode is still empty at this point, so the record and the mail
                // carry only the exception message.
                ReturnValue = 0;
                responseDescription = e.Message;
                OCPLog.Main("ForwardTransaction Error: " + e.Message, "Error");
                SaveExportResultToDB(TransNo, responseStatusCode, responseDescription, ReturnValue);
                if (settings.OCPmail_Activated == "1")
                {
                    SendMail(WO, jobno, UserID, UserName, ReelNo, SphereNo, TankNo, FluidName, FluidPartNo, Dvolume,
                        RVolume, TodayDayNo, YYYY, YY, mm, DD, HH, MM, SS, responseStatusCode, responseDescription);
                }
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Joins key=value pairs with &amp;, URL-encoding each key and each value wrapped in double
        /// quotes, so a value abc is sent as %22abc%22.
        /// </summary>
        private static string ToFormUrlEncoded(Dictionary<string, string> dict)
        {
            var items = new List<string>();

            foreach (var kvp in dict)
            {
                string value = '"' + kvp.Value + '"';
                items.Add(WebUtility.UrlEncode(kvp.Key) + "=" + WebUtility.UrlEncode(value));
            }

            return string.Join("&", items);
        }

        /// <summary>
        /// Stores one outcome row through OilDbHandler. Errors from the save call are logged and
        /// swallowed, so they do not change the transaction result. Errors from creating the
        /// handler or from SetConString happen outside the try and reach the caller.
        /// </summary>
        private static void SaveExportResultToDB(string TransactionId, string resultStatus, string resultMessage, int Success)
        {
            OilDbHandler odb = new OilDbHandler();
            odb.SetConString();
            try
            {
                odb.SaveExportResultToDatabase(TransactionId, resultStatus, resultMessage, Success);
            } catch (Exception e)
            {
                OCPLog.Main("SaveExportResultToDB Error: " + e.Message, "Error");
            }
        }

        /// <summary>
        /// Returns true when result equals OkStatus, or one of its comma-separated items, ignoring
        /// case and the spaces around items. An empty or null OkStatus always gives false. With
        /// OkStatus 200, 201, a result of 201 matches.
        /// </summary>
        private static bool SplitAndCheckStatus(String result, String OkStatus)
        {
            if (string.IsNullOrEmpty(OkStatus))
            {
                return false;
            }
            if (!OkStatus.Contains(","))
            {
                if (result.ToUpper() == OkStatus.ToUpper())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }


            String[] items = OkStatus.Split(',');
            foreach (String w in items)
            {
                if (w.Trim().ToUpper() == result.ToUpper())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts what int.TryParse accepts with default styles, such as -5 or 7 with surrounding
        /// spaces. Decimals and values beyond the Int32 range fail.
        /// </summary>
        private static bool IsNumeric(string s)
        {
            int n = 0;
            return int.TryParse(s, out n);
        }

        /// <summary>
        /// Turns a stored value back into text by reversing the whole string and reading each pair
        /// of hex digits as one character code; 1434 reverses to 4341 and yields CA. An odd length
        /// or a non-hex pair throws inside, prints the message to the console and returns an empty
        /// string.
        /// </summary>
        public static string FromAscciReverse(string hexString)
        {
            try
            {
                hexString = Reverse(hexString);
                string ascii = string.Empty;
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    char character = Convert.ToChar(Convert.ToUInt32(hexString.Substring(i, 2), 16));
                    ascii += character;
                }
                return ascii;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return string.Empty;
        }

        /// <summary>
        /// Reverses the string one UTF-16 code unit at a time.
        /// </summary>
        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Non-numeric input gives 0 instead of throwing.
        /// </summary>
        private static int GetInt(string s)
        {
            if (IsNumeric(s))
            {
                return Convert.ToInt32(s);
            }
            return 0;
        }

        /// <summary>
        /// Builds and sends a high-priority warning mail from the OCPmail_ settings, with subject
        /// and body templates filled by ReplaceMailParams. Any failure, from a malformed address to
        /// an SMTP error, is logged and swallowed, so the transaction result is unaffected.
        /// </summary>
        private static void SendMail(string WO, string jobno, string UserID, string UserName,
            string ReelNo, string SphereNo, string TankNo, string FluidName, string FluidPartNo, string Dvolume,
            string RVolume, string TodayDayNo, string YYYY, string YY, string mm,
            string DD, string HH, string MM, string SS, string ResponseStatusCode, string ResponseDescription)
        {
            try
            {
                SmtpClient smtpClient = new SmtpClient(settings.OCPmail_SMTPserver);
                // Only the exact string 1 turns on SSL, and the same rule applies to
                // DefaultCredentials below.
                if (settings.OCPmail_EnableSsl.ToString() == "1")
                {
                    smtpClient.EnableSsl = true;
                }
                else
                {
                    smtpClient.EnableSsl = false;
                }
                // A non-numeric port becomes 0, which SmtpClient.Port rejects with an exception
                // that ends in the catch below.
                smtpClient.Port = GetInt(settings.OCPmail_SmtpPort);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (settings.OCPmail_DefaultCredentials != "1")
                {
                    smtpClient.UseDefaultCredentials = false;
                    // The password setting uses the same reversed-hex form as Password custom
                    // parameters and is decoded here.
                    smtpClient.Credentials = new NetworkCredential(settings.OCPmail_User, FromAscciReverse(settings.OCPmail_Password));
                }
                else
                {
                    smtpClient.UseDefaultCredentials = true;
                }
                // The timeout is in milliseconds, so Send waits up to 200 seconds.
                smtpClient.Timeout = 200000;
                MailMessage mailMessage = new MailMessage();
                ContentType mimeType = new ContentType("text/html");

                string body = ReplaceMailParams(settings.OCPmail_Message, WO, jobno, UserID, UserName,
                     ReelNo, SphereNo, TankNo, FluidName, FluidPartNo, Dvolume,
                     RVolume, TodayDayNo, YYYY, YY, mm,
                     DD, HH, MM, SS, ResponseStatusCode, ResponseDescription);

                mailMessage.BodyEncoding = Encoding.Default;
                // Several recipients are separated by commas and trimmed; a single address is
                // added as it is.
                if (!settings.OCPmail_ToAddress.Contains(","))
                {
                    mailMessage.To.Add(settings.OCPmail_ToAddress);
                }
                else
                {
                    String[] address = settings.OCPmail_ToAddress.Split(',');
                    foreach (String a in address)
                    {
                        mailMessage.To.Add(a.Trim());
                    }
                }
                MailAddress from = new MailAddress(settings.OCPmail_FromAddress);
                mailMessage.From = from;
                mailMessage.Priority = MailPriority.High;
                mailMessage.Subject = ReplaceMailParams(settings.OCPmail_Subject, WO, jobno, UserID, UserName,
                     ReelNo, SphereNo, TankNo, FluidName, FluidPartNo, Dvolume,
                     RVolume, TodayDayNo, YYYY, YY, mm,
                     DD, HH, MM, SS, ResponseStatusCode, ResponseDescription);
                mailMessage.Body = body;
                OCPLog.Main("SendEmail: Body: " + mailMessage.Body, "Debug");
                using (smtpClient)
                using (mailMessage)
                {
                    smtpClient.Send(mailMessage);
                }
                OCPLog.Main("SendEmail: Warning mail was sucessfully sent to "+ settings.OCPmail_ToAddress, "Info");
            }
            catch (Exception e)
            {
                OCPLog.Main("SendMail: Error: " + e.Message, "Error");
            }
        }
        private static string ReplaceMailParams(string text, string WO, string jobno, string UserID, string UserName,
            string ReelNo, string SphereNo, string TankNo, string FluidName, string FluidPartNo, string Dvolume,
            string RVolume, string TodayDayNo, string YYYY, string YY, string mm,
            string DD, string HH, string MM, string SS, string ResponseStatusCode, string ResponseDescription)
        {
            text = text.Replace("%@01", WO);
            text = text.Replace("%@02", jobno);
            text = text.Replace("%@03", UserID);
            text = text.Replace("%@04", UserName);
            text = text.Replace("%@05", ReelNo);
            text = text.Replace("%@06", TankNo);
            text = text.Replace("%@07", RVolume);
            text = text.Replace("%@08", Dvolume);
            text = text.Replace("%@09", YYYY);
            text = text.Replace("%@10", YY);
            text = text.Replace("%@11", mm);
            text = text.Replace("%@12", DD);
            text = text.Replace("%@13", HH);
            text = text.Replace("%@14", MM);
            text = text.Replace("%@15", SS);

            // After an exception, %@16 becomes empty, and a null code from callAPI_transaction
            // also removes the placeholder.
            text = text.Replace("%@16", ResponseStatusCode);
            text = text.Replace("%@17", ResponseDescription);
            text = text.Replace("%@18", FluidPartNo);
            text = text.Replace("%@19", FluidName);


            return text;
        }

        /// <summary>
        /// Converts a volume string to decimal, optionally multiplies and rounds it, and returns it
        /// with a dot as the decimal separator whatever the current culture. A multiplyWith of 0
        /// means no scaling, and a numberOfDecmals of -1 means no rounding.
        /// </summary>
        private static string GetDecimalString(string decimalIn, int numberOfDecmals, int multiplyWith)
        {
            char separator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            decimal decOut;
            // In comma-decimal cultures, a dot in the input is changed to a comma before
            // Convert.ToDecimal parses with the current culture, so 12.5 reads as twelve and a
            // half either way.
            if (separator == ',')
            {
                decOut = Convert.ToDecimal(decimalIn.Replace(".", ","));
            }
            else
            {
                decOut = Convert.ToDecimal(decimalIn);
            }
            if(multiplyWith != 0)
            {
                decOut = decOut * multiplyWith;
            }
            if (numberOfDecmals > -1)
            {
                decOut = Math.Round(decOut, numberOfDecmals);
            }
            // decimal.ToString keeps the trailing zeros of the scale, so 12.30 stays 12.30, and
            // the comma is turned back into a dot for the JSON.
            String result = decOut.ToString();
            if(separator == ',')
            {
                result = result.Replace(",", ".");
            }
            return result;
        }

        /// <summary>
        /// Gates the scaled volume placeholders. Returns true when the text parses as a double
        /// under the invariant culture with any number style, such as 12.5, -3 or 1,200.5.
        /// GetDecimalString later parses the value again under the current culture.
        /// </summary>
        private static bool checkIfDeimalCultureConvert(string decToCheck)
        {
            double dummyout;

            return double.TryParse(decToCheck, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out dummyout);
        }
    }
}
