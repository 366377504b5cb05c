/*
 * Holds a group string paired with an integer length, serializable by both binary and
 * data-contract serializers.
 */
using System; 
using System.Runtime.Serialization; 
namespace SolviVio.Configuration 
{ 
[Serializable]
    [DataContract] 
    public class GroupLenLimit 
    {
        [DataMember]
        public string Group { get; set; }
        [DataMember]
        public int Len { get ; set; } 
    } 
}
