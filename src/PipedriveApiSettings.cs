/*
 * Account URL and API token that every Pipedrive request is built from.
 */
namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveApiSettings
    {
        public string Url { get; set; }
        public string ApiToken { get; set; }
    }
}
