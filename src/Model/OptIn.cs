/*
 * Data-contract opt-in record that carries only the user's email address.
 */
using System.Runtime.Serialization;
using VelmeVex.OptIn;

namespace VelmeVex.Model
{
    [DataContract]
    public class OptIn : IOptIn
    {
        [DataMember]
        public string EmailAddress { get; set; }
    }
}
