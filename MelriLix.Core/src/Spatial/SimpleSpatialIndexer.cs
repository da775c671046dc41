/*
 * Keeps BIM elements in a flat list plus an Id lookup and answers spatial questions with linear
 * scans rather than a tree. Each element's 2D position is read from its string parameters: a
 * "Location" of the form "x,y", or else a "BoundingBox" of the form "WxHxD". A box is treated as
 * anchored at the origin, spanning (0,0) to (W,H), with its centre at (W/2,H/2). BuildIndex must
 * run before any query; each call replaces the whole contents, and until then every query sees an
 * empty set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using NetTopologySuite.Geometries;

namespace MelriLix.Core.Spatial
{
    public class SimpleSpatialIndexer : ISpatialIndexer
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Scanned in insertion order by every query, so that order decides ties in FindNearest.
        /// </summary>
        private List<BimElement> _elements = new List<BimElement>();
        /// <summary>
        /// Filled by BuildIndex but not read by any query here.
        /// </summary>
        private Dictionary<string, BimElement> _elementById = new Dictionary<string, BimElement>();

        public SimpleSpatialIndexer(ILogger logger)
        {
            _logger = logger;
        }

        public void BuildIndex(IEnumerable<BimElement> elements)
        {
            var sw = Stopwatch.StartNew();
            // Materialised once so the source enumerable is not re-enumerated by each later query.
            _elements = elements.ToList();
            // ToDictionary throws on a duplicate or null Id. _elements has already been replaced
            // by then, so the two collections can end up describing different sets.
            _elementById = _elements.ToDictionary(e => e.Id);
            _logger.Info($"Index spatial simplifié construit: {_elements.Count} éléments en {sw.ElapsedMilliseconds}ms");
        }

        public List<BimElement> Query(Envelope boundingBox)
        {
            // Only "BoundingBox" is tested here, so an element with just a "Location" never
            // matches, whatever its position.
            return _elements.Where(e =>
                e.Parameters.TryGetValue("BoundingBox", out var bbox) &&
                IsInBoundingBox(bbox as string, boundingBox)
            ).ToList();
        }

        public List<BimElement> FindNearby(BimElement element, double radius)
        {
            // An element with no readable position has no neighbours, so the result is empty
            // rather than null.
            if (!TryGetCoordinate(element, out var coord))
                return new List<BimElement>();

            return _elements
                .Where(e => e.Id != element.Id)
                .Where(e => TryGetCoordinate(e, out _))
                .Where(e => CalculateDistance(coord, GetCoordinate(e)) <= radius)
                .ToList();
        }

        public BimElement FindNearest(Coordinate point, string category = null)
        {
            // Category is compared with ordinal, case-sensitive equality. A null or empty category
            // searches every element.
            var candidates = string.IsNullOrEmpty(category)
                ? _elements
                : _elements.Where(e => e.Category == category);

            BimElement nearest = null;
            double minDistance = double.MaxValue;

            foreach (var candidate in candidates)
            {
                if (TryGetCoordinate(candidate, out var coord))
                {
                    var dist = CalculateDistance(point, coord);
                    // Strict less-than keeps the earliest element among equal distances. The
                    // result stays null when no candidate has a readable position.
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearest = candidate;
                    }
                }
            }

            return nearest;
        }

        private bool TryGetCoordinate(BimElement element, out Coordinate coord)
        {
            coord = null;

            // "Location" wins over "BoundingBox". Numbers are parsed with the invariant culture, so
            // "1.5,2" reads as the two values 1.5 and 2.
            if (element.Parameters.TryGetValue("Location", out var loc) &&
                loc is string locStr)
            {
                var parts = locStr.Split(',');
                // Exactly two parts are required, so "1,2,3" fails here and the code falls through
                // to the "BoundingBox" parameter.
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    coord = new Coordinate(x, y);
                    return true;
                }
            }

            if (element.Parameters.TryGetValue("BoundingBox", out var bbox) &&
                bbox is string bboxStr)
            {
                var parts = bboxStr.Split('x');
                // Three parts are required, but the depth part is never parsed. With "4x2x3" the
                // centre is (2,1).
                if (parts.Length == 3 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
                {
                    coord = new Coordinate(width / 2, height / 2);
                    return true;
                }
            }

            return false;
        }

        private Coordinate GetCoordinate(BimElement element)
        {
            TryGetCoordinate(element, out var coord);
            // Callers filter with TryGetCoordinate first, so the (0,0) fallback is not reached
            // from FindNearby.
            return coord ?? new Coordinate(0, 0);
        }

        private double CalculateDistance(Coordinate a, Coordinate b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private bool IsInBoundingBox(string bboxStr, Envelope boundingBox)
        {
            if (string.IsNullOrEmpty(bboxStr)) return false;

            var parts = bboxStr.Split('x');
            if (parts.Length == 3 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
            {
                // The box always starts at the origin. For "4x2x3" it spans x 0..4 and y 0..2, and
                // any query envelope overlapping that region matches.
                var elementEnvelope = new Envelope(0, width, 0, height);
                return boundingBox.Intersects(elementEnvelope);
            }

            return false;
        }
    }
}
