using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telnenia.Norrevan.Api.Models.V1.GeometryModule.Entities;

namespace Telnenia.Norrevan.Api.Models.V1.GeometryModule.Entities
{
    /// <summary>
    /// Registro de uma feição: geometria e atributos, nomes e valores na mesma ordem.
    /// </summary>
    public class ShortCellData
    {
        public int id { get; set; }
        public long epochstamp { get; set; }
        public ShortCellGeom the_geom { get; set; }
        public List<string> attributeNames { get; set; }
        public List<object> attributeValues { get; set; }
    }

    /// <summary>
    /// Geometria de um registro: um anel por lista, em x,y,x,y...; no POLYGON o primeiro é o
    /// contorno e os outros são furos.
    /// </summary>
    public class ShortCellGeom
    {
        public string geomtype { get; set; }
        public List<List<double>> coordinates { get; set; }
    }
}

namespace Telnenia.Norrevan.Api.Models.V1.GeometryModule.Business
{
    public static class GCGeomService
    {
        /// <summary>
        /// Converte a geometria do serviço em WKT: POINT, POLYLINE (como LINESTRING) ou POLYGON
        /// com furos.
        /// </summary>
        public static string WktFromCellGeom(ShortCellGeom cellGeom)
        {
            switch (cellGeom.geomtype)
            {
                case "POINT":
                    return "POINT (" + Coordinates(cellGeom.coordinates[0]) + ")";
                case "POLYLINE":
                    return "LINESTRING (" + Coordinates(cellGeom.coordinates[0]) + ")";
                case "POLYGON":
                    return "POLYGON (" + string.Join(", ", cellGeom.coordinates.Select(ring => "(" + Coordinates(ring) + ")")) + ")";
                default:
                    throw new ArgumentException("Tipo de geometria desconhecido: " + cellGeom.geomtype);
            }
        }

        private static string Coordinates(List<double> ring)
        {
            var points = new List<string>();
            for (var i = 0; i + 1 < ring.Count; i += 2)
            {
                points.Add(ring[i].ToString("R", CultureInfo.InvariantCulture) + " " +
                           ring[i + 1].ToString("R", CultureInfo.InvariantCulture));
            }
            return string.Join(", ", points);
        }
    }
}
