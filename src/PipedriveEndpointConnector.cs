using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    /// <summary>
    /// Reads one endpoint at a time: InitializeEndpoint must run before the read calls, and it also
    /// fills the custom phone field map used while reading.
    /// </summary>
    class PipedriveEndpointConnector : EndpointConnectorBase
    {
        private PipedriveApi api;
        private PipedriveApiSettings settings;
        private PipedriveEndpoint endpoint;

        public PipedriveEndpointConnector(PipedriveApiSettings Settings)
        {
            settings = Settings;

            api = new PipedriveApi(Settings);
        }

        public override IEnumerable<object> Endpoints()
        {
            return PipedriveApi.Endpoints();
        }
        /// <summary>
        /// The endpoint must be a PipedriveEndpoint; any other object gives null here and the next
        /// line throws.
        /// </summary>
        public override void InitializeEndpoint(object Endpoint)
        {
            endpoint = Endpoint as PipedriveEndpoint;
            customFields = null;

           if (endpoint.ApiFieldSelector == null)
            {
                // Only when no selector was set up front; this is also the only place customFields
                // gets filled, so a preset selector or a failed field lookup means no custom phone
                // fields are added.
                endpoint.ApiFieldSelector = autoSelectFieldsForEndpoint(endpoint, api.GetEndpointFields(endpoint));
            }
            api.SetEndpoint(endpoint);
        }
        public override bool IsFinishedReadingEndpoint()
        {
            return api.IsFinishedReadingEndpoint();
        }
        public override IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            // Runs after InitializeEndpoint, so customFields reflects the fields of the current
            // endpoint.
            var responseData = api.ReadNextDataFromEndpoint(Portion);

            // Check if user selected any custom Phone Numbers.
            if (customFields != null && customFields.Count() > 0)
            {
                responseData = addCustomFieldsAsPhoneNumber(responseData);
            }

            return responseData;
        }

        /// <summary>
        /// Pipedrive Datasource needs custom phonenumbers to be handled as normal phone numbers
        /// this way we track the original Datasource field name in the token.
        /// The datastream supports anything in the API response "as is", so this extra field becomes "bravalor-custom"
        /// The datasource then goes trough each phonenumber result and checks the tracking field, reformatting them as proper results.
        /// </summary>
        private Dictionary<string, string> customFields;
        /// <summary>
        /// Adds a "bravalor-custom" object to each entity, keyed by the field's display name with
        /// the raw field value, e.g. key "abc123" named "Mobile" becomes {"Mobile": "+31..."}.
        /// Entities are changed in place and the same sequence is returned.
        /// </summary>
        private IEnumerable<JToken> addCustomFieldsAsPhoneNumber(IEnumerable<JToken> data)
        {
            foreach (var entity in data)
            {
                var customPhoneFields = new JObject();
                foreach (var customField in customFields)
                {
                    var customPhoneField = entity[customField.Key];
                    if (customPhoneField != null)
                    {
                        // Two custom fields with the same display name would make Add throw.
                        customPhoneFields.Add(customField.Value, customPhoneField);
                    }
                }
                // Set even when empty, so the datasource always finds the property on entities
                // from this path.
                entity["bravalor-custom"] = customPhoneFields;
            }

            return data;
        }

        /// <summary>
        /// Builds the field selector from the endpoint's field definitions: id, name and every
        /// phone-typed field. Returns null on any failure, which makes the request fall back to the
        /// API's default fields.
        /// </summary>
        private string[] autoSelectFieldsForEndpoint(PipedriveEndpoint Endpoint, JToken Fields)
        {
            try
            {
                // Determine data 
                var fields = new List<string>();
                switch (Fields.Type)
                {
                    case JTokenType.Array:
                        // Default selector is always required on update and create.
                        fields.Add("id");
                        fields.Add("name");

                        // Determine Phone numbers.
                        var phoneProperties = from f in Fields
                                                       where f["field_type"].Value<string>() == "phone"
                                                       select f["key"].Value<string>();

                        // Custom phone fields are the phone-typed ones other than the standard
                        // "phone" key; duplicate keys would throw in ToDictionary and end in the
                        // null fallback.
                        customFields = (from f in Fields
                                        where f["field_type"].Value<string>() == "phone" && f["key"].Value<string>() != "phone"
                                        select f).ToDictionary(p => p["key"].Value<string>(), p => p["name"].Value<string>());

                        // The standard "phone" key is included here too, so the selector covers
                        // both standard and custom numbers.
                        fields.AddRange(phoneProperties.ToList());
                        break;
                    default:
                        throw new InvalidOperationException(String.Format("Unexpected fields from API, endpoint={0}", Endpoint.Name));
                }
                return fields.ToArray();
            }
            catch (Exception)
            {
                // Silent fail, default API endpoint.
                return null;
            }
        }
    }
}
