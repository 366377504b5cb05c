// Stands in for the CRM's SOAP Partner API proxy (the WSDL-generated SforceService client and its
// message types, API v61.0) with the members the data source calls. Instead of sending SOAP
// requests it answers from the in-memory organisation (CrmOrganization) registered under the host
// of the binding's URL, and raises the same SOAP faults the service sends. Status and fault codes
// are carried by name, as the SOAP messages carry them; the data source compares a status code with
// its own generated StatusCode enum.
using System;
using System.Net;
using System.Xml;

namespace CyviRel.JALMETRA.Salesforce.SalesforcePartner
{
    public class SforceService
    {
        public SforceService(bool isSandbox)
        {
            this.Url = isSandbox
                ? "https://test.salesforce.com/services/Soap/u/61.0"
                : "https://login.salesforce.com/services/Soap/u/61.0";
        }

        public string Url { get; set; }

        /// <summary>
        /// Proxy and Timeout are kept but never read here; the service's SOAP client sends through
        /// Proxy and gives up after Timeout milliseconds.
        /// </summary>
        public IWebProxy Proxy { get; set; }

        public int Timeout { get; set; }

        public QueryOptions QueryOptionsValue { get; set; }

        /// <summary>
        /// CallOptionsValue is never sent, while the service's client sends it as a SOAP header on
        /// each call.
        /// </summary>
        public CallOptions CallOptionsValue { get; set; }

        public SessionHeader SessionHeaderValue { get; set; }

        public LoginResult login(string username, string password)
        {
            return CrmOrganization.Resolve(this.Url).Login(username, password);
        }

        public QueryResult query(string queryString)
        {
            int batchSize = this.QueryOptionsValue != null && this.QueryOptionsValue.batchSizeSpecified ? this.QueryOptionsValue.batchSize : 500;
            return Session().Query(queryString, batchSize);
        }

        public QueryResult queryMore(string queryLocator)
        {
            return Session().QueryMore(queryLocator);
        }

        public sObject[] retrieve(string fieldList, string sObjectType, string[] ids)
        {
            return Session().Retrieve(fieldList, sObjectType, ids);
        }

        public GetUpdatedResult getUpdated(string sObjectType, DateTime startDate, DateTime endDate)
        {
            return Session().GetUpdated(sObjectType, startDate, endDate);
        }

        public GetDeletedResult getDeleted(string sObjectType, DateTime startDate, DateTime endDate)
        {
            return Session().GetDeleted(sObjectType, startDate, endDate);
        }

        public SaveResult[] create(sObject[] sObjects)
        {
            return Session().Create(sObjects);
        }

        public SaveResult[] update(sObject[] sObjects)
        {
            return Session().Update(sObjects);
        }

        public DeleteResult[] delete(string[] ids)
        {
            return Session().Delete(ids);
        }

        public DescribeSObjectResult describeSObject(string sObjectType)
        {
            return Session().Describe(sObjectType);
        }

        // Every call but login needs the session the login handed out, at the organisation's URL.
        CrmOrganization Session()
        {
            var organization = CrmOrganization.Resolve(this.Url);
            organization.CheckSession(this.SessionHeaderValue?.sessionId);
            return organization;
        }
    }

    public class QueryOptions
    {
        public int batchSize { get; set; }
        public bool batchSizeSpecified { get; set; }
    }

    public class CallOptions
    {
        public string client { get; set; }
    }

    public class SessionHeader
    {
        public string sessionId { get; set; }
    }

    public class LoginResult
    {
        public string serverUrl { get; set; }
        public string sessionId { get; set; }
    }

    public class sObject
    {
        public string type { get; set; }
        public string[] fieldsToNull { get; set; }
        public string Id { get; set; }
        public XmlElement[] Any { get; set; }
    }

    public class QueryResult
    {
        public bool done { get; set; }
        public string queryLocator { get; set; }
        public sObject[] records { get; set; }
        public int size { get; set; }
    }

    public class GetUpdatedResult
    {
        public string[] ids { get; set; }
        public DateTime latestDateCovered { get; set; }
    }

    public class GetDeletedResult
    {
        public DeletedRecord[] deletedRecords { get; set; }
        public DateTime latestDateCovered { get; set; }
    }

    public class DeletedRecord
    {
        public DateTime deletedDate { get; set; }
        public string id { get; set; }
    }

    public class Error
    {
        public string[] fields { get; set; }
        public string message { get; set; }
        public StatusCodeName statusCode { get; set; }
    }

    /// <summary>A status code by its name, equal to the value of a generated enum of the same name.</summary>
    public struct StatusCodeName
    {
        readonly string name;

        public StatusCodeName(string name)
        {
            this.name = name;
        }

        public static bool operator ==(StatusCodeName code, Enum value) => value != null && code.name == value.ToString();

        public static bool operator !=(StatusCodeName code, Enum value) => !(code == value);

        /// <summary>
        /// Equals holds only against an Enum, so two StatusCodeName values never equal each other,
        /// unlike two values of the generated enum.
        /// </summary>
        public override bool Equals(object obj) => obj is Enum value && this == value;

        public override int GetHashCode() => this.name?.GetHashCode() ?? 0;

        public override string ToString() => this.name;
    }

    public class SaveResult
    {
        public Error[] errors { get; set; }
        public string id { get; set; }
        public bool success { get; set; }
    }

    public class DeleteResult
    {
        public Error[] errors { get; set; }
        public string id { get; set; }
        public bool success { get; set; }
    }

    public class DescribeSObjectResult
    {
        public string name { get; set; }
        public bool replicateable { get; set; }
        public Field[] fields { get; set; }
    }

    public class Field
    {
        public string name { get; set; }
        public fieldType type { get; set; }
        public bool createable { get; set; }
        public bool updateable { get; set; }
        public bool nillable { get; set; }
        public PicklistEntry[] picklistValues { get; set; }
    }

    public class PicklistEntry
    {
        public bool active { get; set; }
        public string label { get; set; }
        public string value { get; set; }
    }

    public enum fieldType
    {
        @string,
        picklist,
        multipicklist,
        combobox,
        reference,
        boolean,
        currency,
        textarea,
        @int,
        @double,
        percent,
        phone,
        id,
        date,
        datetime,
        url,
        email,
    }
}
