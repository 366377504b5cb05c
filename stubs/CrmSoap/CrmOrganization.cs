// Stands in for a CRM organisation behind the SOAP Partner API: its users (password + security
// token sign-in), object types with their fields and picklists, records with their system
// modification stamps, the deleted-records log and the open sessions and query cursors. Runs the
// query language subset the data source sends (SELECT fields FROM type [WHERE field op literal
// [AND ...]] [LIMIT n]) and the replication calls (getUpdated/getDeleted) with their date limits.
// Kept in memory and registered under its login and instance hosts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.JALMETRA.Salesforce.SalesforcePartner
{
    public class CrmUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }

    public class CrmField
    {
        public string Name { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public fieldType Type { get; set; } = fieldType.@string;

        public bool Required { get; set; }
        public bool ReadOnly { get; set; }
        public List<string> PicklistValues { get; set; } = new List<string>();
    }

    public class CrmObjectType
    {
        public string Name { get; set; }
        public string KeyPrefix { get; set; } = "a00";
        public bool Replicateable { get; set; } = true;
        public List<CrmField> Fields { get; set; } = new List<CrmField>();

        /// <summary>Records to load, field name to value as the API writes it.</summary>
        public List<Dictionary<string, string>> Records { get; set; } = new List<Dictionary<string, string>>();
    }

    public class CrmOrganization
    {
        const string SObjectNamespace = "urn:sobject.partner.soap.sforce.com";
        const string FaultNamespace = "urn:fault.partner.soap.sforce.com";
        const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        static readonly ConcurrentDictionary<string, CrmOrganization> registered = new ConcurrentDictionary<string, CrmOrganization>(StringComparer.OrdinalIgnoreCase);

        class Record
        {
            public string Id;
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        class Cursor
        {
            public string Type;
            public List<sObject> Remaining;
            public int BatchSize;
        }

        readonly object sync = new object();
        readonly Dictionary<string, CrmObjectType> types = new Dictionary<string, CrmObjectType>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<Record>> records = new Dictionary<string, List<Record>>(StringComparer.OrdinalIgnoreCase);
        readonly List<DeletedRecord> deleted = new List<DeletedRecord>();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>();
        int nextId;

        /// <summary>Hosts the organisation signs users in at (login host or My Domain host).</summary>
        public List<string> LoginHosts { get; set; } = new List<string>();

        /// <summary>Host of the instance that serves the session after the login.</summary>
        public string InstanceHost { get; set; } = "instance.crm.invalid";

        public List<CrmUser> Users { get; set; } = new List<CrmUser>();

        public List<CrmObjectType> Objects { get; set; } = new List<CrmObjectType>();

        /// <summary>Most IDs one getUpdated call returns; beyond that the call fails with EXCEEDED_ID_LIMIT.</summary>
        public int IdLimit { get; set; } = 600000;

        /// <summary>Number of calls served, by call name.</summary>
        [JsonIgnore]
        public ConcurrentDictionary<string, int> Calls { get; } = new ConcurrentDictionary<string, int>();

        public static CrmOrganization FromJson(string json)
        {
            var organization = JsonConvert.DeserializeObject<CrmOrganization>(json);
            foreach (var type in organization.Objects)
            {
                var seed = type.Records;
                type.Records = new List<Dictionary<string, string>>();
                organization.AddType(type);
                foreach (var values in seed)
                {
                    string modstamp;
                    values.TryGetValue("SystemModstamp", out modstamp);
                    organization.Insert(type.Name, values.Where(v => !v.Key.Equals("SystemModstamp", StringComparison.OrdinalIgnoreCase)).ToDictionary(v => v.Key, v => v.Value),
                        modstamp == null ? (DateTime?)null : ParseDateTime(modstamp));
                }
            }
            return organization;
        }

        /// <summary>Makes the organisation reachable at its login hosts and its instance host.</summary>
        public CrmOrganization Register()
        {
            foreach (var host in this.LoginHosts.Concat(new[] { this.InstanceHost }))
                registered[host] = this;
            return this;
        }

        public static void Unregister(CrmOrganization organization)
        {
            foreach (var entry in registered.Where(e => e.Value == organization).ToList())
                registered.TryRemove(entry.Key, out _);
        }

        internal static CrmOrganization Resolve(string url)
        {
            var host = new Uri(url).Host;
            CrmOrganization organization;
            if (!registered.TryGetValue(host, out organization))
                throw new WebException("The remote name could not be resolved: '" + host + "'", WebExceptionStatus.NameResolutionFailure);
            return organization;
        }

        public void AddType(CrmObjectType type)
        {
            lock (this.sync)
            {
                // Every object carries its ID and its creation and system modification stamps.
                foreach (var system in new[] { new CrmField { Name = "Id", Type = fieldType.id, ReadOnly = true },
                    new CrmField { Name = "CreatedDate", Type = fieldType.datetime, ReadOnly = true },
                    new CrmField { Name = "SystemModstamp", Type = fieldType.datetime, ReadOnly = true } })
                {
                    if (!type.Fields.Any(f => f.Name.Equals(system.Name, StringComparison.OrdinalIgnoreCase)))
                        type.Fields.Insert(0, system);
                }
                this.types[type.Name] = type;
                if (!this.records.ContainsKey(type.Name))
                    this.records[type.Name] = new List<Record>();
                if (!this.Objects.Contains(type))
                    this.Objects.Add(type);
            }
        }

        /// <summary>Adds a record as a user of the organisation would; returns its ID.</summary>
        public string Insert(string type, IDictionary<string, string> values, DateTime? modstamp = null)
        {
            lock (this.sync)
            {
                var definition = Type(type);
                var record = new Record { Id = NewId(definition) };
                foreach (var value in values)
                    record.Values[Field(definition, value.Key).Name] = value.Value;
                record.Values["Id"] = record.Id;
                var stamp = (modstamp ?? DateTime.UtcNow).ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                record.Values["CreatedDate"] = stamp;
                record.Values["SystemModstamp"] = stamp;
                this.records[definition.Name].Add(record);
                return record.Id;
            }
        }

        /// <summary>Changes fields of a record as a user of the organisation would.</summary>
        public void Change(string id, IDictionary<string, string> values, DateTime? modstamp = null)
        {
            lock (this.sync)
            {
                var record = this.records.Values.SelectMany(r => r).First(r => r.Id == id);
                foreach (var value in values)
                    record.Values[value.Key] = value.Value;
                record.Values["SystemModstamp"] = (modstamp ?? DateTime.UtcNow).ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The current value of a record's field, or null.</summary>
        public string Value(string id, string field)
        {
            lock (this.sync)
            {
                var record = this.records.Values.SelectMany(r => r).FirstOrDefault(r => r.Id == id);
                string value = null;
                record?.Values.TryGetValue(field, out value);
                return value;
            }
        }

        /// <summary>IDs of the live records of a type.</summary>
        public List<string> Ids(string type)
        {
            lock (this.sync)
                return this.records[Type(type).Name].Select(r => r.Id).ToList();
        }

        internal LoginResult Login(string username, string password)
        {
            Count("login");
            var user = this.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
                && (u.Password + (u.Token ?? "")) == password);
            if (user == null)
                throw Fault("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
            var session = Guid.NewGuid().ToString("N");
            lock (this.sync)
                this.sessions.Add(session);
            return new LoginResult { sessionId = session, serverUrl = "https://" + this.InstanceHost + "/services/Soap/u/61.0/" + this.InstanceHost };
        }

        internal void CheckSession(string sessionId)
        {
            lock (this.sync)
            {
                if (sessionId == null || !this.sessions.Contains(sessionId))
                    throw Fault("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader: Illegal Session");
            }
        }

        internal QueryResult Query(string query, int batchSize)
        {
            Count("query");
            var match = Regex.Match(query, @"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<type>\w+)(?:\s+WHERE\s+(?<where>.+?))?(?:\s+LIMIT\s+(?<limit>\d+))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw Fault("MALFORMED_QUERY", "unexpected token in query: " + query);
            lock (this.sync)
            {
                var definition = Type(match.Groups["type"].Value);
                var fields = match.Groups["fields"].Value.Split(',').Select(f => Field(definition, f.Trim())).ToList();
                var conditions = match.Groups["where"].Success ? ParseConditions(definition, match.Groups["where"].Value) : new List<Func<Record, bool>>();
                IEnumerable<Record> found = this.records[definition.Name].Where(r => conditions.All(c => c(r)));
                if (match.Groups["limit"].Success)
                    found = found.Take(int.Parse(match.Groups["limit"].Value, CultureInfo.InvariantCulture));
                var all = found.Select(r => ToSObject(definition, r, fields, fields.Any(f => f.Name == "Id"))).ToList();
                // The batch size is clamped to between 1 and 2000 here, so a request below 200 is
                // honoured as given, while the real service raises it to its minimum of 200.
                var cursor = new Cursor { Type = definition.Name, Remaining = all, BatchSize = Math.Max(1, Math.Min(batchSize, 2000)) };
                var result = NextBatch(cursor);
                result.size = all.Count;
                return result;
            }
        }

        internal QueryResult QueryMore(string queryLocator)
        {
            Count("queryMore");
            lock (this.sync)
            {
                Cursor cursor;
                if (queryLocator == null || !this.cursors.TryGetValue(queryLocator, out cursor))
                    throw Fault("INVALID_QUERY_LOCATOR", "invalid query locator");
                this.cursors.Remove(queryLocator);
                // A queryMore result reports size as the number of records in that batch only. The
                // real service gives the total row count of the query in every batch, as the first
                // batch does here.
                return NextBatch(cursor);
            }
        }

        QueryResult NextBatch(Cursor cursor)
        {
            var batch = cursor.Remaining.Take(cursor.BatchSize).ToArray();
            cursor.Remaining = cursor.Remaining.Skip(batch.Length).ToList();
            var result = new QueryResult { records = batch, done = cursor.Remaining.Count == 0, size = batch.Length };
            if (!result.done)
            {
                result.queryLocator = Guid.NewGuid().ToString("N") + "-" + cursor.BatchSize;
                this.cursors[result.queryLocator] = cursor;
            }
            return result;
        }

        internal sObject[] Retrieve(string fieldList, string type, string[] ids)
        {
            Count("retrieve");
            lock (this.sync)
            {
                var definition = Type(type);
                var fields = fieldList.Split(',').Select(f => Field(definition, f.Trim())).ToList();
                return ids.Select(id => this.records[definition.Name].FirstOrDefault(r => r.Id == id))
                    .Select(r => r == null ? null : ToSObject(definition, r, fields, true)).ToArray();
            }
        }

        internal GetUpdatedResult GetUpdated(string type, DateTime start, DateTime end)
        {
            Count("getUpdated");
            lock (this.sync)
            {
                var definition = Replicated(type, start, end, 30);
                var ids = this.records[definition.Name]
                    .Where(r => InRange(ParseDateTime(r.Values["SystemModstamp"]), start, end))
                    .Select(r => r.Id).ToArray();
                if (ids.Length > this.IdLimit)
                    throw Fault("EXCEEDED_ID_LIMIT", "record limit reached. cannot submit more than " + this.IdLimit + " records in this operation");
                // latestDateCovered is always the requested end here. The real service can return
                // an earlier time when changes in the window are still being committed.
                return new GetUpdatedResult { ids = ids, latestDateCovered = end };
            }
        }

        internal GetDeletedResult GetDeleted(string type, DateTime start, DateTime end)
        {
            Count("getDeleted");
            lock (this.sync)
            {
                var definition = Replicated(type, start, end, 15);
                var found = this.deleted.Where(d => d.id.StartsWith(definition.KeyPrefix, StringComparison.Ordinal) && InRange(d.deletedDate, start, end)).ToArray();
                return new GetDeletedResult { deletedRecords = found, latestDateCovered = end };
            }
        }

        internal SaveResult[] Create(sObject[] objects)
        {
            Count("create");
            lock (this.sync)
            {
                return objects.Select(o =>
                {
                    var definition = Type(o.type);
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var error = ReadValues(definition, o, values, null);
                    var missing = definition.Fields.Where(f => f.Required && !f.ReadOnly && (!values.ContainsKey(f.Name) || values[f.Name] == null)).Select(f => f.Name).ToList();
                    if (error == null && missing.Count > 0)
                        error = new Error { statusCode = new StatusCodeName("REQUIRED_FIELD_MISSING"), message = "Required fields are missing: [" + string.Join(", ", missing) + "]", fields = missing.ToArray() };
                    if (error != null)
                        return new SaveResult { success = false, errors = new[] { error } };
                    return new SaveResult { success = true, id = Insert(definition.Name, values.Where(v => v.Value != null).ToDictionary(v => v.Key, v => v.Value)), errors = new Error[0] };
                }).ToArray();
            }
        }

        internal SaveResult[] Update(sObject[] objects)
        {
            Count("update");
            lock (this.sync)
            {
                return objects.Select(o =>
                {
                    var definition = Type(o.type);
                    var idElement = (o.Any ?? new XmlElement[0]).FirstOrDefault(e => e != null && e.LocalName.Equals("Id", StringComparison.OrdinalIgnoreCase));
                    var id = idElement?.InnerText ?? o.Id;
                    Record record;
                    var error = FindRecord(id, out record);
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (error == null)
                        error = ReadValues(definition, o, values, idElement);
                    if (error == null)
                    {
                        var cleared = values.Where(v => v.Value == null && Field(definition, v.Key).Required).Select(v => v.Key).ToList();
                        if (cleared.Count > 0)
                            error = new Error { statusCode = new StatusCodeName("REQUIRED_FIELD_MISSING"), message = "Required fields are missing: [" + string.Join(", ", cleared) + "]", fields = cleared.ToArray() };
                    }
                    if (error != null)
                        return new SaveResult { success = false, id = id, errors = new[] { error } };
                    foreach (var value in values)
                    {
                        if (value.Value == null)
                            record.Values.Remove(value.Key);
                        else
                            record.Values[value.Key] = value.Value;
                    }
                    record.Values["SystemModstamp"] = DateTime.UtcNow.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    return new SaveResult { success = true, id = id, errors = new Error[0] };
                }).ToArray();
            }
        }

        internal DeleteResult[] Delete(string[] ids)
        {
            Count("delete");
            lock (this.sync)
            {
                return ids.Select(id =>
                {
                    Record record;
                    var error = FindRecord(id, out record);
                    if (error != null)
                        return new DeleteResult { success = false, id = id, errors = new[] { error } };
                    foreach (var list in this.records.Values)
                        list.Remove(record);
                    this.deleted.Add(new DeletedRecord { id = id, deletedDate = DateTime.UtcNow });
                    return new DeleteResult { success = true, id = id, errors = new Error[0] };
                }).ToArray();
            }
        }

        internal DescribeSObjectResult Describe(string type)
        {
            Count("describeSObject");
            lock (this.sync)
            {
                var definition = Type(type);
                return new DescribeSObjectResult
                {
                    name = definition.Name,
                    replicateable = definition.Replicateable,
                    fields = definition.Fields.Select(f => new Field
                    {
                        name = f.Name,
                        type = f.Type,
                        createable = !f.ReadOnly,
                        updateable = !f.ReadOnly,
                        nillable = !f.Required,
                        picklistValues = f.PicklistValues.Select(v => new PicklistEntry { active = true, label = v, value = v }).ToArray()
                    }).ToArray()
                };
            }
        }

        // Reads the field elements and the fields to clear of a record sent for create or update,
        // checking each value against its field's type.
        Error ReadValues(CrmObjectType definition, sObject o, Dictionary<string, string> values, XmlElement idElement)
        {
            foreach (var element in (o.Any ?? new XmlElement[0]).Where(e => e != null && e != idElement))
            {
                var field = Field(definition, element.LocalName);
                if (field.ReadOnly)
                    return new Error { statusCode = new StatusCodeName("INVALID_FIELD_FOR_INSERT_UPDATE"), message = "Unable to create/update fields: " + field.Name + ". Please check the security settings of this field.", fields = new[] { field.Name } };
                string value;
                if (!TryNormalize(field, element.InnerText, out value))
                    return new Error { statusCode = new StatusCodeName("INVALID_TYPE_ON_FIELD_IN_RECORD"), message = field.Name + ": value not of required type: " + element.InnerText, fields = new[] { field.Name } };
                values[field.Name] = value;
            }
            foreach (var name in (o.fieldsToNull ?? new string[0]).Where(n => n != null))
                values[Field(definition, name).Name] = null;
            return null;
        }

        Error FindRecord(string id, out Record record)
        {
            record = null;
            // A 15-character ID passes this check but never finds a record, because stored IDs
            // have 18 characters and are compared exactly. The real service accepts either form of
            // the same ID.
            if (id == null || !Regex.IsMatch(id, "^[a-zA-Z0-9]{15}([a-zA-Z0-9]{3})?$"))
                return new Error { statusCode = new StatusCodeName("MALFORMED_ID"), message = "malformed id " + id };
            record = this.records.Values.SelectMany(r => r).FirstOrDefault(r => r.Id == id);
            if (record != null)
                return null;
            if (this.deleted.Any(d => d.id == id))
                return new Error { statusCode = new StatusCodeName("ENTITY_IS_DELETED"), message = "entity is deleted" };
            return new Error { statusCode = new StatusCodeName("INVALID_CROSS_REFERENCE_KEY"), message = "invalid cross reference id" };
        }

        static bool TryNormalize(CrmField field, string text, out string value)
        {
            value = text;
            double number;
            DateTime date;
            switch (field.Type)
            {
                case fieldType.@int:
                    int integer;
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer);
                case fieldType.@double:
                case fieldType.currency:
                case fieldType.percent:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        return false;
                    value = number.ToString("0.0##############", CultureInfo.InvariantCulture);
                    return true;
                case fieldType.boolean:
                    bool flag;
                    if (!bool.TryParse(text, out flag))
                        return false;
                    value = flag ? "true" : "false";
                    return true;
                case fieldType.date:
                    return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                case fieldType.datetime:
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                        return false;
                    value = date.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    return true;
                default:
                    return true;
            }
        }

        CrmObjectType Replicated(string type, DateTime start, DateTime end, int days)
        {
            var definition = Type(type);
            if (!definition.Replicateable)
                throw Fault("INVALID_TYPE", "Replication is not supported for object " + definition.Name);
            if (start.ToUniversalTime() < DateTime.UtcNow.AddDays(-days))
                throw Fault("INVALID_REPLICATION_DATE", "startDate cannot be more than " + days + " days ago");
            if (end <= start)
                throw Fault("INVALID_REPLICATION_DATE", "endDate must chronologically follow the startDate");
            return definition;
        }

        static bool InRange(DateTime stamp, DateTime start, DateTime end)
        {
            return stamp >= start.ToUniversalTime() && stamp <= end.ToUniversalTime();
        }

        sObject ToSObject(CrmObjectType definition, Record record, List<CrmField> fields, bool withId)
        {
            var document = new XmlDocument();
            var elements = fields.Select(f =>
            {
                var element = document.CreateElement("sf", f.Name, SObjectNamespace);
                string value;
                if (record.Values.TryGetValue(f.Name, out value) && value != null)
                    element.InnerText = value;
                else
                    element.SetAttribute("nil", XsiNamespace, "true");
                return element;
            }).ToArray();
            return new sObject { type = definition.Name, Id = withId ? record.Id : null, Any = elements };
        }

        // Conditions joined with AND; each compares a field with a literal of the field's type.
        List<Func<Record, bool>> ParseConditions(CrmObjectType definition, string where)
        {
            var conditions = new List<Func<Record, bool>>();
            var condition = new Regex(@"\G\s*(?<field>[\w\.]+)\s*(?<op>>=|<=|!=|=|<|>)\s*(?<value>'(?:[^'\\]|\\.)*'|[^\s']+)\s*(?<and>AND\b|$)", RegexOptions.IgnoreCase);
            // A parenthesised group of conditions joined by OR counts as one condition of the AND.
            var group = new Regex(@"\G\s*\((?<inner>(?:'(?:[^'\\]|\\.)*'|[^'()])*)\)\s*(?<and>AND\b|$)", RegexOptions.IgnoreCase);
            var position = 0;
            while (position < where.Length)
            {
                var grouped = group.Match(where, position);
                if (grouped.Success)
                {
                    var alternatives = Regex.Split(grouped.Groups["inner"].Value, @"\s+OR\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase)
                        .Select(part => ParseConditions(definition, part)).ToList();
                    conditions.Add(r => alternatives.Any(all => all.All(c => c(r))));
                    position = grouped.Index + grouped.Length;
                    if (grouped.Groups["and"].Value.Length == 0)
                        break;
                    continue;
                }
                var match = condition.Match(where, position);
                if (!match.Success)
                    throw Fault("MALFORMED_QUERY", "unexpected token: '" + where.Substring(position).Trim() + "'");
                conditions.Add(Condition(Field(definition, match.Groups["field"].Value), match.Groups["op"].Value, match.Groups["value"].Value));
                position = match.Index + match.Length;
                if (match.Groups["and"].Value.Length == 0)
                    break;
            }
            return conditions;
        }

        static Func<Record, bool> Condition(CrmField field, string op, string literal)
        {
            var isString = field.Type != fieldType.boolean && field.Type != fieldType.@int && field.Type != fieldType.@double
                && field.Type != fieldType.currency && field.Type != fieldType.percent && field.Type != fieldType.date && field.Type != fieldType.datetime;
            if (literal.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                if (op != "=" && op != "!=")
                    throw Fault("MALFORMED_QUERY", "invalid operator on null: " + op);
                return r => (Raw(r, field) == null) == (op == "=");
            }
            IComparable expected;
            if (isString)
            {
                if (!literal.StartsWith("'"))
                    throw Fault("MALFORMED_QUERY", "value of filter criterion for field '" + field.Name + "' must be of type string and should be enclosed in quotes");
                expected = Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            }
            else
            {
                expected = Typed(field, literal);
                if (expected == null || literal.StartsWith("'"))
                    throw Fault("MALFORMED_QUERY", "value of filter criterion for field '" + field.Name + "' must be of type " + field.Type + " and should not be enclosed in quotes");
            }
            return r =>
            {
                var raw = Raw(r, field);
                if (raw == null)
                    return op == "!=";
                var actual = isString ? raw : Typed(field, raw);
                var order = isString ? string.Compare((string)actual, (string)expected, StringComparison.OrdinalIgnoreCase) : actual.CompareTo(expected);
                switch (op)
                {
                    case "=": return order == 0;
                    case "!=": return order != 0;
                    case "<": return order < 0;
                    case "<=": return order <= 0;
                    case ">": return order > 0;
                    default: return order >= 0;
                }
            };
        }

        static string Raw(Record record, CrmField field)
        {
            string value;
            return record.Values.TryGetValue(field.Name, out value) ? value : null;
        }

        static IComparable Typed(CrmField field, string text)
        {
            double number;
            bool flag;
            DateTime date;
            switch (field.Type)
            {
                case fieldType.boolean:
                    return bool.TryParse(text, out flag) ? (IComparable)flag : null;
                case fieldType.date:
                    return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (IComparable)date : null;
                case fieldType.datetime:
                    return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T") ? (IComparable)ParseDateTime(text) : null;
                default:
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (IComparable)number : null;
            }
        }

        static DateTime ParseDateTime(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        CrmObjectType Type(string name)
        {
            CrmObjectType definition;
            if (name == null || !this.types.TryGetValue(name, out definition))
                throw Fault("INVALID_TYPE", "sObject type '" + name + "' is not supported.");
            return definition;
        }

        static CrmField Field(CrmObjectType definition, string name)
        {
            var field = definition.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw Fault("INVALID_FIELD", "No such column '" + name + "' on entity '" + definition.Name + "'.");
            return field;
        }

        string NewId(CrmObjectType definition)
        {
            var number = ++this.nextId;
            // The suffix is the fixed "AAA" here. The real service derives the three characters
            // from the case of the first 15, so two IDs that differ only in case would get
            // different suffixes there.
            var id = new StringBuilder(definition.KeyPrefix.PadRight(3, '0').Substring(0, 3)).Append("5g").Append(number.ToString("D10", CultureInfo.InvariantCulture));
            // The three-character suffix makes the 15-character ID unique regardless of case.
            return id.Append("AAA").ToString();
        }

        void Count(string call)
        {
            this.Calls.AddOrUpdate(call, 1, (k, n) => n + 1);
        }

        static SoapException Fault(string code, string message)
        {
            return new SoapException(code + ": " + message, new XmlQualifiedName(code, FaultNamespace));
        }
    }
}
