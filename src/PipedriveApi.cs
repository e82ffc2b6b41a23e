/*
 * Pages through a Pipedrive list endpoint and hands its records out in portions of the caller's
 * size, and also fetches an endpoint's field definitions. SetEndpoint resets the paging state and
 * must run before ReadNextDataFromEndpoint. That method keeps downloading pages of 500 records
 * into a shared buffer until the requested portion is covered or a short page ends the download,
 * then removes and returns the front of the buffer. Both request helpers build an https URL from
 * the configured domain, append the API token, unwrap the "data" member of a successful JSON reply
 * and turn failures into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    // Api documentation https://developers.pipedrive.com/v1/#!/Organizations
    class PipedriveApi : LogBase
    {
        /// <summary>
        /// Joined in front of every request path, e.g. "organizations" becomes "v1/organizations"
        /// on the configured domain.
        /// </summary>
        private const string constApiPath = "v1/";
        /// <summary>
        /// Checked once in the constructor; every request reads Url and ApiToken from it.
        /// </summary>
        private readonly PipedriveApiSettings settings;

        /// <summary>
        /// Set by SetEndpoint; apiGetList reads its ApiFieldSelector on each page request.
        /// </summary>
        private PipedriveEndpoint endpoint;
        /// <summary>
        /// Sent as the limit of each page and compared with each reply's size: a page shorter than
        /// this ends the download.
        /// </summary>
        private const int constApiPageLimit = 500;

        /// <summary>
        /// Records downloaded but not yet handed out. SetEndpoint creates it, so reading before
        /// SetEndpoint throws a NullReferenceException.
        /// </summary>
        private List<JToken> unprocessedData;
        /// <summary>
        /// Running count of records received in array replies since the last SetEndpoint.
        /// </summary>
        private int progress;
        /// <summary>
        /// Offset of the next page to request; it grows by 500 after each full page.
        /// </summary>
        private int start;
        /// <summary>
        /// True once no further page will be requested: after a short page or after a reply that is
        /// not an array.
        /// </summary>
        private bool finishedDownloading;
        /// <summary>
        /// True once the buffer has been emptied after downloading finished;
        /// IsFinishedReadingEndpoint returns it.
        /// </summary>
        private bool finishedReading;

        /// <summary>
        /// Only a null token is rejected, so an empty token passes. The Url must be non-empty but
        /// is not parsed until the first request.
        /// </summary>
        public PipedriveApi(PipedriveApiSettings Settings)
        {
            settings = Settings;

            if (settings == null)
            {
                throw new ArgumentException("Invalid Pipedrive connector settings.");
            }
            if (String.IsNullOrEmpty(settings.Url))
            {
                // Can't do any default guess work here as the customer url will determine the used API URL.
                throw new ArgumentException("Please provide a valid Pipedrive domain URL e.g. https://yourdomain.pipedrive.com/");
            }
            if (settings.ApiToken == null)
            {
                throw new ArgumentException("Provide a valid Pipedrive API token.");
            }
        }

        /// <summary>
        /// Returns a list the supported API endpoints
        /// This is currently hard coded but can be "automated".
        /// </summary>
        public static IEnumerable<PipedriveEndpoint> Endpoints()
        {
            return new List<PipedriveEndpoint>()
            {
                new PipedriveEndpoint{ Name="Organizations", ApiRequest="organizations", ApiFieldsRequest="organizationFields" },
                new PipedriveEndpoint{ Name="People", ApiRequest="persons", ApiFieldsRequest="personFields" }
            };
        }
        /// <summary>
        /// Requests the field-definition path, e.g. "organizationFields", in one unpaged call and
        /// returns its "data" token. It does not touch the paging state, so it can run before
        /// SetEndpoint.
        /// </summary>
        public JToken GetEndpointFields(PipedriveEndpoint Endpoint) { return apiGetFields(Endpoint.ApiFieldsRequest); }
        /// <summary>
        /// Resets all paging state, so the same instance can read another endpoint, or the same one
        /// again, from its first record.
        /// </summary>
        public void SetEndpoint(PipedriveEndpoint Endpoint)
        {
            endpoint = Endpoint;
            start = 0;
            progress = 0;
            finishedDownloading = false;
            finishedReading = false;
            // Prepare the waiting data list
            unprocessedData = new List<JToken>();
        }
        public bool IsFinishedReadingEndpoint()
        {
            return finishedReading;
        }
        /// <summary>
        /// Returns up to Portion records. Example with Portion 200: the first call downloads a full
        /// page of 500 and returns 200, leaving 300. The second call downloads nothing and returns
        /// 200. The third call has 100 left, fetches the next page and gets 120, which is short, so
        /// downloading ends; it returns 200 of the 220. The fourth call returns the last 20 and
        /// marks reading finished.
        /// </summary>
        public IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            // If a request throws, the exception leaves this loop before newData is added, so
            // start and the buffer keep their earlier values.
            while (unprocessedData.Count < Portion && !finishedDownloading)
            {
                var newData = new List<JToken>();

                // Each pass requests one page, starting at the current offset.
                JToken response = apiGetList(endpoint.ApiRequest, start);
                if (response != null)
                {
                    switch (response.Type)
                    {
                        case JTokenType.Array:
                            // A JArray enumerates its elements, so each record becomes one buffer
                            // entry.
                            newData.AddRange(response);
                            progress = progress + response.Count();
                            break;
                        // A reply that is not an array adds nothing and ends the download; records
                        // already in the buffer are still handed out.
                        default:
                            fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                            finishedDownloading = true;
                            break;
                    }
                }

                // Pipedrive will always fill up the reply until the page limit.
                if (newData.Count() < constApiPageLimit)
                {
                    // No more data will be coming in.
                    finishedDownloading = true;
                }
                else
                {
                    // The offset only advances after a full page, so it always equals the number
                    // of records downloaded.
                    start = start + constApiPageLimit;
                }
                unprocessedData.AddRange(newData);
            }

            // Deliver Portion records, or all remaining ones when no more than Portion are
            // buffered.
            var datafetch = unprocessedData.Count();
            var fetch = Portion;
            // Equal counts also take this branch, so a final portion that exactly empties the
            // buffer already sets finishedReading.
            if (datafetch <= Portion)
            {
                // Only deliver the available records
                fetch = datafetch;

                // No more data available ? data has been fetched 
                if (finishedDownloading) { finishedReading = true; }
            }

            // Fetch the selected part of the unprocessed data.
            var data = unprocessedData.GetRange(0, fetch);

            // Get it out of the unprocessed data. Its delivered already
            unprocessedData.RemoveRange(0, fetch);

            // GetRange returns a new list, so later changes to the buffer do not alter what was
            // returned.
            return data;
        }

        private JToken apiGetFields(string ApiRequestFields)
        {
            try
            {
                UriBuilder builder = httpsUriBuilder(settings.Url);
                builder.Path = Path.Combine(constApiPath, ApiRequestFields);
                // Parsing the existing query keeps any parameters already in the configured URL.
                // The token is added to them, and the collection's ToString URL-encodes the
                // result.
                var query = HttpUtility.ParseQueryString(builder.Query);
                // api_token is required for each and every request (see https://developers.pipedrive.com/v1/#!/Fields/getOrganizationFields)
                query["api_token"] = settings.ApiToken;
                builder.Query = query.ToString();

                HttpWebRequest httpWebRequest = jsonWebRequest(builder.Uri);
                httpWebRequest.Method = "GET";

                // GetResponse throws a WebException for error status codes; the catch below turns
                // it into an InvalidOperationException that carries the reply body.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string responseText = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, String.Format("Response from json API: \"{0}\"", responseText));

                    // A successful reply has the form {"success": true, "data": ...}; any other
                    // shape ends in one of the exceptions below.
                    var response = JToken.Parse(responseText);
                    if (response != null)
                    {
                        // See https://developers.pipedrive.com/v1/#!/Organizations/getOrganizations
                        if (response.Value<bool>("success"))
                        {
                            var data = response["data"];
                            if (data != null)
                            {
                                return data;
                            }
                            else
                            {
                                throw new InvalidOperationException(String.Format("API response success but doesn't contain data: \"{0}\"", responseText));
                            }
                        }
                        else
                        {
                            // Can not be bothered to check error property, there will always be a non null error object.
                            if (response["error"] != null)
                            {
                                throw new InvalidOperationException(String.Format("API response returned an error: \"{0}\"", responseText));
                            }
                            else
                            {
                                throw new InvalidOperationException(String.Format("API response returned an error without errormessage", responseText));
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("Unexpected API Response: \"{0}\"", responseText));

                    }
                }

            }
            catch (WebException webException)
            {

                fireLog(DatasourceLogLevel.Error, String.Format("API request failed with message: {0}", webException.Message));
                // Response is null when no reply arrived, for example on a connection failure;
                // otherwise its body is logged and put into the thrown message.
                HttpWebResponse webresponse = (HttpWebResponse)webException.Response;
                if (webresponse != null)
                {
                    using (var streamReader = new StreamReader(webresponse.GetResponseStream()))
                    {
                        string responseText = streamReader.ReadToEnd();
                        fireLog(DatasourceLogLevel.Error, String.Format("WebException with response from json API: \"{0}\"", responseText));
                        throw new InvalidOperationException(String.Format("API request failed : \"{0}\"", responseText));
                    }
                }
                else
                {
                    throw new InvalidOperationException(String.Format("API request failed with message: {0}", webException.Message));
                }
            }
            catch (Exception exception)
            {
                // Any other exception, including the InvalidOperationExceptions thrown in the try
                // block, is wrapped again here and keeps only its message, so callers see one
                // exception type.
                throw new InvalidOperationException(String.Format("API Request failed with exception: {0}", exception.Message));
            }
        }

        /// <summary>
        /// Handles the request and reply the same way as apiGetFields, and adds the endpoint's
        /// field selector and the start and limit paging parameters.
        /// </summary>
        private JToken apiGetList(string ApiRequest, int Start)
        {
            try
            {
                UriBuilder builder = httpsUriBuilder(settings.Url);
                builder.Path = Path.Combine(constApiPath, ApiRequest);

                // Example: the selector {"id","name","phone"} turns the path "v1/persons" into
                // "v1/persons:(id,name,phone)". A null or empty selector leaves the path
                // unchanged.
                if (endpoint.ApiFieldSelector != null && endpoint.ApiFieldSelector.Count() > 0)
                {
                    // Apply Field selectors for better performance and reduction of returned data
                    builder.Path = builder.Path + String.Format(":({0})", String.Join(",", endpoint.ApiFieldSelector));
                }

                var query = HttpUtility.ParseQueryString(builder.Query);
                query["api_token"] = settings.ApiToken;


                // paging specific selectors
                query["start"] = Start.ToString();
                // Example: Start 500 with this limit requests the records from offset 500 up to
                // 999.
                query["limit"] = constApiPageLimit.ToString();
                builder.Query = query.ToString();

                HttpWebRequest httpWebRequest = jsonWebRequest(builder.Uri);
                httpWebRequest.Method = "GET";

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string responseText = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, String.Format("Response from json API: \"{0}\"", responseText));

                    var response = JToken.Parse(responseText);
                    if (response != null)
                    {
                        // See https://developers.pipedrive.com/v1/#!/Organizations/getOrganizations
                        if (response.Value<bool>("success"))
                        {
                            var data = response["data"];
                            if (data != null)
                            {
                                return data;
                            }
                            else
                            {
                                throw new InvalidOperationException(String.Format("API response success but doesn't contain data: \"{0}\"", responseText));
                            }
                        }
                        else
                        {
                            // Can not be bothered to check error property, there will always be a non null error object.
                            if (response["error"] != null)
                            {
                                throw new InvalidOperationException(String.Format("API response returned an error: \"{0}\"", responseText));
                            }
                            else
                            {
                                throw new InvalidOperationException(String.Format("API response returned an error without errormessage", responseText));
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("Unexpected API Response: \"{0}\"", responseText));

                    }
                }

            }
            catch (WebException webException)
            {

                fireLog(DatasourceLogLevel.Error, String.Format("API request failed with message: {0}", webException.Message));
                HttpWebResponse webresponse = (HttpWebResponse)webException.Response;
                if (webresponse != null)
                {
                    using (var streamReader = new StreamReader(webresponse.GetResponseStream()))
                    {
                        string responseText = streamReader.ReadToEnd();
                        fireLog(DatasourceLogLevel.Error, String.Format("WebException with response from json API: \"{0}\"", responseText));
                        throw new InvalidOperationException(String.Format("API request failed : \"{0}\"", responseText));
                    }
                }
                else
                {
                    throw new InvalidOperationException(String.Format("API request failed with message: {0}", webException.Message));
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(String.Format("API Request failed with exception: {0}", exception.Message));
            }
        }

        private UriBuilder httpsUriBuilder(string Url)
        {
            // The configured URL's scheme is replaced so requests always use https, even if http
            // was given; the given scheme's default port becomes the https default.
            var uri = new UriBuilder(Url).Uri;
            return new UriBuilder(Url)
            {
                // Force https
                Scheme = "https",
                Port = uri.IsDefaultPort ? -1 : uri.Port
            };
        }
        /// <summary>
        /// Both headers ask for JSON. No body is written, because callers only send GET requests.
        /// </summary>
        private HttpWebRequest jsonWebRequest(Uri Uri)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(Uri);
            webRequest.Accept = "application/json ";
            webRequest.ContentType = "application/json ";
            return webRequest;
        }
    }
}
