// Stand-in for the host SDK that the host program gives its datasource plug-ins; the real SDK
// ships with the host and cannot be had here. It holds only the members that the plug-in uses,
// plus the public calls through which a host (the example, the tests) drives a datasource.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        Debug,
        Error
    }

    public abstract class LogBase
    {
        /// <summary>
        /// Writes the level and the message to standard error.
        /// </summary>
        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            Console.Error.WriteLine(String.Format("{0}: {1}", Level, Message));
        }
    }
}

namespace BravaLor.Datasources.RUS2015
{
    public enum DatasourceFieldType
    {
        String,
        Name,
        PhoneNumber,
        PopUpUri
    }

    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public abstract class EndpointConnectorBase
    {
        public abstract IEnumerable<object> Endpoints();
        public abstract void InitializeEndpoint(object Endpoint);
        public abstract bool IsFinishedReadingEndpoint();
        public abstract IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);
    }

    public abstract class SimpleEndpointConnectorDatasourceBase
    {
        private EndpointConnectorBase connector;

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint);

        protected void InitializeConnector(EndpointConnectorBase Connector)
        {
            connector = Connector;
        }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        /// <summary>
        /// Reads every endpoint of the connector that Initialize handed in, Portion entities at a
        /// time, and hands out the records that the datasource makes of them.
        /// </summary>
        public IEnumerable<object> ReadRecords(int Portion)
        {
            foreach (var endpoint in connector.Endpoints())
            {
                connector.InitializeEndpoint(endpoint);
                while (!connector.IsFinishedReadingEndpoint())
                {
                    foreach (var record in ProcessEndpointData(connector.ReadNextDataFromEndpoint(Portion), endpoint))
                    {
                        yield return record;
                    }
                }
            }
        }
    }
}
