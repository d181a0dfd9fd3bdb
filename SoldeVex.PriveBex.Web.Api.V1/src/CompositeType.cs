/*
 * WCF data contract carrying a flag and a text value; each property is serialized because it
 * carries DataMember.
 */
using System.Runtime.Serialization;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [DataContract]
    public class CompositeType
    {
        [DataMember]
        public bool BoolValue
        {
            get;
            set;
        }

        [DataMember]
        public string StringValue
        {
            get;
            set;
        }
    }
}
