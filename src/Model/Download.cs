/*
 * Data contract describing a downloadable item by product name, URL and version.
 */
using System.Runtime.Serialization;

namespace VelmeVex.Model
{
    [DataContract]
    public class Download
    {
        [DataMember]
        public string Product;
        [DataMember]
        public string Url;
        [DataMember]
        public string Version;
    }
}
