/*
 * Wraps one model distribution for Python by name and reads its settings back in the shapes that
 * the add_from_equation and add_from_file arguments take. Each access resolves the distribution
 * again through DistributionService, so a removed or renamed one throws a PythonAPIException.
 * Properties that belong to one kind return None for the other. equation is filled only for a
 * DistributionFromEquation, file_name only for a DistributionFromFile, and the interpolator, scale
 * and translate values only for a MappedDistribution. get_equations reads the entered expressions
 * through ModelItemValueReader, using the argument-to-value map held here.
 */
using CaeGlobals;
using CaeModel;
using CaeResults;
using System.Collections.Generic;

namespace APIs.Python.Model
{
    public class DistributionAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is kept; the Distribution object is looked up on every read.
        /// </summary>
        private readonly string _distributionName;
        private readonly DistributionService _service;

        // Which equation argument names a value a file based distribution holds as an
        // equation string.
        private static readonly Dictionary<string, string[]> MappedArgumentValueNames =
            new Dictionary<string, string[]>
            {
                { "interpolator_radius", new[] { "interpolator_radius" } },
                { "scale", new[] { "scale_x", "scale_y", "scale_z" } },
                { "translate", new[] { "translate_x", "translate_y", "translate_z" } }
            };

        [PythonAPI("The distribution name.", Returns = "str")]
        public string name
        {
            get { return _service.ResolveDistribution(_distributionName).Name; }
        }

        [PythonAPI("The distribution type, named after the add_* method that makes it " +
                   "without the add_ prefix: from_equation or from_file.",
            Returns = "str")]
        public string item_type
        {
            // Throws for a distribution kind that neither add_* method makes, instead of returning
            // some other name.
            get { return GetItemType(_service.ResolveDistribution(_distributionName)); }
        }

        [PythonAPI("The equation of a distribution defined by an equation, in the shape " +
                   "add_from_equation takes it: one string for a scalar distribution and a " +
                   "list of three, one per direction, for a vector one. None for a " +
                   "distribution read from a file.",
            Returns = "str, StringList or None")]
        public object equation
        {
            get { return GetEquation(Resolve()); }
        }

        [PythonAPI("The point cloud file of a distribution read from a file, or None.",
            Returns = "str or None")]
        public string file_name
        {
            // The cast yields null for any distribution that is not a DistributionFromFile, which
            // Python sees as None.
            get { return (Resolve() as DistributionFromFile)?.FileName; }
        }

        [PythonAPI("The interpolator type of a distribution read from a file: ClosestPoint, " +
                   "Gauss or Shepard. None for a distribution defined by an equation.",
            Returns = "str or None")]
        public string interpolator_type
        {
            get
            {
                MappedDistribution distribution = Resolve() as MappedDistribution;
                // The enum name is returned as text, for example Gauss, from the same
                // CloudInterpolatorEnum that interpolator_type is converted to in the service.
                return distribution == null ? null : distribution.InterpolatorType.ToString();
            }
        }

        [PythonAPI("The interpolator radius of a distribution read from a file, in model " +
                   "units, or None. The ClosestPoint interpolator has no radius, so it " +
                   "reads back None.",
            Returns = "float or None")]
        public object interpolator_radius
        {
            get
            {
                MappedDistribution distribution = Resolve() as MappedDistribution;
                // Returns None both for a distribution that is not a MappedDistribution and for
                // one whose interpolator is ClosestPoint, even if a radius value is stored;
                // otherwise the radius is boxed as a float.
                return distribution == null || !UsesInterpolatorRadius(distribution)
                    ? null
                    : (object)distribution.InterpolatorRadius.Value;
            }
        }

        [PythonAPI("The scale factors of the point cloud of a distribution read from a " +
                   "file, one per direction, or None.",
            Returns = "list[float] or None")]
        public object scale
        {
            get
            {
                MappedDistribution distribution = Resolve() as MappedDistribution;
                if (distribution == null) return null;
                // The three components are read in x, y, z order as evaluated values, not as the
                // expressions they may have been entered as; get_equations gives those.
                return PythonListConverter.ToPythonList(new[]
                {
                    distribution.ScaleX.Value,
                    distribution.ScaleY.Value,
                    distribution.ScaleZ.Value
                });
            }
        }

        [PythonAPI("The translation of the point cloud of a distribution read from a " +
                   "file, in model units, or None.",
            Returns = "list[float] or None")]
        public object translate
        {
            get
            {
                MappedDistribution distribution = Resolve() as MappedDistribution;
                if (distribution == null) return null;
                return PythonListConverter.ToPythonList(new[]
                {
                    distribution.TranslateX.Value,
                    distribution.TranslateY.Value,
                    distribution.TranslateZ.Value
                });
            }
        }

        [PythonAPI("The name of the coordinate system the distribution is defined in.",
            Returns = "str")]
        public string coordinate_system_name
        {
            get { return Resolve().CoordinateSystemName; }
        }

        [PythonAPI("True when the distribution resolved during the last regeneration: its " +
                   "coordinate system.",
            Returns = "bool")]
        public bool valid
        {
            get { return Resolve().Valid; }
        }

        internal DistributionAPI(string distributionName, DistributionService service)
        {
            _distributionName = distributionName;
            _service = service;
        }

        internal static string GetItemType(Distribution distribution)
        {
            // Checked by type, so these two are the only names item_type can return; ToString and
            // the service's replace checks rely on this too.
            if (distribution is DistributionFromEquation) return "from_equation";
            if (distribution is DistributionFromFile) return "from_file";
            throw new PythonAPIException("The distribution '" + distribution.Name +
                "' is a " + distribution.GetType().Name + ", which no add_* method of the " +
                "Python API makes.");
        }

        private static bool UsesInterpolatorRadius(MappedDistribution distribution)
        {
            // Every interpolator except ClosestPoint counts as using a radius; the radius getter
            // and get_equations both go by this.
            return distribution.InterpolatorType != CloudInterpolatorEnum.ClosestPoint;
        }

        // What add_from_equation takes: one string when the magnitude is defined,
        // otherwise one per direction.
        private static object GetEquation(Distribution distribution)
        {
            // Distributions not defined by an equation give null here, which becomes the
            // property's None; any DistributionType other than VectorMagnitude is read back as a
            // StringList of D1, D2 and D3.
            DistributionFromEquation equation = distribution as DistributionFromEquation;
            if (equation == null) return null;
            if (equation.DistributionType == DistributionTypeEnum.VectorMagnitude)
                return equation.EquationMagnitude;
            return new StringListAPI(new[]
            {
                equation.EquationD1, equation.EquationD2, equation.EquationD3
            });
        }

        [PythonAPI("Returns the expressions a distribution read from a file was entered " +
                   "with, without evaluating them, under the add_from_file argument names: " +
                   "interpolator_radius, and scale and translate as lists of three. Only a " +
                   "value entered as an expression is returned, with its leading equals " +
                   "sign; a value entered as a plain number is left out, and the property " +
                   "of the same name returns it as a number. A list with an expression in " +
                   "any component is returned whole, its plain components as numbers. A " +
                   "distribution defined by an equation returns an empty dict; its equation " +
                   "is the equation property.",
            Returns = "dict[str, str or list]")]
        public Dictionary<string, object> get_equations()
        {
            Distribution distribution = Resolve();
            MappedDistribution mapped = distribution as MappedDistribution;
            // Equation based distributions hold no mapped values, so the result is an empty dict,
            // not None.
            if (mapped == null) return new Dictionary<string, object>();
            // Only the value names listed in MappedArgumentValueNames are read, and they come back
            // under their argument keys.
            Dictionary<string, object> equations =
                ModelItemValueReader.GetEquations(distribution, MappedArgumentValueNames);
            // ClosestPoint has no radius, and add_from_file accepts one only for the
            // interpolators that use it.
            if (!UsesInterpolatorRadius(mapped)) equations.Remove("interpolator_radius");
            return equations;
        }

        public override string ToString()
        {
            Distribution distribution = _service.ResolveDistribution(_distributionName);
            // Unlike AmplitudeAPI, the text shows the resolved name, and GetItemType may throw for
            // an unsupported kind.
            return "Distribution(name=" + StringListAPI.ToDisplayString(distribution.Name) +
                   ", type=" + GetItemType(distribution) + ")";
        }

        /// <summary>
        /// The single lookup the getters here use; it throws when the name no longer exists.
        /// </summary>
        private Distribution Resolve()
        {
            return _service.ResolveDistribution(_distributionName);
        }
    }
}
