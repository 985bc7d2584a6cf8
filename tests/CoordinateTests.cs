/*
 * Checks the static Coordinate helpers against hand-worked cases: UTM conversion and back, zone
 * numbering, degree-minute packing, grid distance, bearing, stepping along a heading and the
 * ahead-or-behind test. Each test builds WGS84Coord values directly and compares them with an
 * xUnit precision, which rounds both sides to that many decimals.
 */
using NMEAGEN;
using Xunit;

namespace NMEAGEN.Tests
{
    public class CoordinateTests
    {
        /// <summary>
        /// Lies in zone 52, which spans 126°E to 132°E, so the conversions below pass 52
        /// explicitly.
        /// </summary>
        static readonly WGS84Coord Seoul = new WGS84Coord(37.566512345, 126.978012345);

        [Fact]
        public void WGS84toUTM_RoundTripsAndHitsTheCentralMeridian()
        {
            // Zone 52's central meridian is 129°E: on the equator it is easting 500000, northing 0.
            var origin = Coordinate.WGS84toUTM(new WGS84Coord(0, 129), 52);
            Assert.Equal(500000, origin.Easting, 2);
            Assert.Equal(0, origin.Northing, 2);

            // The round trip must restore both angles to six decimals, which is about 0.1 m of
            // latitude.
            var utm = Coordinate.WGS84toUTM(Seoul, 52);
            var back = Coordinate.UTMtoWGS84(utm, 52);
            Assert.Equal(Seoul.Latitude, back.Latitude, 6);
            Assert.Equal(Seoul.Longitude, back.Longitude, 6);
        }

        [Fact]
        public void GetZoneNumber_CountsSixDegreeZonesFrom180West()
        {
            // 126.0 gives 51 but 127.0 gives 52, so a longitude exactly on a zone edge counts
            // toward the western zone; -177 falls in zone 1, which runs from 180°W to 174°W.
            Assert.Equal(52, Coordinate.GetZoneNumber(127.0));
            Assert.Equal(51, Coordinate.GetZoneNumber(126.0));
            Assert.Equal(1, Coordinate.GetZoneNumber(-177.0));
        }

        [Fact]
        public void DegreeMinutePacking_BothWays()
        {
            // 37.5° is 37° 30', packed as 3730; 127.25° is 127° 15', packed as 12715.
            var gps = Coordinate.WGS84toGPS(new GPSCoord(37.5, 127.25));
            Assert.Equal(3730, gps.Latitude, 9);
            Assert.Equal(12715, gps.Longitude, 9);

            // South and west keep the minutes on the same side as the degrees.
            var southWest = Coordinate.WGS84toGPS(new GPSCoord(-37.5, -127.25));
            Assert.Equal(-3730, southWest.Latitude, 9);
            Assert.Equal(-12715, southWest.Longitude, 9);

            var wgs = Coordinate.GPStoWGS84(new WGS84Coord(37.5, 127.25));
            Assert.Equal(3730, wgs.Latitude, 9);
            Assert.Equal(12715, wgs.Longitude, 9);
        }

        [Fact]
        public void Distance_MeasuresOnTheUTMGrid()
        {
            // A step of 300 m and 400 m on the two axes makes a 3-4-5 triangle, so both distance
            // overloads must report 500 m.
            var moved = Coordinate.AddXYDistance(Seoul, 300, 400);

            Assert.Equal(500, Coordinate.distance(Seoul, moved), 1);
            Assert.Equal(500, Coordinate.distance(Seoul.Latitude, Seoul.Longitude, moved.Latitude, moved.Longitude), 1);

            // 126°E parts zones 51 and 52: a step across it is still measured on one grid.
            var west = new WGS84Coord(37.5, 125.9999);
            var east = Coordinate.AddXYDistance(west, 30, 40);
            // The start at 125.9999 is in zone 51, while the 30 m step ends in 52; the legs 30 and
            // 40 still give 50 m.
            Assert.Equal(52, Coordinate.GetZoneNumber(east.Longitude));
            Assert.Equal(50, Coordinate.distance(west, east), 1);
            Assert.Equal(50, Coordinate.distance(west.Latitude, west.Longitude, east.Latitude, east.Longitude), 1);
        }

        [Fact]
        public void GetDegree_IsClockwiseFromNorth()
        {
            // Unit steps along each axis fix the convention: north is 0, east is 90, and west is
            // 270 rather than -90.
            var o = new WGS84Coord(0, 0);
            Assert.Equal(0, Coordinate.GetDegree(o, new WGS84Coord(1, 0)), 6);
            Assert.Equal(90, Coordinate.GetDegree(o, new WGS84Coord(0, 1)), 6);
            Assert.Equal(270, Coordinate.GetDegree(o, new WGS84Coord(0, -1)), 6);
        }

        [Fact]
        public void GetCoordinates_MovesAlongTheHeading()
        {
            var east = Coordinate.GetCoordinates(Seoul, 10, 90);
            Assert.Equal(10, Coordinate.distance(Seoul, east), 1);
            Assert.True(east.Longitude > Seoul.Longitude);
            Assert.Equal(Seoul.Latitude, east.Latitude, 4);

            // A zero distance still returns a new object, not the input, with equal coordinates.
            var same = Coordinate.GetCoordinates(Seoul, 0, 90);
            Assert.NotSame(Seoul, same);
            Assert.Equal(Seoul.Latitude, same.Latitude);
            Assert.Equal(Seoul.Longitude, same.Longitude);
        }

        [Fact]
        public void IsFrontRear_AheadAndBehind()
        {
            var ne = new WGS84Coord(37.51, 127.01);
            var sw = new WGS84Coord(37.49, 126.99);
            var c = new WGS84Coord(37.5, 127.0);

            // ne and sw sit 0.01° on either side of c, so heading 45 puts ne ahead (1) and sw
            // behind (-1); 225 swaps them, and c against itself gives 0.
            Assert.Equal(1, Coordinate.IsFrontRear(c, ne, 45));
            Assert.Equal(-1, Coordinate.IsFrontRear(c, sw, 45));
            Assert.Equal(1, Coordinate.IsFrontRear(c, sw, 225));
            Assert.Equal(-1, Coordinate.IsFrontRear(c, ne, 225));
            Assert.Equal(0, Coordinate.IsFrontRear(c, c, 45));
        }

        [Fact]
        public void IsFrontRear_AxisHeadingsAnd360()
        {
            var c = new WGS84Coord(37.5, 127.0);
            var north = new WGS84Coord(37.6, 127.0);
            var east = new WGS84Coord(37.5, 127.1);

            Assert.Equal(1, Coordinate.IsFrontRear(c, north, 0));
            Assert.Equal(-1, Coordinate.IsFrontRear(c, north, 180));
            Assert.Equal(1, Coordinate.IsFrontRear(c, east, 90));
            Assert.Equal(-1, Coordinate.IsFrontRear(c, east, 270));
            Assert.Equal(0, Coordinate.IsFrontRear(c, c, 90));
            // Heading 360 is expected to give 0 even for a point due north, unlike heading 0.
            Assert.Equal(0, Coordinate.IsFrontRear(c, north, 360));
        }
    }
}
