/*
 * Checks the KML readers against two small maps written to a temporary folder: a QGIS lane export,
 * and a map whose placemarks are named for lanes and a reference point. Each test writes its input
 * with Write, passes the file path to a reader and compares the result. xUnit creates a new
 * instance for every test, so each test gets its own folder, and Dispose removes it afterward. The
 * last test repeats the reads under a culture that uses a comma as the decimal separator.
 */
using System;
using System.Globalization;
using System.IO;
using NMEAGEN;
using Xunit;

namespace NMEAGEN.Tests
{
    public class KMLTests : IDisposable
    {
        // QGIS export: gid and rd_id come before each lane's LineString, in lon,lat order.
        const string QgisKml = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<kml xmlns=""http://www.opengis.net/kml/2.2"">
<Document><Folder>
  <Placemark>
    <ExtendedData><SchemaData schemaUrl=""#lanes"">
      <SimpleData name=""gid"">1</SimpleData>
      <SimpleData name=""rd_id"">R100</SimpleData>
    </SchemaData></ExtendedData>
    <LineString><coordinates>127.1,37.5 127.2,37.6</coordinates></LineString>
  </Placemark>
  <Placemark>
    <ExtendedData><SchemaData schemaUrl=""#lanes"">
      <SimpleData name=""gid"">2</SimpleData>
      <SimpleData name=""rd_id"">R200</SimpleData>
    </SchemaData></ExtendedData>
    <LineString><coordinates>127.3,37.7</coordinates></LineString>
  </Placemark>
  <Placemark>
    <ExtendedData><SchemaData schemaUrl=""#lanes"">
      <SimpleData name=""gid"">1</SimpleData>
      <SimpleData name=""rd_id"">R300</SimpleData>
    </SchemaData></ExtendedData>
    <LineString><coordinates>127.4,37.8</coordinates></LineString>
  </Placemark>
</Folder></Document>
</kml>";

        /// <summary>
        /// Lane placemarks hold either a MultiGeometry of Points or a LineString, with each point
        /// written as lon,lat,altitude.
        /// </summary>
        const string PlacemarkKml = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<kml xmlns=""http://www.opengis.net/kml/2.2"">
<Document>
  <name>Test Map</name>
  <Placemark><name>L1_in</name>
    <MultiGeometry>
      <Point><coordinates>127.1,37.5,0</coordinates></Point>
      <Point><coordinates>127.2,37.6,0</coordinates></Point>
    </MultiGeometry>
  </Placemark>
  <Placemark><name>refPoint</name>
    <Point><coordinates>127.05,37.45,0</coordinates></Point>
  </Placemark>
  <Placemark><name>L2_out</name>
    <LineString><coordinates>127.3,37.7,0 127.4,37.8,0</coordinates></LineString>
  </Placemark>
</Document>
</kml>";

        /// <summary>
        /// A field initializer runs once per instance, so each test gets a fresh folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("nmeagen").FullName;

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Takes latitude first and checks both values to nine decimals, so a reader that swaps the
        /// lon,lat order fails here.
        /// </summary>
        static void AssertCoord(double lat, double lon, WGS84Coord c)
        {
            Assert.Equal(lat, c.Latitude, 9);
            Assert.Equal(lon, c.Longitude, 9);
        }

        [Fact]
        public void ReadQGISMAPCoordinates_GroupsLanesByGid()
        {
            var map = KML.ReadQGISMAPCoordinates(Write("qgis.kml", QgisKml));

            // id is the rd_id of the last placemark, and laneid keeps one gid per placemark in
            // file order, duplicates included. lanecoords merges points by gid, so the two gid 1
            // placemarks form one lane of three points.
            Assert.Equal("R300", map.id);
            Assert.Equal(new[] { "1", "2", "1" }, map.laneid);
            Assert.Equal(2, map.lanecoords.Length);
            Assert.Equal(3, map.lanecoords[0].Length);
            AssertCoord(37.5, 127.1, map.lanecoords[0][0]);
            AssertCoord(37.6, 127.2, map.lanecoords[0][1]);
            AssertCoord(37.8, 127.4, map.lanecoords[0][2]);
            AssertCoord(37.7, 127.3, Assert.Single(map.lanecoords[1]));
            // The reference point equals the first point of the first lane.
            AssertCoord(37.5, 127.1, map.refpoint);
        }

        [Fact]
        public void ReadQGISMAPCoordinates_WithoutGid_FindsNoLane()
        {
            // This file has no gid SimpleData, so nothing is collected and refpoint stays null.
            var map = KML.ReadQGISMAPCoordinates(Write("nogid.kml", PlacemarkKml));

            Assert.Empty(map.laneid);
            Assert.Empty(map.lanecoords);
            Assert.Null(map.refpoint);
        }

        [Fact]
        public void PlacemarkReaders_ReadTheNamedPlacemark()
        {
            string path = Write("map.kml", PlacemarkKml);

            Assert.Equal("Test Map", KML.ReadMAPName(path));
            // Point readers print latitude before longitude with six decimals and end each entry
            // with a newline; lane nodes are numbered P0, P1 in document order.
            Assert.Equal("refPoint:37.450000,127.050000\n", KML.ReadRefPointPlacemark(path));
            Assert.Equal("L2_out", KML.ReadLaneDirPlacemark(path, "_out"));
            Assert.Equal("L1_in P0:37.500000,127.100000\nL1_in P1:37.600000,127.200000\n",
                KML.ReadLaneNodePlacemark(path, "L1_in"));

            // The altitude after each lon,lat pair is dropped.
            var line = KML.ReadLaneStringCoordinates(path, "L2_out");
            Assert.Equal(2, line.Length);
            AssertCoord(37.7, 127.3, line[0]);
            AssertCoord(37.8, 127.4, line[1]);
        }

        [Fact]
        public void PlacemarkReaders_MissingName_ReturnEmpty()
        {
            string path = Write("map.kml", PlacemarkKml);
            string qgis = Write("qgis.kml", QgisKml);

            // QgisKml has no Document name and no refPoint placemark. The string readers fall back
            // to an empty string, and the line reader returns an empty array rather than null.
            Assert.Equal("", KML.ReadMAPName(qgis));
            Assert.Equal("", KML.ReadRefPointPlacemark(qgis));
            Assert.Equal("", KML.ReadLaneDirPlacemark(path, "_up"));
            Assert.Equal("", KML.ReadLaneNodePlacemark(path, "L9_in"));
            Assert.Empty(KML.ReadLaneStringCoordinates(path, "L9_in"));
        }

        [Fact]
        public void Readers_ReadDotDecimalsUnderACommaCulture()
        {
            // The cloned invariant culture gets swapped separators, so any parsing or formatting
            // that used the current culture would no longer match the dot-decimal text.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            var saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = comma;
            try
            {
                string path = Write("map.kml", PlacemarkKml);

                AssertCoord(37.5, 127.1, KML.ReadQGISMAPCoordinates(Write("qgis.kml", QgisKml)).refpoint);
                Assert.Equal("refPoint:37.450000,127.050000\n", KML.ReadRefPointPlacemark(path));
                Assert.StartsWith("L1_in P0:37.500000,127.100000\n", KML.ReadLaneNodePlacemark(path, "L1_in"));
                AssertCoord(37.7, 127.3, KML.ReadLaneStringCoordinates(path, "L2_out")[0]);
            }
            finally
            {
                // Restored in finally so that a failed assertion doesn't leave the comma culture
                // on the thread for later tests.
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
