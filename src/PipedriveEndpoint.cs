/*
 * Describes one Pipedrive record type: its list path, field-definition path and optional field
 * selector.
 */
namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveEndpoint
    {
        public string Name { get; set; }

        public string ApiRequest { get; set; }

        public string ApiFieldsRequest { get; set; }

        public string[] ApiFieldSelector { get; set; }
    }
}
