/*
 * Supports the external QuadWild quad remesher. It provides a result record for edge recovery, a
 * polyline model edge that caches its box and segment lengths and derives distance tolerances from
 * them, static helpers that write configuration files, quote paths and run mesher stages, and a
 * writer for the transfinite face file. Each configuration file is copied from a template, with
 * named key lines replaced and extra option lines appended. RunStage then starts an executable,
 * keeps its last output lines and checks that the expected files were written. The types share no
 * state, and the runtime and transfinite helpers are static and work through the file system.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Holds the outcome of an edge recovery as read-only values that are set only by a
    /// constructor.
    /// </summary>
    public class QuadWildEdgeRecoveryInfo
    {
        // Variables
        bool _success;
        int _edgeCount;
        int _segmentCount;
        int _freeEdgeCount;
        int _faceCount;
        bool _usedFallback;
        string _warning;
        string _faceWarning;

        // Properties
        public bool Success => _success;
        public int EdgeCount => _edgeCount;
        public int SegmentCount => _segmentCount;
        public int FreeEdgeCount => _freeEdgeCount;
        public int FaceCount => _faceCount;
        public bool UsedFallback => _usedFallback;
        public string Warning => _warning;
        public string FaceWarning => _faceWarning;

        // Constructors
        public QuadWildEdgeRecoveryInfo(bool success, int edgeCount, int segmentCount,
                                        bool usedFallback, string warning)
            : this(success, edgeCount, segmentCount, 0, 0, usedFallback, warning, null)
        {
        }

        /// <summary>
        /// Stores every argument as given, without validation; the shorter constructor passes zero
        /// free edges, zero faces and a null face warning.
        /// </summary>
        public QuadWildEdgeRecoveryInfo(bool success, int edgeCount, int segmentCount,
                                        int freeEdgeCount, int faceCount,
                                        bool usedFallback, string warning,
                                        string faceWarning)
        {
            _success = success;
            _edgeCount = edgeCount;
            _segmentCount = segmentCount;
            _freeEdgeCount = freeEdgeCount;
            _faceCount = faceCount;
            _usedFallback = usedFallback;
            _warning = warning;
            _faceWarning = faceWarning;
        }
    }

    /// <summary>
    /// A model edge stored as an open or closed polyline of 3D points with parallel node ids. The
    /// constructor computes the bounding box, the total length and the median segment length once.
    /// The tolerance helpers scale with those values, the model diagonal and a caller's mesh edge
    /// length.
    /// </summary>
    public class QuadWildModelEdge
    {
        // These factors compare the allowed distance with geometric lengths
        // on the model edge.
        const double MinimumRelativeTolerance = 1e-7;
        /// <summary>
        /// The strict factors feed GetTubeTolerance when relaxed is false and the relaxed ones when
        /// it is true. RelaxedMinimumToleranceFactor raises the diagonal-based floor from 1e-7 to
        /// 1e-6 of the diagonal. The anchor factor is used by GetAnchorSearchRadius and the
        /// coverage factors by GetCoverageTolerance.
        /// </summary>
        const double StrictSegmentToleranceFactor = 0.06;
        const double RelaxedSegmentToleranceFactor = 0.2;
        const double StrictMeshToleranceFactor = 0.1;
        const double RelaxedMeshToleranceFactor = 0.25;
        const double RelaxedMinimumToleranceFactor = 10;
        const double AnchorMeshToleranceFactor = 0.75;
        const double CoverageToleranceFactor = 1.5;
        const double CoverageMeshToleranceFactor = 0.35;
        const double CoverageLengthFactor = 0.03;

        // Variables
        int _id;
        /// <summary>
        /// The constructor stores the caller's arrays themselves, so later changes to them are not
        /// reflected in the cached box and lengths.
        /// </summary>
        double[][] _points;
        /// <summary>
        /// Parallel to _points; the constructor rejects arrays of different lengths.
        /// </summary>
        int[] _nodeIds;
        bool _isClosed;
        bool _isOnFreeBoundary;
        double _length;
        /// <summary>
        /// Median of the nonzero segment lengths only, taking the upper middle element for an even
        /// count; 0 when every segment has zero length.
        /// </summary>
        double _medianSegmentLength;
        double[] _boxMin;
        double[] _boxMax;
        /// <summary>
        /// Positive and finite by construction, because every tolerance floor is a multiple of it.
        /// </summary>
        double _modelDiagonal;

        // Properties
        public int Id => _id;
        public double[][] Points => _points;
        public int[] NodeIds => _nodeIds;
        public bool IsClosed => _isClosed;
        public bool IsOnFreeBoundary => _isOnFreeBoundary;
        public double Length => _length;
        public double MedianSegmentLength => _medianSegmentLength;
        public double[] BoxMin => _boxMin;
        public double[] BoxMax => _boxMax;
        public double ModelDiagonal => _modelDiagonal;
        /// <summary>
        /// A closed edge also counts the segment from the last point back to the first, so four
        /// points give four segments when closed and three when open.
        /// </summary>
        public int SegmentCount => _isClosed ? _points.Length : _points.Length - 1;
        public int StartNodeId => _nodeIds[0];
        /// <summary>
        /// For a closed edge this is the last stored node, and the closing segment runs from it
        /// back to StartNodeId.
        /// </summary>
        public int EndNodeId => _nodeIds[_nodeIds.Length - 1];
        public double[] StartPoint => _points[0];
        public double[] EndPoint => _points[_points.Length - 1];

        // Constructors
        public QuadWildModelEdge(int id, double[][] points, int[] nodeIds,
                                 bool isClosed, bool isOnFreeBoundary,
                                 double modelDiagonal)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (nodeIds == null) throw new ArgumentNullException(nameof(nodeIds));
            if (points.Length != nodeIds.Length)
                throw new CaeException("Model edge " + id.ToString() +
                                       " has a mismatched point and node count.");
            // A closed loop needs three points to enclose anything, and an open edge needs two for
            // one segment.
            int minimumPointCount = isClosed ? 3 : 2;
            if (points.Length < minimumPointCount)
                throw new CaeException("Model edge " + id.ToString() +
                                       " does not contain enough points.");
            // NaN fails the <= test, so it must be rejected separately.
            if (modelDiagonal <= 0 || double.IsNaN(modelDiagonal) ||
                double.IsInfinity(modelDiagonal))
                throw new CaeException("The QuadWild model-edge geometry " +
                                       "is degenerate.");
            _id = id;
            _points = points;
            _nodeIds = nodeIds;
            _isClosed = isClosed;
            _isOnFreeBoundary = isOnFreeBoundary;
            _modelDiagonal = modelDiagonal;
            // Both computations call SegmentCount, which reads _points and _isClosed, so the
            // fields must be assigned first.
            ComputeBoundingBox();
            ComputeLengths();
        }

        // Methods
        public void GetSegment(int index, out double[] start, out double[] end)
        {
            // The last segment of a closed edge wraps around to the first point.
            start = _points[index];
            // Only the last index of a closed edge wraps. For example, with four points, index 3
            // ends at point 0, while an open edge never asks for that index.
            end = _points[(index + 1) == _points.Length ? 0 : index + 1];
        }

        /// <summary>
        /// Returns the smallest squared distance from the point to any segment, avoiding a square
        /// root; compare the result with a squared tolerance. The constructor guarantees at least
        /// one segment, so double.MaxValue is never returned.
        /// </summary>
        public double GetDistanceSquared(double x, double y, double z)
        {
            double distance = double.MaxValue;
            int segmentCount = SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                double[] start, end;
                GetSegment(i, out start, out end);
                double candidate = GetPointToSegmentDistanceSquared(x, y, z,
                                                                   start[0], start[1], start[2],
                                                                   end[0], end[1], end[2]);
                if (candidate < distance) distance = candidate;
            }
            return distance;
        }

        /// <summary>
        /// Emits each segment's start point and midpoint, plus the end point for an open edge. For
        /// n points this is 2n-1 samples open and 2n closed, both within the reserved capacity.
        /// Start samples are the stored point arrays themselves, not copies.
        /// </summary>
        public List<double[]> GetSamplePoints()
        {
            int segmentCount = SegmentCount;
            List<double[]> samples = new List<double[]>(2 * segmentCount + 1);
            for (int i = 0; i < segmentCount; i++)
            {
                double[] start, end;
                GetSegment(i, out start, out end);
                samples.Add(start);
                samples.Add(new double[] {
                    0.5 * (start[0] + end[0]),
                    0.5 * (start[1] + end[1]),
                    0.5 * (start[2] + end[2])
                });
            }
            // A closed edge has no separate terminal point to duplicate.
            if (!_isClosed) samples.Add(_points[_points.Length - 1]);
            return samples;
        }

        /// <summary>
        /// Walks the segments by arc length until half the total is reached, then interpolates
        /// inside that segment. For example, with lengths 2 and 6 the half is 4, the first segment
        /// ends at 2, and the second gives t = (4-2)/6 = 1/3.
        /// </summary>
        public double[] GetMidPoint()
        {
            double halfLength = 0.5 * _length;
            double accumulated = 0;
            int segmentCount = SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                double[] start, end;
                GetSegment(i, out start, out end);
                double length = GetPointToPointDistance(start, end);
                // Zero-length segments are skipped so the division below is never by zero.
                if (length > 0 && accumulated + length >= halfLength)
                {
                    double t = (halfLength - accumulated) / length;
                    return new double[] {
                        start[0] + t * (end[0] - start[0]),
                        start[1] + t * (end[1] - start[1]),
                        start[2] + t * (end[2] - start[2])
                    };
                }
                accumulated += length;
            }
            // Reached when every segment has zero length or rounding leaves the sum short of the
            // half; the middle stored point is then used.
            return _points[_points.Length / 2];
        }

        /// <summary>
        /// The box array is laid out as min x, y, z followed by max x, y, z. Both boxes are
        /// compared after widening by the tolerance, and touching faces count as overlap.
        /// </summary>
        public bool BoxOverlaps(double[] box, double tolerance)
        {
            return box[0] - tolerance <= _boxMax[0] &&
                   box[3] + tolerance >= _boxMin[0] &&
                   box[1] - tolerance <= _boxMax[1] &&
                   box[4] + tolerance >= _boxMin[1] &&
                   box[2] - tolerance <= _boxMax[2] &&
                   box[5] + tolerance >= _boxMin[2];
        }

        void ComputeBoundingBox()
        {
            // The extreme start values are replaced by the first point, and the constructor
            // guarantees at least two points.
            _boxMin = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            _boxMax = new double[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] point in _points)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (point[i] < _boxMin[i]) _boxMin[i] = point[i];
                    if (point[i] > _boxMax[i]) _boxMax[i] = point[i];
                }
            }
        }

        /// <summary>
        /// Zero-length segments add nothing to the total and are left out of the median. For
        /// example, lengths 1, 3, 0, 2 give a total of 6 and a sorted list 1, 2, 3, whose index 1
        /// gives a median of 2.
        /// </summary>
        void ComputeLengths()
        {
            int segmentCount = SegmentCount;
            List<double> lengths = new List<double>(segmentCount);
            _length = 0;
            for (int i = 0; i < segmentCount; i++)
            {
                double[] start, end;
                GetSegment(i, out start, out end);
                double length = GetPointToPointDistance(start, end);
                _length += length;
                if (length > 0) lengths.Add(length);
            }
            if (lengths.Count == 0)
            {
                _medianSegmentLength = 0;
                return;
            }
            lengths.Sort();
            _medianSegmentLength = lengths[lengths.Count / 2];
        }

        /// <summary>
        /// Returns the largest of a diagonal-based floor, a fraction of the median segment length
        /// and a fraction of the mesh edge length. For diagonal 100, median 2 and mesh length 1,
        /// strict gives max(1e-5, 0.12, 0.1) = 0.12 and relaxed gives max(1e-4, 0.4, 0.25) = 0.4.
        /// For non-negative inputs, relaxed is never below strict.
        /// </summary>
        public double GetTubeTolerance(bool relaxed, double meshEdgeLength)
        {
            double minimum = _modelDiagonal * MinimumRelativeTolerance;
            if (relaxed)
                return Math.Max(Math.Max(minimum * RelaxedMinimumToleranceFactor,
                                         _medianSegmentLength * RelaxedSegmentToleranceFactor),
                                meshEdgeLength * RelaxedMeshToleranceFactor);
            return Math.Max(Math.Max(minimum, _medianSegmentLength * StrictSegmentToleranceFactor),
                            meshEdgeLength * StrictMeshToleranceFactor);
        }

        /// <summary>
        /// Widens the relaxed tube tolerance and also scales with the edge length. Continuing the
        /// example with edge length 20, the result is max(0.4 * 1.5, 20 * 0.03, 0.35) = 0.6.
        /// </summary>
        public double GetCoverageTolerance(double meshEdgeLength)
        {
            return Math.Max(Math.Max(GetTubeTolerance(true, meshEdgeLength) * CoverageToleranceFactor,
                                     _length * CoverageLengthFactor),
                            meshEdgeLength * CoverageMeshToleranceFactor);
        }

        /// <summary>
        /// Static, so it can be used without an edge. For mesh length 1 and diagonal 100, it gives
        /// max(0.75, 1e-4) = 0.75.
        /// </summary>
        public static double GetAnchorSearchRadius(double meshEdgeLength, double modelDiagonal)
        {
            return Math.Max(meshEdgeLength * AnchorMeshToleranceFactor,
                            modelDiagonal * MinimumRelativeTolerance *
                            RelaxedMinimumToleranceFactor);
        }

        static double GetPointToPointDistance(double[] point1, double[] point2)
        {
            double dx = point2[0] - point1[0];
            double dy = point2[1] - point1[1];
            double dz = point2[2] - point1[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Projects the point onto the segment line, clamps the parameter to the segment, and
        /// measures to that foot. A zero-length segment is treated as its start point. For example,
        /// point (2,1,0) against (0,0,0)-(1,0,0) gives t = 2, clamped to 1, so the result is 1 + 1
        /// = 2.
        /// </summary>
        public static double GetPointToSegmentDistanceSquared(double x, double y, double z,
                                                               double x0, double y0, double z0,
                                                               double x1, double y1, double z1)
        {
            double dx = x1 - x0;
            double dy = y1 - y0;
            double dz = z1 - z0;
            double px = x - x0;
            double py = y - y0;
            double pz = z - z0;
            double lengthSquared = dx * dx + dy * dy + dz * dz;
            double t;
            if (lengthSquared <= 0)
            {
                t = 0;
            }
            else
            {
                t = (px * dx + py * dy + pz * dz) / lengthSquared;
                if (t < 0) t = 0;
                else if (t > 1) t = 1;
            }
            double ux = x - (x0 + t * dx);
            double uy = y - (y0 + t * dy);
            double uz = z - (z0 + t * dz);
            return ux * ux + uy * uy + uz * uz;
        }
    }

    #region Complete QuadWild runtime

    /// <summary>
    /// Collects file-system and process helpers for the QuadWild executables. These write
    /// configuration files from templates, quote paths for arguments and configuration values,
    /// start a stage and judge it by its output files, and check that patch tracing kept every
    /// triangle.
    /// </summary>
    public static class QuadWildRuntime
    {
        #region Constants

        public const string MesherFileName = "quadwild.exe";               // Name of the mesher executable without its folder.
        public const string PatchMesherFileName = "quad_from_patches.exe"; // Name of the patch mesher executable without its folder.

        const int _numOfReportedLines = 20; // The number of the last messages that are reported to the user after a failure.

        // Option lines appended to the configuration files to run the old algorithm.
        public static readonly string[] OldAlgorithmPrepOptions = new string[]
        {
            "max_side_turning 0",
            "aligned_hole_corners 0",
            "thin_patch_ratio 0"
        };
        public static readonly string[] OldAlgorithmFlowOptions = new string[]
        {
            "input_line_count 0",
            "input_mesh_size 0",
            "graded_alpha 0",
            "field_smooth_sweeps 0",
            "split_boundary_fans 0",
            "smooth_curves 0",
            "rotate_edges 0",
            "boundary_layer 0",
            "nonquad_min_side 1",
            "thin_corner_merge 0",
            "thin_corner_pattern 0",
            "strip_equal_sides 0",
            "bend_corners 0",
            "symmetric_mesh 0",
            "merge_infeasible_patches 0",
            "curve_max_angle 0",
            "even_holes 0",
            "feature_chain_smooth 0",
            "smooth_no_fold 0",
            "transfinite_three_sided 0",
            "transfinite_four_sided 0",
            "bad_quad_short_side_corner 0",
            "flat_side_padding 0",
            "even_feature_loops 0",
            "fixed_triangle_corners 0",
            "strip_align_sides 0",
            "strip_coarser_side 0",
            "max_quad_excess 0",
            "hole_keeps_pattern 0"
        };

        #endregion
        #region Public methods

        /// <summary>
        /// Returns the options as "key value" lines. The angle is formatted round-trip in the
        /// invariant culture so it keeps a '.' decimal point under any locale. For example, true,
        /// false, 30.5 gives values 1, 0 and 30.5.
        /// </summary>
        public static string[] GetTransfiniteFlowOptions(bool threeSided, bool fourSided,
                                                         double angleDeg)
        {
            return new string[]
            {
                "transfinite_three_sided " + (threeSided ? 1 : 0).ToString(),
                "transfinite_four_sided " + (fourSided ? 1 : 0).ToString(),
                "transfinite_angle " + angleDeg.ToString(
                    "R", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Checks only that the two files and the folder exist; nothing is run here.
        /// </summary>
        public static void ValidateRuntime(string executable, string patchExecutable,
                                           string runtimeDirectory)
        {
            if (!File.Exists(executable))
                throw new CaeException("The QuadWild executable was not found: " +
                                       executable);
            if (!File.Exists(patchExecutable))
                throw new CaeException("The QuadWild patch executable was not " +
                                       "found: " + patchExecutable);
            if (string.IsNullOrWhiteSpace(runtimeDirectory) ||
                !Directory.Exists(runtimeDirectory))
                throw new CaeException("The QuadWild runtime directory was not found.");
        }

        /// <summary>
        /// Copies basic_setup.txt from the runtime's prep_config folder with do_remesh set to 0,
        /// and appends the old-algorithm lines only when oldAlgorithm is set.
        /// </summary>
        public static void WritePrepConfig(string runtimeDirectory, string outputFileName,
                                           bool oldAlgorithm)
        {
            WriteConfig(Path.Combine(runtimeDirectory, "config", "prep_config",
                                     "basic_setup.txt"),
                        outputFileName,
                        new Dictionary<string, string> { { "do_remesh", "0" } },
                        oldAlgorithm ? OldAlgorithmPrepOptions : null);
        }

        /// <summary>
        /// The profile selects the template, and any other profile value throws. The two referenced
        /// JSON files must exist, because QuoteQuadWildPath throws otherwise. Their paths are
        /// written quoted with forward slashes, and the caller's extra lines follow the template.
        /// </summary>
        public static void WriteFlowConfig(string runtimeDirectory, string outputFileName,
                                           QuadWildFlowProfileEnum flowProfile,
                                           double alpha, IEnumerable<string> extraLines)
        {
            string templateFileName;
            if (flowProfile == QuadWildFlowProfileEnum.Align)
                templateFileName = "flow.txt";
            else if (flowProfile == QuadWildFlowProfileEnum.NoAlignment)
                templateFileName = "flow_noalign.txt";
            else throw new CaeException("The selected QuadWild flow profile " +
                                        "is not supported.");
            string mainConfigFolder = Path.Combine(runtimeDirectory, "config",
                                                   "main_config");
            string flowConfigFileName = Path.Combine(mainConfigFolder,
                                                     "flow_virtual_simple.json");
            string satsumaConfigFileName = Path.Combine(runtimeDirectory, "config",
                                                        "satsuma", "default.json");
            WriteConfig(Path.Combine(mainConfigFolder, templateFileName),
                        outputFileName,
                        new Dictionary<string, string> {
                            { "alpha", alpha.ToString("R", CultureInfo.InvariantCulture) },
                            { "scaleFact", "1" },
                            { "flow_config_filename",
                              QuoteQuadWildPath(flowConfigFileName) },
                            { "satsuma_config_filename",
                              QuoteQuadWildPath(satsumaConfigFileName) }
                        },
                        extraLines);
        }

        /// <summary>
        /// Replaces every template line that starts with a replacement key followed by a space,
        /// keeping line order. It throws before writing anything if a key matched no line. The
        /// output is UTF-8 without a byte-order mark, each line ends with a newline, and an
        /// existing output file is overwritten.
        /// </summary>
        public static void WriteConfig(string templateFileName, string outputFileName,
                                       Dictionary<string, string> replacements,
                                       IEnumerable<string> extraLines = null)
        {
            if (!File.Exists(templateFileName))
                throw new CaeException("The QuadWild configuration file was not " +
                                       "found: " + templateFileName);
            string[] lines = File.ReadAllLines(templateFileName);
            // Replace the named lines in place, preserving the template order.
            HashSet<string> replacedKeys = new HashSet<string>();
            // A key that appears on several lines replaces each of them, and the break stops
            // further keys from rewriting a line already replaced.
            for (int i = 0; i < lines.Length; i++)
                foreach (KeyValuePair<string, string> replacement in replacements)
                    if (lines[i].StartsWith(replacement.Key + " ", StringComparison.Ordinal))
                    {
                        lines[i] = replacement.Key + " " + replacement.Value;
                        replacedKeys.Add(replacement.Key);
                        break;
                    }
            // The first key in dictionary enumeration order that never matched is reported.
            string missingKey = replacements.Keys.FirstOrDefault(
                key => !replacedKeys.Contains(key));
            if (missingKey != null)
                throw new CaeException("The QuadWild configuration entry '" + missingKey +
                                       "' was not found in " + templateFileName + ".");
            // The extra lines are appended after the template lines.
            if (extraLines != null) lines = lines.Concat(extraLines).ToArray();
            // The file holds only the template and extra lines, with no byte-order mark in front
            // of the first line.
            File.WriteAllText(outputFileName, string.Join(Environment.NewLine, lines) +
                                              Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>
        /// Expands the name to a full, extended-length path and wraps it in double quotes. A null
        /// name or one containing a quote throws.
        /// </summary>
        public static string Quote(string fileName)
        {
            return QuoteText(fileName == null ? null : GetExtendedLengthPath(fileName));
        }

        // Paths inside the configuration files use forward slashes, since
        // backslashes may be treated as escape characters.
        public static string QuoteQuadWildPath(string value)
        {
            if (!File.Exists(value))
                throw new CaeException("A QuadWild configuration dependency " +
                                       "was not found: " + value);
            // Every backslash is converted, so a Windows path such as C:\a\b.json becomes
            // "C:/a/b.json".
            return QuoteText(value.Replace('\\', '/'));
        }

        static string QuoteText(string value)
        {
            // A value containing a double quote cannot be enclosed in quotes without ambiguity, so
            // it is rejected.
            if (value == null || value.Contains("\""))
                throw new CaeException("A QuadWild file path is invalid.");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// On systems that use '/' as the separator this is just the full path. On Windows an
        /// existing \\?\ prefix is kept, a UNC path \\server\share\x becomes
        /// \\?\UNC\server\share\x, and C:\a becomes \\?\C:\a, which lifts the classic path length
        /// limit.
        /// </summary>
        public static string GetExtendedLengthPath(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return Path.GetFullPath(path);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            string fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
                return @"\\?\UNC\" + fullPath.Substring(2);
            return @"\\?\" + fullPath;
        }

        public static void DeleteIfExists(string fileName)
        {
            if (File.Exists(fileName)) File.Delete(fileName);
        }

        /// <summary>
        /// Throws on the first name that is missing or empty, naming the stage in the message.
        /// </summary>
        public static void EnsureFilesWritten(string stageName, params string[] fileNames)
        {
            foreach (string fileName in fileNames)
                if (!File.Exists(fileName) || new FileInfo(fileName).Length == 0)
                    throw new CaeException("QuadWild " + stageName +
                                           " did not create the expected file: " +
                                           fileName);
        }

        /// <summary>
        /// Requires at least one name, and every named file must exist with a nonzero length.
        /// </summary>
        public static bool AreFilesWritten(string[] fileNames)
        {
            return fileNames != null && fileNames.Length > 0 &&
                   fileNames.All(fileName => File.Exists(fileName) &&
                                             new FileInfo(fileName).Length > 0);
        }

        // Patch tracing may drop triangles it cannot split into disk-like patches.
        public static void EnsureNoPatchesErased(string preparedObjFileName,
                                                 string tracedObjFileName,
                                                 string advice)
        {
            // Without both files there is nothing to compare, so the check passes silently.
            if (!File.Exists(preparedObjFileName) || !File.Exists(tracedObjFileName))
                return;
            int preparedFaceCount = CountObjFaces(preparedObjFileName);
            int tracedFaceCount = CountObjFaces(tracedObjFileName);
            // Passes when the prepared file has no faces or tracing kept at least as many. For
            // example, 1000 prepared and 940 traced faces report 60 of 1000 discarded.
            if (preparedFaceCount <= 0 || tracedFaceCount >= preparedFaceCount)
                return;
            throw new CaeException("QuadWild patch tracing discarded " +
                                   (preparedFaceCount - tracedFaceCount).ToString() + " of " +
                                   preparedFaceCount.ToString() + " triangles because " +
                                   "it could not split the surface into disk-like " +
                                   "patches. The remaining mesh would cover only a " +
                                   "part of the model." +
                                   (advice != null ? " " + advice : ""));
        }

        /// <summary>
        /// Counts lines that begin exactly with "f ", which is the OBJ face record; indented lines
        /// are not counted.
        /// </summary>
        public static int CountObjFaces(string fileName)
        {
            int faceCount = 0;
            using (StreamReader reader = new StreamReader(fileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line.StartsWith("f ", StringComparison.Ordinal)) faceCount++;
            }
            return faceCount;
        }

        /// <summary>
        /// Deletes the expected outputs first so files left from an earlier run cannot pass the
        /// check. It runs the executable with its output captured and judges success only by the
        /// expected files existing and being non-empty, not by the exit code. On failure, the
        /// exception carries the last captured lines.
        /// </summary>
        public static void RunStage(string stageName, string executable, string argument,
                                    params string[] expectedFileNames)
        {
            foreach (string fileName in expectedFileNames) DeleteIfExists(fileName);
            Queue<string> lastLines = new Queue<string>();
            // Output and error events arrive on separate threads and can overlap, so the queue is
            // only touched under this lock.
            object lastLinesLock = new object();
            DataReceivedEventHandler outputHandler = (sender, e) => {
                if (e.Data == null) return;
                lock (lastLinesLock)
                {
                    lastLines.Enqueue(e.Data);
                    // Keeps a sliding window of the last 20 lines by dropping the oldest one.
                    if (lastLines.Count > _numOfReportedLines) lastLines.Dequeue();
                }
            };
            ProcessStartInfo startInfo = new ProcessStartInfo(executable, argument);
            // Relative paths used by the stage resolve against the executable's own folder.
            startInfo.WorkingDirectory = Path.GetDirectoryName(executable);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Both output pipes are drained asynchronously, so a process that
            // writes a lot of output cannot block on a full pipe.
            using (Process process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += outputHandler;
                process.ErrorDataReceived += outputHandler;
                process.Start();
                ChildProcessJob.Add(process);
                // Asynchronous reading must start after Start, and it drains both pipes together.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waits without a timeout; the parameterless overload also waits for the
                // redirected output to be fully delivered, so the queue is complete afterwards.
                process.WaitForExit();
            }
            if (!AreFilesWritten(expectedFileNames))
            {
                string lines;
                lock (lastLinesLock) lines = string.Join(Environment.NewLine, lastLines);
                throw new CaeException("QuadWild " + stageName + " failed. Its last " +
                                       "messages:" + Environment.NewLine + lines);
            }
        }

        #endregion
    }

    #endregion
    #region Transfinite import

    // Detects transfinite faces and writes the transfinite file the QuadWild
    // remesher reads.
    public static class QuadWildTransfiniteFile
    {
        // Returns the number of lines actually written.
        public static int Write(string fileName, FeMesh geometry, IEnumerable<BasePart> parts,
                                TransfiniteThreeSidedEnum threeSided, bool fourSided,
                                double transfiniteAngleDeg)
        {
            // Visits each shell part that has visualization data, asks the detector for its
            // transfinite faces, and builds one line per face with sides, an optional polar
            // corner, an inside point and the corner coordinates. The file is written even when no
            // line was built. The return value counts only faces that had cells.
            List<string> lines = new List<string>();
            foreach (BasePart part in parts)
            {
                if (part.PartType != PartType.Shell || part.Visualization == null)
                    continue;
                VisualizationData visualization = part.Visualization;
                foreach (TransfiniteFace face in TransfiniteFaceDetector.Detect(
                                                geometry, part, threeSided, fourSided,
                                                transfiniteAngleDeg))
                {
                    int[] faceCells = visualization.CellIdsByFace[face.FaceId];
                    // Faces without cells get no line and are not counted.
                    if (faceCells == null || faceCells.Length == 0) continue;
                    // Takes the cell at the middle index of the face's cell list, for example
                    // index 3 of 7. Averaging its node coordinates gives an inside point, so a
                    // triangle at (0,0,0), (3,0,0) and (0,3,0) yields (1,1,0).
                    int[] insideCell = visualization.Cells[faceCells[faceCells.Length / 2]];
                    double[] inside = new double[3];
                    foreach (int nodeId in insideCell)
                        for (int i = 0; i < 3; i++)
                            inside[i] += geometry.Nodes[nodeId].Coor[i] / insideCell.Length;
                    // The polar corner is looked up only in Polar mode; -1 tells GetFaceLine to
                    // omit it.
                    int polarCornerIndex =
                        threeSided == TransfiniteThreeSidedEnum.Polar ?
                        TransfiniteFaceDetector.GetPolarCornerIndex(geometry, part, face) : -1;
                    // The face id is written one-based in the trailing name.
                    lines.Add(GetFaceLine(face.NumberOfSides, polarCornerIndex, inside,
                                          face.CornerNodeIds.Select(
                                              nodeId => geometry.Nodes[nodeId].Coor),
                                          "surface " + (face.FaceId + 1).ToString() + " of " +
                                          part.Name));
                }
            }
            WriteLines(fileName, lines);
            return lines.Count;
        }

        /// <summary>
        /// Builds "face N [polar k] inside-xyz corner-xyz... name". For example, four sides with no
        /// polar corner gives "face 4", the three inside coordinates, twelve corner coordinates and
        /// the name. The name comes last and may contain spaces.
        /// </summary>
        public static string GetFaceLine(int numberOfSides, int polarCornerIndex, double[] inside,
                                         IEnumerable<double[]> corners, string name)
        {
            StringBuilder line = new StringBuilder();
            line.Append("face ").Append(numberOfSides);
            if (polarCornerIndex >= 0) line.Append(" polar ").Append(polarCornerIndex);
            line.Append(' ').Append(Format(inside));
            foreach (double[] corner in corners) line.Append(' ').Append(Format(corner));
            line.Append(' ').Append(name);
            return line.ToString();
        }

        public static void WriteLines(string fileName, List<string> lines)
        {
            // A "faces count" header precedes the lines; with no lines the file holds the header
            // and one empty line.
            File.WriteAllText(fileName, "faces " + lines.Count.ToString() + Environment.NewLine +
                                        string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        static string Format(double[] coor)
        {
            // Round-trip formatting in the invariant culture keeps every digit and uses '.' as the
            // decimal point.
            return string.Join(" ", coor.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }
    }

    #endregion
}
