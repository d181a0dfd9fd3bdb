using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoldeVex.PriveBex.Core.Web
{
    /// <summary>Turns the JSON that web clients send into the row dictionaries the business code reads.</summary>
    public class ServiceDictionary
    {
        private static readonly ServiceDictionary instance = new ServiceDictionary();

        public static ServiceDictionary Instance { get { return instance; } }

        /// <summary>
        /// A JSON array of objects (or one object) as rows with case-insensitive keys. A nested
        /// object becomes a Dictionary&lt;string,object&gt; too, an array a List&lt;object&gt;, null
        /// DBNull.Value. Dates stay text, fractions come as decimal.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> DeserializeDictionary(string json)
        {
            var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            JToken token = JToken.ReadFrom(reader);
            IEnumerable<JToken> objects = token is JArray ? token.Children() : (IEnumerable<JToken>)new[] { token };
            return objects.Select(o => (Dictionary<string, object>)Convert(o)).ToList();
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (JProperty property in ((JObject)token).Properties())
                        row[property.Name] = Convert(property.Value);
                    return row;
                case JTokenType.Array:
                    return token.Children().Select(Convert).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return DBNull.Value;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
