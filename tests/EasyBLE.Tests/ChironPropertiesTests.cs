/*
 * Checks that ChironProperties survives a DataContractSerializer round trip with all three names,
 * and that XML lacking one name element reads back with that property null. Both tests read
 * through the text XML reader that Read sets up.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Xunit;

namespace EasyBLE.Tests
{
    /// <summary>
    /// The per-module names file: written as ChironUI.Close writes it, read as ChironUI.Select
    /// reads it.
    /// </summary>
    public class ChironPropertiesTests
    {
        private static ChironProperties Read(Stream stream)
        {
            XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas());
            var ser = new DataContractSerializer(typeof(ChironProperties));
            // The true argument makes the serializer check that the root element's name and
            // namespace match the contract, and throw otherwise.
            return (ChironProperties)ser.ReadObject(reader, true);
        }

        [Fact]
        public void SavedNamesComeBack()
        {
            var stream = new MemoryStream();
            var saved = new ChironProperties { ManufacturerName = "Maker", DeviceName = "Board", AdvertisingName = "Beacon" };
            new DataContractSerializer(typeof(ChironProperties)).WriteObject(stream, saved);
            // Rewound so that Read starts at the written XML instead of at the stream's end.
            stream.Position = 0;

            ChironProperties c = Read(stream);

            Assert.Equal("Maker", c.ManufacturerName);
            Assert.Equal("Board", c.DeviceName);
            Assert.Equal("Beacon", c.AdvertisingName);
        }

        [Fact]
        public void MissingNameComesBackNull()
        {
            // The elements appear in alphabetical order, the default order for data members, and
            // DeviceName is simply left out.
            string xml = "<ChironProperties xmlns=\"http://schemas.datacontract.org/2004/07/EasyBLE\">"
                + "<AdvertisingName>Beacon</AdvertisingName><ManufacturerName>Maker</ManufacturerName>"
                + "</ChironProperties>";

            ChironProperties c = Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

            Assert.Null(c.DeviceName);
            Assert.Equal("Beacon", c.AdvertisingName);
            Assert.Equal("Maker", c.ManufacturerName);
        }
    }
}
