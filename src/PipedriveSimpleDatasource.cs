/*
 * Turns batches of Pipedrive organization and person records into flat phone records, one per
 * phone number. DatasourceInitialize deserializes the settings and hands a
 * PipedriveEndpointConnector to the base class. ProcessEndpointData receives batches of records
 * together with the endpoint they came from. Each entry of a record's "phone" array and each entry
 * of its "bravalor-custom" object becomes one record, and entries with an empty number are
 * dropped. The nested record classes share PipedriveSimplePhoneRecord, which derives the
 * identifier and popup link for every number of the same entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    public class PipedriveSimpleDatasource : SimpleEndpointConnectorDatasourceBase
    {
        /// <summary>
        /// Set by DatasourceInitialize; ProcessEndpointData reads its Url for every popup link, so
        /// initialization must come first.
        /// </summary>
        private PipedriveApiSettings settings;

        /// <summary>
        /// Each identifier matches a property name of PipedriveSimplePhoneRecord.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            // Overwrite the defaults to show something that makes more sense to the (non-technical) user.
            return new List<DatasourceField>()
            {
                new DatasourceField{Identifier = "Identifier", FieldLabel="Identifier", FieldType=DatasourceFieldType.String },
                new DatasourceField{Identifier = "DisplayName", FieldLabel="DisplayName", FieldType=DatasourceFieldType.Name },
                new DatasourceField{Identifier = "PhoneNumber", FieldLabel="PhoneNumber", FieldType=DatasourceFieldType.PhoneNumber },
                new DatasourceField{Identifier = "PhoneLabel", FieldLabel="PhoneLabel", FieldType=DatasourceFieldType.String },
                new DatasourceField{Identifier = "Type", FieldLabel="Type", FieldType=DatasourceFieldType.String },
                new DatasourceField{Identifier = "PopUpUri", FieldLabel="PopUpUri", FieldType=DatasourceFieldType.PopUpUri }
            };
        }
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // No removal of private settings before responding
            return PipedriveApi.Endpoints();
        }
        /// <summary>
        /// A JSON text of "null" deserializes to null and is rejected here. A missing Url or token
        /// instead makes the PipedriveApi constructor, which the connector constructor calls, throw
        /// an ArgumentException.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            settings = JsonConvert.DeserializeObject<PipedriveApiSettings>(JsonDatasourceSettings);
            if (settings == null)
            {
                throw new ArgumentException("Invalid Pipedrive Simple Datasource settings.");
            }

            InitializeConnector(new PipedriveEndpointConnector(settings));
            // Return the same settings
            return JsonDatasourceSettings;
        }

        /// <summary>
        /// Translate Token to PipedriveSimpleDatasourceRecord with Datasource RecordFields, every phone number of a Token will become a simple "PhoneRecord"
        /// </summary>
        protected override IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint)
        {
            var records = new List<object>();
            // The endpoint must be a PipedriveEndpoint; a name other than the two listed returns
            // an empty list.
            switch ((Endpoint as PipedriveEndpoint).Name)
            {
                case "Organizations":
                    foreach (var organization in Data)
                    {
                        // Example: {"id": 7, "name": "Acme", "phone": [{"label": "work", "value":
                        // "+31 20 1234"}, {"label": "other", "value": ""}]} yields one record. The
                        // second entry has a label but fails isValid.
                        var phonenumbers = organization["phone"];
                        if (phonenumbers != null)
                        {
                            foreach (var phonenumber in phonenumbers)
                            {
                                // Always do label check, the api keeps returning items where phone == "" and label = null
                                if (phonenumber["label"] != null)
                                {
                                    var record = new PipedriveOrganizationPhoneRecord(organization, phonenumber, settings.Url);
                                    if (isValid(record)) { records.Add(record); }
                                }
                            }
                        }
                        // The connector adds this only when custom phone fields were detected.
                        // Keys are field display names and values are the raw field values, so
                        // {"Mobile": "+31 6 123"} becomes a record labelled Mobile.
                        var custom = organization["bravalor-custom"];
                        if (custom != null)
                        {
                            foreach (var customPhone in (JObject)custom)
                            {
                                var record = new PipedriveOrganizationCustomPhoneRecord(organization, customPhone.Key, customPhone.Value.Value<string>(), settings.Url);
                                if (isValid(record)) { records.Add(record); }
                            }
                        }
                    }
                    break;
                case "People":
                    foreach (var person in Data)
                    {
                        var phonenumbers = person["phone"];
                        if (phonenumbers != null)
                        {
                            foreach (var phonenumber in phonenumbers)
                            {
                                // Always do label check, the api keeps returning items where phone == "" and label = null
                                if (phonenumber["label"] != null)
                                {
                                    var record = new PipedrivePersonPhoneRecord(person, phonenumber, settings.Url);
                                    if (isValid(record)) { records.Add(record); }
                                }
                            }
                        }
                        var custom = person["bravalor-custom"];
                        if (custom != null)
                        {
                            foreach (var customPhone in (JObject)custom)
                            {
                                var record = new PipedrivePersonCustomPhoneRecord(person, customPhone.Key, customPhone.Value.Value<string>(), settings.Url);
                                if (isValid(record)) { records.Add(record); }
                            }
                        }
                    }
                    break;
            }
            return records;
        }

        /// <summary>
        /// Only the number decides, so a record without an identifier or name is still kept.
        /// </summary>
        private bool isValid(PipedriveSimplePhoneRecord record) { return !String.IsNullOrEmpty(record.PhoneNumber); }

        /// <summary>
        /// A custom field holds a single value, so the label and number come straight from the
        /// bravalor-custom entry rather than from a phone object.
        /// </summary>
        private class PipedriveOrganizationCustomPhoneRecord : PipedriveSimplePhoneRecord
        {
            public PipedriveOrganizationCustomPhoneRecord(JToken Organization, string PhoneLabel, string Phonenumber, string Url) : base(Organization, Url, "/organization/{0}")
            {
                this.PhoneLabel = PhoneLabel;
                this.PhoneNumber = Phonenumber;
                var name = Organization["name"];
                if (name != null) { DisplayName = name.ToString(); }
                Type = "Organization";
            }
        }
        private class PipedriveOrganizationPhoneRecord : PipedriveSimplePhoneRecord
        {
            /// <summary>
            /// Label and number are read from one entry of the "phone" array. A missing member
            /// leaves the property null, and isValid then drops a record whose value is missing.
            /// </summary>
            public PipedriveOrganizationPhoneRecord(JToken Organization, JToken Phonenumber, string Url) : base(Organization, Url, "/organization/{0}")
            {
                var label = Phonenumber["label"];
                if (label != null) { PhoneLabel = label.ToString(); }
                var value = Phonenumber["value"];
                if (value != null) { PhoneNumber = value.ToString(); }
                var name = Organization["name"];
                if (name != null) { DisplayName = name.ToString(); }
                Type = "Organization";
            }
        }
        /// <summary>
        /// Person counterpart of the organization custom record; only the link path and Type
        /// differ.
        /// </summary>
        private class PipedrivePersonCustomPhoneRecord : PipedriveSimplePhoneRecord
        {
            public PipedrivePersonCustomPhoneRecord(JToken Person, string PhoneLabel, string Phonenumber, string Url) : base(Person, Url, "/person/{0}")
            {
                this.PhoneLabel = PhoneLabel;
                this.PhoneNumber = Phonenumber;
                var name = Person["name"];
                if (name != null) { DisplayName = name.ToString(); }
                Type = "Person";
            }
        }
        /// <summary>
        /// Person counterpart of PipedriveOrganizationPhoneRecord; it links to /person/{id}.
        /// </summary>
        private class PipedrivePersonPhoneRecord : PipedriveSimplePhoneRecord
        {
            public PipedrivePersonPhoneRecord(JToken Person, JToken Phonenumber, string Url) : base(Person, Url, "/person/{0}")
            {
                var label = Phonenumber["label"];
                if (label != null) { PhoneLabel = label.ToString(); }
                var value = Phonenumber["value"];
                if (value != null) { PhoneNumber = value.ToString(); }
                var name = Person["name"];
                if (name != null) { DisplayName = name.ToString(); }
                Type = "Person";
            }
        }
        /// <summary>
        /// This represents a simple phonenumber record that has the same base-properties for person and organization phone numbers from the Pipedrive API.
        /// </summary>
        private class PipedriveSimplePhoneRecord
        {
            readonly string identifier;
            readonly string url;
            public PipedriveSimplePhoneRecord(JToken Entity, string Url, string Path)
            {
                url = Url;
                var id = Entity["id"];
                if (id != null) { identifier = id.ToString(); }

                // Prepare frontend Window.open uri
                var builder = new UriBuilder(Url);
                // identifier must already be set when this runs. With no "id" member it is null,
                // and the path becomes "/organization/" or "/person/".
                builder.Path = string.Format(Path, Identifier);
                PopUpUri = builder.Uri.ToString();
            }
            public string Identifier { get { return identifier; } }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri { get; set; }
        }
    }
}
