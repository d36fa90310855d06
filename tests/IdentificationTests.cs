/*
 * Checks clsSemanticIdList against one Profibus identification, CIDENT, which has an address, a
 * manufacturer, a device type given as a regular expression and one extra IdValue. Read parses
 * such XML from its document element. Scan builds a scan result with only manufacturer and device
 * type set. The tests write CIDENT back through GetXml and read it again, and score scans with
 * clsCatalogueMatch.
 */
using System.Collections.Generic;
using System.Xml;

using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>Reading and writing identifications, and scoring a scan against a catalogue entry.</summary>
    public class IdentificationTests
    {
        /// <summary>
        /// The attributes live in the ident namespace, and the device type carries a RegExpr match
        /// pattern instead of a value.
        /// </summary>
        private const string CIDENT = "<DeviceIdentification xmlns:ident=\"x-schema:DTMIdentSchema.xml\">"
            + "<IdAddress ident:protocolSpecificName=\"Address\" ident:value=\"5\"/>"
            + "<IdManufacturer ident:protocolSpecificName=\"Manufacturer\" ident:value=\"26\"/>"
            + "<IdTypeID ident:protocolSpecificName=\"DeviceType\"><ident:RegExpr match=\"^0x08\"/></IdTypeID>"
            + "<IdValues><IdValue ident:protocolSpecificName=\"Profile\" ident:name=\"ProfileId\" ident:value=\"3\"/></IdValues>"
            + "</DeviceIdentification>";

        private static clsSemanticIdList Read(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return new clsSemanticIdList(doc.DocumentElement, clsFrame.Profibus);
        }

        private static clsSemanticIdList Scan(string manufacturer, string devicetype)
        {
            clsSemanticIdList scan = new clsSemanticIdList(clsFrame.Profibus);
            scan.SetData("IdManufacturer", "Manufacturer", false, manufacturer, null, "", false, false);
            scan.SetData("IdTypeID", "DeviceType", false, devicetype, null, "", false, false);
            return scan;
        }

        [Fact]
        public void DeviceIdentificationIsReadAndWrittenBack()
        {
            clsSemanticIdList list = Read(CIDENT);

            Assert.Equal("5", list.GetItem(enumSemanticId.IdAddress).Value);
            Assert.Equal("26", list.GetItem("IdManufacturer").Value);
            Assert.Equal(new List<string> { "^0x08" }, list.GetItem("IdTypeID").ValueMatch);
            Assert.True(list.GetItem("ProfileId").IdValuesFlag);

            // Reading the written XML again must give an equal device and keep the pattern.
            clsSemanticIdList again = Read(list.GetXml());
            Assert.True(list.IsEqualDevice(again));
            Assert.Equal("^0x08", again.GetItem("IdTypeID").ValueMatch[0]);
        }

        [Fact]
        public void NomatchPatternWithoutMatchPatternsIsShownAlone()
        {
            clsSemanticId id = Read(CIDENT).GetItem("IdTypeID");

            // A null first argument gives no match patterns, only the nomatch pattern.
            id.SetValueRegExpr(null, "^0x09");

            Assert.Equal("^0x09", id.DisplayValue);
        }

        [Fact]
        public void CatalogueMatchScoresFullPartialAndNoMatch()
        {
            clsCatalogueMatch match = new clsCatalogueMatch(new clsFrameCatalogueNode("Pressure", QuaneVelEnumObjectTyp.CT_Device, null), Read(CIDENT), enumSupportLevel.Specific);

            // "0x0815" fits the pattern ^0x08 and the manufacturer is equal, so the score is the
            // full 100.
            Assert.Equal(100, match.CalculateMatchValue(Scan("26", "0x0815")));
            // Manufacturer matches, type does not: no base share, 8 - 3 of 14 id points.
            Assert.Equal(17, match.CalculateMatchValue(Scan("26", "0x0999")));
            // A different manufacturer scores below zero, whatever the type.
            Assert.True(match.CalculateMatchValue(Scan("77", "0x0999")) < 0);
        }
    }
}
