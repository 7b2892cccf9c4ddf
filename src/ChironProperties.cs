/*
 * Data contract for the per-device names that ChironUI saves in Close and reads back in Select;
 * only DataMember fields are serialized. The ChironUI constructor copies the three names and
 * leaves isAdvertising at false.
 */
using System.Windows;
using System.Windows.Threading;
using System.Runtime.Serialization;

using ChironLibrary;
using Stateless;

namespace EasyBLE
{
    [System.Runtime.Serialization.DataContract]
    public class ChironProperties
    {
        [System.Runtime.Serialization.DataMember]
        public string ManufacturerName;
        [System.Runtime.Serialization.DataMember]
        public string DeviceName;
        [System.Runtime.Serialization.DataMember]
        public string AdvertisingName;
        [System.Runtime.Serialization.DataMember]
        public bool isAdvertising;

        public ChironProperties() { }
        public ChironProperties(ChironUI c)
        {
            ManufacturerName = c.ManufacturerName;
            DeviceName = c.DeviceName;
            AdvertisingName = c.AdvertisingName;
        }
    }
}
