using System;
using System.Linq;
using BravaLor.Datasources.Pipedrive.RUS2015;
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json.Linq;
using Xunit;

public class DatasourceTests
{
    [Fact]
    public void DescribeListsTheEndpoints()
    {
        // Empty settings are enough to describe the endpoints; the result goes through JSON so
        // each endpoint's Name can be read.
        var info = JArray.FromObject(new PipedriveSimpleDatasource().GetInfo("{}"));

        // The comparison is ordered, so Organizations must be listed before People.
        Assert.Equal(new[] { "Organizations", "People" }, info.Select(endpoint => (string)endpoint["Name"]));
    }

    [Fact]
    public void FieldsAreThePhoneRecordFields()
    {
        // Each field is flattened to identifier:label:type, and the list is compared in order.
        var fields = new PipedriveSimpleDatasource().AutoCreateFields().Select(field => String.Format("{0}:{1}:{2}", field.Identifier, field.FieldLabel, field.FieldType));

        Assert.Equal(new[]
        {
            "Identifier:Identifier:String", "DisplayName:DisplayName:Name", "PhoneNumber:PhoneNumber:PhoneNumber",
            "PhoneLabel:PhoneLabel:String", "Type:Type:String", "PopUpUri:PopUpUri:PopUpUri"
        }, fields);
    }

    [Fact]
    public void InitializeReturnsTheSettingsAndRefusesBadOnes()
    {
        var settings = "{\"Url\": \"https://company.example/\", \"ApiToken\": \"secret\"}";
        // Valid settings come back as the exact same string.
        Assert.Equal(settings, new PipedriveSimpleDatasource().Initialize(settings, true));

        // "null" parses but yields no settings object, so only the general message applies. Each
        // later case omits one setting, which pins down which check failed.
        Assert.Equal("Invalid Pipedrive Simple Datasource settings.",
            Assert.Throws<ArgumentException>(() => new PipedriveSimpleDatasource().Initialize("null", true)).Message);
        Assert.Equal("Please provide a valid Pipedrive domain URL e.g. https://yourdomain.pipedrive.com/",
            Assert.Throws<ArgumentException>(() => new PipedriveSimpleDatasource().Initialize("{\"ApiToken\": \"secret\"}", true)).Message);
        Assert.Equal("Provide a valid Pipedrive API token.",
            Assert.Throws<ArgumentException>(() => new PipedriveSimpleDatasource().Initialize("{\"Url\": \"https://company.example/\"}", true)).Message);
    }
}
