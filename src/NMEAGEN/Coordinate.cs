/*
 * Converts positions between WGS84 latitude/longitude, UTM easting/northing and a degrees × 100 +
 * minutes form, and builds measurements on the UTM grid. AddXYDistance is the shared step: it
 * projects a point into the zone from GetZoneNumber, shifts it in metres and projects it back.
 * GetLatitude, GetLongitude and GetCoordinates use AddXYDistance, and IsFrontRear uses
 * GetCoordinates. No state is kept between calls, and every conversion builds its own ProjNet
 * transform.
 */
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace NMEAGEN
{
    //변환함수에서 isNorth는 북반구인 경우 항상 true이고 남반구는 false임
    internal class Coordinate
    {
        /// <summary>
        /// Zones are six degrees wide, counting east from 180°W. For longitude 127.0, (127 + 180) /
        /// 6 = 51.17 rounds up to 52. Longitude 126.0 gives exactly 51, so a longitude on a zone
        /// edge falls in the western zone.
        /// </summary>
        public static int GetZoneNumber(double longitude)
        {
            // 경도에서 +180를 한 후, 6으로 나눔
            double tmp = (longitude + 180) / 6;

            // Ceiling 함수로 소수점 이하를 올림
            return (int)Math.Ceiling(tmp);
        }

        /// <summary>
        /// Easting and northing are metres in the given zone, and the flag picks the northern or
        /// southern UTM definition.
        /// </summary>
        public static WGS84Coord UTMtoWGS84(UTMCoord coord, int zone, bool isNorth = true)
        {
            double x = coord.Easting;
            double y = coord.Northing;

            // UTM 좌표계 정의
            var utmCoordSys = ProjectedCoordinateSystem.WGS84_UTM(zone, isNorth);

            // WGS84 좌표계 정의
            var wgs84CoordSys = GeographicCoordinateSystem.WGS84;

            // 좌표 변환 생성
            var transformFactory = new CoordinateTransformationFactory();
            var utmToWgs84 = transformFactory.CreateFromCoordinateSystems(utmCoordSys, wgs84CoordSys);

            // 변환할 UTM 좌표 배열
            double[] utmCoords = { x, y };

            // UTM -> WGS84 변환
            double[] wgs84Coords = utmToWgs84.MathTransform.Transform(utmCoords);
            // The geographic side comes back in longitude, latitude order, so index 0 is the
            // longitude.
            double longitude = Math.Round(wgs84Coords[0], 7);
            double latitude = Math.Round(wgs84Coords[1], 7);
            return new WGS84Coord(latitude, longitude);
        }

        public static UTMCoord WGS84toUTM(WGS84Coord coord, int zone, bool isNorth = true)
        {
            double lat = coord.Latitude;
            double lon = coord.Longitude;

            // WGS84 좌표계 정의
            var wgs84CoordSys = GeographicCoordinateSystem.WGS84;

            // UTM 좌표계 정의
            var utmCoordSys = ProjectedCoordinateSystem.WGS84_UTM(zone, isNorth);

            // 좌표 변환 생성
            var transformFactory = new CoordinateTransformationFactory();
            var wgs84ToUtm = transformFactory.CreateFromCoordinateSystems(wgs84CoordSys, utmCoordSys);

            // 변환할 WGS84 좌표 배열
            double[] wgs84Coords = { lon, lat };

            // WGS84 -> UTM 변환
            double[] utmCoords = wgs84ToUtm.MathTransform.Transform(wgs84Coords);
            // Rounding to centimetres means a WGS84→UTM→WGS84 round trip can differ slightly from
            // the input.
            double x = Math.Round(utmCoords[0], 2);
            double y = Math.Round(utmCoords[1], 2);
            return new UTMCoord(x, y);
        }

        /// <summary>
        /// Packs each value as whole degrees × 100 + minutes. For latitude 37.5, Truncate gives 37
        /// and 0.5 × 60 = 30 minutes, so the result is 3730; -37.5 gives -3730.
        /// </summary>
        public static WGS84Coord WGS84toGPS(GPSCoord coord)
        {
            double x = coord.Latitude;
            double y = coord.Longitude;
            double x1 = Math.Truncate(x);
            double x2 = (x - x1) * 60;
            double y1 = Math.Truncate(y);
            double y2 = (y - y1) * 60;
            double lat = x1 * 100 + x2;
            double lon = y1 * 100 + y2;
            return new WGS84Coord(lat, lon);
        }

        /// <summary>
        /// Uses the same packing, with the (int) cast truncating toward zero, and the result is
        /// rounded to five decimals. Longitude 127.25 gives 127 × 100 + 0.25 × 60 = 12715.
        /// </summary>
        public static GPSCoord GPStoWGS84(WGS84Coord coord)
        {
            int v1 = (int)coord.Latitude;
            double v2 = coord.Latitude - Math.Truncate(coord.Latitude);
            int v3 = (int)coord.Longitude;
            double v4 = coord.Longitude - Math.Truncate(coord.Longitude);
            double lat = Math.Round(v1 * 100 + v2 * 60, 5);//소숫점 5자리에서 반올림
            double lon = Math.Round(v3 * 100 + v4 * 60, 5);
            return new GPSCoord(lat, lon);
        }

        /// <summary>
        /// The zone of the starting longitude is used for both projections, so the offset is
        /// applied on one grid. deltaX moves east and deltaY moves north, both in metres, with the
        /// northern-hemisphere default.
        /// </summary>
        public static WGS84Coord AddXYDistance(WGS84Coord coord, double deltaX, double deltaY)
        {
            int zone = GetZoneNumber(coord.Longitude);
            UTMCoord utmCoord = Coordinate.WGS84toUTM(coord, zone);
            double x = utmCoord.Easting + deltaX;
            double y = utmCoord.Northing + deltaY;
            return Coordinate.UTMtoWGS84(new UTMCoord(x, y), zone);
        }

        public static double distancexy(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));
        }

        /// <summary>
        /// distance between two point (unit:meter)
        /// </summary>
        /// <param name="slat">start latitude</param>
        /// <param name="slon">start longitude</param>
        /// <param name="dlat">dest latitude</param>
        /// <param name="dlon">dest longitude</param>
        /// <returns>distance</returns>
        public static double distance(double slat, double slon, double dlat, double dlon)
        {
            // Both endpoints are projected into the zone of the start longitude, so the metre
            // values lie on one grid, then the straight-line distance between them is returned.
            int zone = GetZoneNumber(slon);
            UTMCoord spos = Coordinate.WGS84toUTM(new WGS84Coord(slat, slon), zone);
            UTMCoord dpos = Coordinate.WGS84toUTM(new WGS84Coord(dlat, dlon), zone);
            return Coordinate.distancexy(spos.Easting, spos.Northing, dpos.Easting, dpos.Northing);
        }

        public static double distance(WGS84Coord spos, WGS84Coord dpos)
        {
            int zone = GetZoneNumber(spos.Longitude);
            UTMCoord sutmpos = Coordinate.WGS84toUTM(spos, zone);
            UTMCoord dutmpos = Coordinate.WGS84toUTM(dpos, zone);
            return Coordinate.distancexy(sutmpos.Easting, sutmpos.Northing, dutmpos.Easting, dutmpos.Northing);
        }

        // 라디안 변환 함수
        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        // 도 변환 함수
        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        // 방위각 계산 함수
        public static double GetDegree(WGS84Coord pcoord, WGS84Coord ncoord)
        {
            // Computes the initial great-circle bearing from pcoord to ncoord, clockwise from
            // north. y and x are the east and north parts passed to Atan2.
            double deltaLong = ToRadians(ncoord.Longitude - pcoord.Longitude);
            double y = Math.Sin(deltaLong) * Math.Cos(ToRadians(ncoord.Latitude));
            double x = Math.Cos(ToRadians(pcoord.Latitude)) * Math.Sin(ToRadians(ncoord.Latitude)) - Math.Sin(ToRadians(pcoord.Latitude)) * Math.Cos(ToRadians(ncoord.Latitude)) * Math.Cos(deltaLong);

            // For pcoord (0,0) and ncoord (0,1), x is 0 and y is positive, so Atan2 gives π/2,
            // which is 90° (due east). A result of -90° becomes (-90 + 360) % 360 = 270.
            double bearing = Math.Atan2(y, x);

            // 라디안 값을 각도로 변환하고 -180.0 ~ 180.0 범위를 0.0 ~ 360.0 범위로 조정
            bearing = (ToDegrees(bearing) + 360) % 360;

            return bearing;
        }

        /// <summary>
        /// Moves the point north by distance metres and keeps only the new latitude; a negative
        /// distance moves south.
        /// </summary>
        public static double GetLatitude(WGS84Coord cd, double distance)
        {
            return AddXYDistance(cd, 0, distance).Latitude;
        }

        public static double GetLongitude(WGS84Coord cd, double distance)
        {
            return AddXYDistance(cd, distance, 0).Longitude;
        }

        public static WGS84Coord GetCoordinates(WGS84Coord scd, double distance, double heading)
        {
            WGS84Coord dcd = new WGS84Coord(scd.Latitude, scd.Longitude);
            // A distance of zero or less returns a copy of the start point without projecting.
            if (distance > 0)
            {
                // Sine gives the east offset and cosine the north offset. Heading 90 with distance
                // 10 gives about 10 m east and 0 m north.
                double dr_x = distance * Math.Sin(ToRadians(heading));
                double dr_y = distance * Math.Cos(ToRadians(heading));
                dcd = AddXYDistance(scd, dr_x, dr_y);
            }

            return dcd;
        }

        /// <summary>
        /// Tests on which side of the line through dcd, perpendicular to heading, scd lies. It
        /// returns 1 when dcd is ahead of scd in the heading direction and -1 when dcd is behind.
        /// It returns 0 when scd is on the line, when the points coincide for a non-axis heading,
        /// or when the heading is 360. For heading 90, scd longitude 127.0 and dcd longitude 127.1
        /// give 1.
        /// </summary>
        public static int IsFrontRear(WGS84Coord scd, WGS84Coord dcd, double heading)
        {
            int ret = 0; //앞:1, 뒤:-1, 오류: 0
            int l_or_b = 0; //1:x축의 선분방향, 2:y축의 선분방향, 다른축의 선분방향: 0
            double s = 0;
            double deltaX = 0;
            double baseX = 0;
            WGS84Coord dcd2 = new WGS84Coord(0, 0);
            double distance = 1000;

            if (heading == 360.0) return ret;
            // For axis headings the perpendicular is parallel to an axis, so the slope is skipped
            // and latitude or longitude is compared directly in the else branch.
            if (heading == 0.0 || heading == 180.0) { s = 0; l_or_b = 2; }
            else if (heading == 90.0 || heading == 270.0) { s = 0; l_or_b = 1; }
            else
            {
                if (scd.Latitude == dcd.Latitude && scd.Longitude == dcd.Longitude) return ret;
                // The point 1000 m away at heading + 90 lies on the perpendicular. s is latitude
                // change per degree of longitude, measured in degrees, not metres.
                dcd2 = GetCoordinates(dcd, distance, heading + 90); // y=sx+lat1-s*lng1
                s = (dcd2.Latitude - dcd.Latitude) / (dcd2.Longitude - dcd.Longitude);
            }
            if (s != 0)
            {
                // The sign of s·(scd.Lon − dcd.Lon) − (scd.Lat − dcd.Lat) tells the side. For
                // heading 45 the slope is negative, so a scd south-west of dcd gives a positive
                // value and a result of 1.
                deltaX = (s * scd.Longitude - s * dcd.Longitude - scd.Latitude + dcd.Latitude);
                // For southward headings the slope's sign reverses the meaning of deltaX, so the
                // results are swapped.
                if ((0.0 < heading && heading < 90.0) || (270.0 < heading && heading < 360.0))
                {
                    if (deltaX > 0) ret = 1;
                    else if (deltaX == 0) ret = 0;
                    else ret = -1;
                }
                else
                {
                    if (deltaX > 0) ret = -1;
                    else if (deltaX == 0) ret = 0;
                    else ret = 1;
                }
            }
            else
            {
                if (l_or_b == 1) { deltaX = scd.Longitude; baseX = dcd.Longitude; }
                else { deltaX = scd.Latitude; baseX = dcd.Latitude; }
                // Headings 180 and 270 point toward smaller values, so a larger scd value means
                // dcd is ahead.
                if (heading == 180.0 || (heading == 270.0))
                {
                    if (deltaX > baseX) ret = 1;
                    else if (deltaX == baseX) ret = 0;
                    else ret = -1;
                }
                else
                {
                    if (deltaX > baseX) ret = -1;
                    else if (deltaX == baseX) ret = 0;
                    else ret = 1;
                }
            }
            return ret;
        }
    }
}
