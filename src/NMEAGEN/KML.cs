/*
 * Reads map data from KML files by scanning them forward with XmlReader. The data is a map name,
 * the refPoint placemark, lane placemark names, per-lane point lists and lane line strings. Each
 * public method opens its own reader on the path and walks to Placemark elements. It matches their
 * name text, reads the coordinates that follow, and closes the reader on each return, a thrown
 * exception included.
 * Tuples are read in KML's longitude,latitude order and become either WGS84Coord values or text
 * lines with six decimals. ReadQGISMAPCoordinates instead groups points by the SimpleData gid and
 * fills a MAPCoordinate. Numbers are read and written with the invariant culture's dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace NMEAGEN
{
    /// <summary>
    /// Holds one map's data. Of these fields, ReadQGISMAPCoordinates sets only id, laneid,
    /// lanecoords and refpoint. laneid holds every gid seen, duplicates included, while lanecoords
    /// has one array per distinct gid.
    /// </summary>
    public class MAPCoordinate
    {
        public string id;
        public WGS84Coord refpoint;
        public long speedlimit;
        public string[] laneid;
        public string[] lanename;
        public string[] approachid;
        public string[] lanedir;
        public string[] connLaneid; //listOfsegment id
        public string[] signalGroupid;
        public WGS84Coord[][] lanecoords;
    }

    internal class KML
    {
        private static string Substring(string str, string pattern)
        {
            string tmpstr = "";
            if (str != null)
            {
                if (str.Contains(pattern))
                {
                    tmpstr = str.Substring(pattern.Length);
                }
            }


            return tmpstr;
        }

        /// <summary>
        /// Returns the text of the first name element after the Document start tag. It returns an
        /// empty string when there is no Document or no name inside it.
        /// </summary>
        public static string ReadMAPName(string kmlPath)
        {
            string resultName = "";

            // XmlReader를 사용하여 KML 파일을 읽기 전용으로 엽니다.
            using XmlReader reader = XmlReader.Create(kmlPath);

            // XML 데이터 읽기
            while (reader.Read())
            {
                // 'Document' 요소가 발견되면
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                {
                    // 'Document' 요소 안에서 'name' 요소 검색
                    while (reader.Read())
                    {
                        // Depth is not tracked, so the first name anywhere after Document counts,
                        // including one inside a Folder or Placemark.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "name")
                        {
                            // 'name' 요소를 찾으면 그 값을 읽어 'Document'의 첫 번째 이름을 저장
                            resultName = reader.ReadElementContentAsString();
                            reader.Close(); // 리더 닫기
                            return resultName; // 첫 번째 이름을 찾으면 즉시 반환
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                        {
                            reader.Close(); // 리더 닫기
                            return resultName; // 'Document' 요소를 벗어나기 전에 이름을 찾지 못한 경우 현재까지의 이름 반환
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                {
                    reader.Close(); // 리더 닫기
                    return resultName; // 'Document' 요소를 벗어나며 이름을 찾지 못한 경우 빈 문자열 반환
                }
            }

            reader.Close(); // 리더 닫기
            return resultName; // 파일 끝에 도달했지만 이름을 찾지 못한 경우 빈 문자열 반환
        }
        
        /// <summary>
        /// Finds the Placemark named exactly refPoint and returns one "refPoint:lat,lon" line per
        /// coordinates element in it. It returns an empty string when no such Placemark exists.
        /// </summary>
        public static string ReadRefPointPlacemark(string kmlPath)
        {
            string tmpStr = "";
            bool readFlag = false;
            string resultStr = "";
            using XmlReader reader = XmlReader.Create(kmlPath);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                {
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Placemark")
                {
                    // Placemark에서 name과 coordinates 찾기
                    while (reader.Read())
                    {
                        // This loop does not stop at the end of the first Placemark. It keeps
                        // checking the names of later Placemarks until the Document closes or the
                        // file ends.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "name")
                        {
                            tmpStr = reader.ReadElementContentAsString();
                            if (tmpStr == "refPoint")
                            {
                                readFlag = true;
                                while (reader.Read())
                                {
                                    if (readFlag && reader.NodeType == XmlNodeType.Element && reader.Name == "coordinates")
                                    {
                                        // Splitting the whole text on commas uses only the first
                                        // tuple. For "127.1,37.5,0", index 0 is the longitude and
                                        // index 1 the latitude, and any later tuples are ignored.
                                        string[] coordinates = reader.ReadElementContentAsString().Split(',');
                                        if (coordinates.Length >= 2)
                                        {
                                            double lat = double.Parse(coordinates[1], CultureInfo.InvariantCulture);
                                            double lon = double.Parse(coordinates[0], CultureInfo.InvariantCulture);
                                            // Lines are appended, so each coordinates element in
                                            // the refPoint Placemark adds one line.
                                            resultStr += FormattableString.Invariant($"{tmpStr}:{lat:F6},{lon:F6}\n");
                                        }
                                    }

                                    // Returning at the end of the matched Placemark means only the
                                    // first refPoint is reported.
                                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Placemark")
                                    {
                                        reader.Close();
                                        return resultStr;
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                                    {
                                        reader.Close();
                                        return resultStr;
                                    }
                                }
                            }
                        }
                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                        {
                            reader.Close();
                            return resultStr;
                        }
                    }
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                    {
                        reader.Close();
                        return resultStr;
                    }
                }
            }
            reader.Close();
            return resultStr;
        }

        /// <summary>
        /// Returns the first Placemark name that contains laneiddir as a case-sensitive substring,
        /// or an empty string if none does.
        /// </summary>
        public static string ReadLaneDirPlacemark(string kmlPath, string laneiddir)
        {
            string tmpStr = "";

            // XmlReader를 사용하여 KML 파일을 읽기 전용으로 엽니다.
            using XmlReader reader = XmlReader.Create(kmlPath);

            // 첫 번째 Document 찾기
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                {
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Placemark")
                {
                    // Placemark에서 name과 coordinates 찾기
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "name")
                        {
                            tmpStr = reader.ReadElementContentAsString();
                            // For laneiddir "_in", the name "L1_in" matches and is returned whole.
                            if (tmpStr.Contains(laneiddir))
                            {
                                reader.Close();
                                return tmpStr;
                            }
                        }
                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                        {
                            tmpStr = "";
                            reader.Close();
                            return tmpStr; // Document 요소를 벗어나서 더 이상 찾을 요소가 없으므로 종료
                        }
                    }
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                    {
                        tmpStr = "";
                        reader.Close();
                        return tmpStr; // Document 요소를 벗어나서 더 이상 찾을 요소가 없으므로 종료
                    }
                }
            }
            reader.Close();
            return tmpStr;
        }

        /// <summary>
        /// Finds the first Placemark whose name equals laneid exactly. It lists the first tuple of
        /// each of its coordinates elements as "laneid Pn:lat,lon", with n counting from 0. It
        /// returns an empty string when nothing matches.
        /// </summary>
        public static string ReadLaneNodePlacemark(string kmlPath, string laneid)
        {
            string tmpStr = "";
            bool readFlag = false;
            int lanepointid = 0;
            string resultStr = "";
            using XmlReader reader = XmlReader.Create(kmlPath);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                {
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Placemark")
                {
                    // Placemark에서 name과 coordinates 찾기
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "name")
                        {
                            tmpStr = reader.ReadElementContentAsString();
                            if (tmpStr == laneid)
                            {
                                readFlag = true;
                                // Reset here so numbering starts at P0 for the matched Placemark.
                                lanepointid = 0;
                                while (reader.Read())
                                {
                                    if (readFlag && reader.NodeType == XmlNodeType.Element && reader.Name == "coordinates")
                                    {
                                        string[] coordinates = reader.ReadElementContentAsString().Split(',');
                                        if (coordinates.Length >= 2)
                                        {
                                            double lat = double.Parse(coordinates[1], CultureInfo.InvariantCulture);
                                            double lon = double.Parse(coordinates[0], CultureInfo.InvariantCulture);
                                            resultStr += FormattableString.Invariant($"{tmpStr} P{lanepointid}:{lat:F6},{lon:F6}\n");
                                            lanepointid++;
                                        }
                                    }

                                    // Stops at the end of the matched Placemark, so a later
                                    // Placemark with the same name is not read.
                                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Placemark")
                                    {
                                        reader.Close();
                                        return resultStr;
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                                    {
                                        reader.Close();
                                        return resultStr;
                                    }
                                }
                            }
                        }
                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                        {
                            reader.Close();
                            return resultStr;
                        }
                    }
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Document")
                    {
                        reader.Close();
                        return resultStr;
                    }
                }
            }
            reader.Close();
            return resultStr;
        }

        /// <summary>
        /// Collects every longitude,latitude tuple from the first coordinates element after each
        /// Placemark whose name equals lanename. It returns them in file order, or an empty array
        /// when nothing matches.
        /// </summary>
        public static WGS84Coord[] ReadLaneStringCoordinates(string kmlPath, string lanename)
        {
            List<WGS84Coord> coordinatesList = new List<WGS84Coord>();

            // XmlReader를 사용하여 KML 파일을 읽기 전용으로 엽니다.
            using XmlReader reader = XmlReader.Create(kmlPath);

            // 첫 번째 Document 찾기
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                {
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Placemark")
                {
                    // Placemark에서 name과 coordinates 찾기
                    while (reader.Read())
                    {
                        // The && short-circuit calls ReadElementContentAsString only on a name
                        // element. That call consumes the element and moves the reader past it.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "name" && reader.ReadElementContentAsString() == lanename)
                        {
                            while (reader.Read())
                            {
                                if (reader.IsStartElement() && reader.Name == "coordinates")
                                {
                                    // One Read moves onto the text node that holds the tuples. An
                                    // empty element leaves Value empty and adds nothing.
                                    reader.Read(); // 좌표 데이터로 이동
                                    // For "127.1,37.5,0 127.2,37.6,0" this yields two tuples. Each
                                    // is then split into longitude, latitude and an ignored
                                    // altitude.
                                    string[] coordinates = reader.Value.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string coord in coordinates)
                                    {
                                        string[] latLon = coord.Split(',');
                                        if (latLon.Length >= 2)
                                        {
                                            double lon = double.Parse(latLon[0], CultureInfo.InvariantCulture);
                                            double lat = double.Parse(latLon[1], CultureInfo.InvariantCulture);
                                            coordinatesList.Add(new WGS84Coord(lat, lon));
                                        }
                                    }
                                    // The middle loop keeps scanning to the end of the file, so
                                    // another Placemark with the same name appends its points
                                    // after these.
                                    break; // 좌표 데이터를 찾았으므로 내부 루프 종료
                                }
                            }
                        }
                    }
                }
            }
            reader.Close();

            return coordinatesList.ToArray(); // 리스트를 배열로 변환하여 반환
        }

        //kml from qgis
        public static MAPCoordinate ReadQGISMAPCoordinates(string kmlPath)
        {
            // 딕셔너리를 사용하여 gid와 해당 gid에 속하는 좌표를 저장
            Dictionary<string, List<WGS84Coord>> dict = new Dictionary<string, List<WGS84Coord>>();
            // Each coordinates element is appended to the list of the most recent gid, so a gid
            // must come before the coordinates it owns.
            MAPCoordinate coordinates = new MAPCoordinate();
            List<string> gidlist = new List<string>();

            // XmlReader를 사용하여 KML 파일을 읽기 전용으로 엽니다.
            using XmlReader reader = XmlReader.Create(kmlPath);
            // 현재 처리 중인 gid
            string? currentGid = null;

            // XML 데이터 읽기
            while (reader.Read())
            {
                // gid 요소를 찾으면, 그 값을 읽어 currentGid에 저장
                if (reader.IsStartElement() && reader.Name == "SimpleData")
                {
                    // Only the name attribute tells the fields apart; SimpleData fields other than
                    // gid and rd_id are skipped.
                    string cell = reader.GetAttribute("name");
                    if (cell == "gid")
                    {
                        // The value is the text node right after the start tag, reached with one
                        // Read.
                        reader.Read(); // gid 요소의 값을 읽기 위해 Read() 메서드 호출
                        currentGid = reader.Value;
                        // A repeated gid is added to gidlist again, while its points join the
                        // existing dictionary list.
                        gidlist.Add(currentGid);
                        // 해당 gid가 딕셔너리에 없으면 초기화
                        if (!dict.ContainsKey(currentGid))
                        {
                            dict[currentGid] = new List<WGS84Coord>();
                        }
                    }

                    if (cell == "rd_id")
                    {
                        reader.Read(); // rd_id 요소의 값을 읽기 위해 Read() 메서드 호출
                        // Each rd_id overwrites the previous one, so id ends up holding the last
                        // one in the file.
                        coordinates.id = reader.Value;
                    }
                }
                // coordinates 요소를 찾으면, 좌표 데이터를 읽어 현재 gid에 속하는 좌표 리스트에 추가
                if (reader.IsStartElement() && reader.Name == "coordinates")
                {
                    reader.Read(); // coordinates 요소의 값을 읽기 위해 Read() 메서드 호출
                    if (currentGid != null)
                    {
                        string[] coords = reader.Value.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var coord in coords)
                        {
                            string[] latLon = coord.Split(',');
                            // For "127.1,37.5", lat gets 127.1 and lon gets 37.5. The constructor
                            // call swaps them, so Latitude becomes 37.5 and Longitude 127.1.
                            double lat = double.Parse(latLon[0], CultureInfo.InvariantCulture);
                            double lon = double.Parse(latLon[1], CultureInfo.InvariantCulture);
                            dict[currentGid].Add(new WGS84Coord(lon, lat));
                        }
                    }
                }
            }
            coordinates.laneid = gidlist.ToArray();
            // Creates one array per distinct gid, filled in the dictionary's enumeration order; i
            // ends as the number of lanes.
            coordinates.lanecoords = new WGS84Coord[dict.Count][];
            int i = 0;
            foreach (var pair in dict)
            {
                coordinates.lanecoords[i] = pair.Value.ToArray();
                i = i + 1;
            }

            // 좌표가 있는 첫 번째 차선의 첫 좌표를 기준점으로 사용
            if (i > 0)
            {
                // The first point of the first lane that has one becomes the reference point. When
                // no gid is found, or no lane has a point, refpoint keeps its default.
                coordinates.refpoint = coordinates.lanecoords.FirstOrDefault(lane => lane.Length > 0)?[0];
            }

            return coordinates;
        }
    }
}
