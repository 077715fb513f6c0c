/*
 * Computes history outputs from finite element results, each as a HistoryResultSet named after the
 * output. The kinds are node values of a field over increments, an evaluated equation, region
 * integrals, merged components, an extracted entry, X–Y pairs, straight-line fits and user tables.
 * Callers go through GetHistoryResultSet, which runs the subclass's Compute and then passes every
 * component through up to two optional filters. Outputs built from other history components report
 * the sets they read through GetParentNames and fetch those components from the results' history.
 * DerivedHistorySetBuilder holds the shared merge, extract and XY logic, with stricter source
 * checks and a tolerance-based time comparison.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// A history output computed from the results: a history set named as the output, optionally filtered.
    /// </summary>
    [Serializable]
    public abstract class ResultHistoryOutput : NamedClass, IMultiRegion
    {
        // Variables                                                                                                                
        private string _regionName;
        private RegionTypeEnum _regionType;
        private int[] _creationIds;
        private Selection _creationData;
        /// <summary>
        /// Optional filters applied after Compute, first _filter1 and then _filter2; a null filter
        /// skips that stage.
        /// </summary>
        private HistoryResultFilter _filter1;
        private HistoryResultFilter _filter2;


        // Properties                                                                                                               
        public string RegionName { get { return _regionName; } set { _regionName = value; } }
        public RegionTypeEnum RegionType { get { return _regionType; } set { _regionType = value; } }
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        public HistoryResultFilter Filter1 { get { return _filter1; } set { _filter1 = value; } }
        public HistoryResultFilter Filter2 { get { return _filter2; } set { _filter2 = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutput(string name, string regionName, RegionTypeEnum regionType)
            : base(name)
        {
            // Outputs that read other history components or user data pass an empty region name
            // and RegionTypeEnum.None here.
            _regionName = regionName;
            _regionType = regionType;
            _creationIds = null;
            _creationData = null;
            // No filters by default, so GetHistoryResultSet returns the computed set unchanged
            // until Filter1 or Filter2 is set.
            _filter1 = null;
            _filter2 = null;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The names of the history sets this output is computed from.
        /// </summary>
        public virtual string[] GetParentNames()
        {
            // Outputs computed straight from the results read no history set, so the base returns
            // an empty array; outputs built from other components override it.
            return new string[0];
        }
        /// <summary>
        /// The history set of the output, filtered; throws a CaeException if it cannot be computed.
        /// </summary>
        public HistoryResultSet GetHistoryResultSet(FeResults results)
        {
            // Any CaeException from Compute, such as a missing source or a bad table, reaches the
            // caller unchanged and no filter runs.
            HistoryResultSet set = Compute(results);
            foreach (HistoryResultField field in set.Fields.Values)
            {
                // The keys are copied to an array first, so the loop can store each filtered
                // component back under its name in the same dictionary while walking it.
                foreach (string componentName in field.Components.Keys.ToArray())
                {
                    HistoryResultComponent component = field.Components[componentName];
                    // The filters run in order, so _filter2 sees the output of _filter1 rather
                    // than the raw component.
                    if (_filter1 != null) component = _filter1.Apply(component);
                    if (_filter2 != null) component = _filter2.Apply(component);
                    // The filtered component replaces the original under the same name, so the
                    // returned set holds only filtered data.
                    field.Components[componentName] = component;
                }
            }
            return set;
        }
        /// <summary>
        /// Each subclass builds a new set on every call; nothing is kept between calls.
        /// </summary>
        protected abstract HistoryResultSet Compute(FeResults results);
        protected static HistoryResultComponent GetSource(FeResults results, HistoryResultData source)
        {
            // This check rejects only a component that cannot be found; unlike the builder's
            // GetSource, it accepts a component with no entries.
            HistoryResultComponent component = results.GetHistory().GetComponent(source);
            if (component == null)
                throw new CaeException("The history component '" + (source == null ? "" : source.GetDisplayName()) +
                                       "' does not exist.");
            return component;
        }
        protected static string[] GetSetNames(params HistoryResultData[] sources)
        {
            // Null sources are dropped, so unset optional sources add no parent name; a source
            // given twice yields its set name twice.
            return sources.Where(source => source != null).Select(source => source.SetName).ToArray();
        }
    }

    /// <summary>
    /// The values of field components at the nodes of a region, in time.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromField : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private string _fieldName;
        private string[] _componentNames;
        private int _stepId;
        private int _stepIncrementId;
        /// <summary>
        /// Used only when _harmonic is false; harmonic outputs always read RealAtAngle.
        /// </summary>
        private ComplexResultTypeEnum _complexResultType;
        /// <summary>
        /// The angle for the single evaluation of a non-harmonic output; a harmonic output ignores
        /// it and sweeps its own angles.
        /// </summary>
        private double _complexAngleDeg;
        private bool _harmonic;
        /// <summary>
        /// Off adds no COORDINATES field; Deformed adds DISP to the undeformed positions; any other
        /// value writes undeformed positions.
        /// </summary>
        private OutputNodeCoordinatesEnum _outputNodeCoordinates;


        // Properties                                                                                                               
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string[] ComponentNames { get { return _componentNames; } set { _componentNames = value; } }
        /// <summary>
        /// The step, or -1 for all steps.
        /// </summary>
        public int StepId { get { return _stepId; } set { _stepId = value; } }
        /// <summary>
        /// The increment, or -1 for all increments.
        /// </summary>
        public int StepIncrementId { get { return _stepIncrementId; } set { _stepIncrementId = value; } }
        public ComplexResultTypeEnum ComplexResultType { get { return _complexResultType; } set { _complexResultType = value; } }
        public double ComplexAngleDeg { get { return _complexAngleDeg; } set { _complexAngleDeg = value; } }
        public bool Harmonic { get { return _harmonic; } set { _harmonic = value; } }
        public OutputNodeCoordinatesEnum OutputNodeCoordinates
        {
            get { return _outputNodeCoordinates; }
            set { _outputNodeCoordinates = value; }
        }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromField(string name, string regionName, RegionTypeEnum regionType, string fieldName,
                                            string[] componentNames)
            : base(name, regionName, regionType)
        {
            _fieldName = fieldName;
            _componentNames = componentNames;
            // With both ids at -1, every step and every increment found in the results is kept.
            _stepId = -1;
            _stepIncrementId = -1;
            _complexResultType = ComplexResultTypeEnum.Real;
            _complexAngleDeg = 0;
            _harmonic = false;
            _outputNodeCoordinates = OutputNodeCoordinatesEnum.Off;
        }


        // Methods                                                                                                                  
        protected override HistoryResultSet Compute(FeResults results)
        {
            // The region's node ids are read once and reused for every increment, angle and
            // component; nodeIds[i] and nodeValues[i] below refer to the same node.
            int[] nodeIds = results.GetRegionNodeIds(this);
            // The harmonic flag on the set matches the time values written below, which are angles
            // in degrees when harmonic and increment times otherwise.
            HistoryResultSet set = new HistoryResultSet(Name) { Harmonic = _harmonic };
            HistoryResultField field = set.GetOrAddField(_fieldName);
            // The coordinates field is created only when requested; a null here skips
            // AddCoordinates further down.
            HistoryResultField coordinates = _outputNodeCoordinates == OutputNodeCoordinatesEnum.Off ? null :
                                             set.GetOrAddField("COORDINATES");
            foreach (var stepIncrements in results.GetAllExistingIncrementIds())
            {
                // A StepId other than -1 keeps only that step; -1 lets every step through.
                if (_stepId != -1 && stepIncrements.Key != _stepId) continue;
                foreach (int incrementId in stepIncrements.Value)
                {
                    if (_stepIncrementId != -1 && incrementId != _stepIncrementId) continue;
                    // Increments without the field are skipped, so they add no time points instead
                    // of failing.
                    if (results.GetField(_fieldName, stepIncrements.Key, incrementId) == null) continue;
                    // A harmonic output is the real part of the increment at the angles of one period (deg)
                    double[] angles = _harmonic ? Enumerable.Range(0, 73).Select(i => 5.0 * i).ToArray() :
                                                  new double[] { _complexAngleDeg };
                    // A harmonic output sweeps 73 angles, 0, 5, ..., 360, so both ends of the
                    // period are written; otherwise the only angle is _complexAngleDeg.
                    foreach (double angle in angles)
                    {
                        // The field is evaluated again for each angle, since the real part at an
                        // angle changes with the angle.
                        Field values = results.GetField(_fieldName, stepIncrements.Key, incrementId,
                                                        _harmonic ? ComplexResultTypeEnum.RealAtAngle : _complexResultType,
                                                        angle);
                        // A harmonic output uses the angle as the time value; otherwise the time
                        // is the increment's time.
                        double time = _harmonic ? angle : results.GetIncrementTime(stepIncrements.Key, incrementId);
                        foreach (string componentName in _componentNames)
                        {
                            // Values are picked at the region nodes in the order of nodeIds.
                            float[] nodeValues = results.GetValues(values.GetComponentValues(componentName), nodeIds);
                            // Entries are keyed by the node id as text, giving one curve per node
                            // in each component; each angle or increment appends one point.
                            HistoryResultComponent component = field.GetOrAddComponent(componentName);
                            for (int i = 0; i < nodeIds.Length; i++)
                                component.GetOrAddEntries(nodeIds[i].ToString()).Add(time, nodeValues[i]);
                        }
                        // Coordinates are written at the same time value as the field values, so
                        // both fields share one time axis.
                        if (coordinates != null) AddCoordinates(results, coordinates, nodeIds, stepIncrements.Key,
                                                                incrementId, time);
                    }
                }
            }
            return set;
        }
        /// <summary>
        /// Writes X, Y and Z for each node at the given time. The position is the undeformed
        /// coordinate, plus the matching DISP component when the option is Deformed and the
        /// increment has DISP. Example: a node at X = 10 with U1 = 0.5 gives 10.5 when deformed and
        /// 10 otherwise.
        /// </summary>
        private void AddCoordinates(FeResults results, HistoryResultField coordinates, int[] nodeIds, int stepId,
                                    int incrementId, double time)
        {
            string[] names = { "X", "Y", "Z" };
            string[] displacements = { "U1", "U2", "U3" };
            for (int c = 0; c < 3; c++)
            {
                // When the option is not Deformed or the increment has no DISP, u is all zeros and
                // the undeformed coordinates are written.
                float[] u = _outputNodeCoordinates == OutputNodeCoordinatesEnum.Deformed &&
                            results.GetField("DISP", stepId, incrementId) != null ?
                            results.GetValues(results.GetFieldData("DISP", displacements[c], stepId, incrementId), nodeIds) :
                            new float[nodeIds.Length];
                HistoryResultComponent component = coordinates.GetOrAddComponent(names[c]);
                for (int i = 0; i < nodeIds.Length; i++)
                    component.GetOrAddEntries(nodeIds[i].ToString()).Add(time, results.UndeformedNodes[nodeIds[i]].Coor[c] + u[i]);
            }
        }
    }

    /// <summary>
    /// An equation of history components, written SET.FIELD.COMPONENT; components of one entry apply to every entry.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromEquation : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private string _equation;
        /// <summary>
        /// Unit of the single VALUE component; defaults to "/".
        /// </summary>
        private string _unit;
        /// <summary>
        /// Names of the history sets the equation reads, as given to SetParentNames; Compute does
        /// not derive them from the equation.
        /// </summary>
        private string[] _parentNames;


        // Properties                                                                                                               
        public static string ComponentName { get { return "VALUE"; } }
        public string Equation { get { return _equation; } set { _equation = value; } }
        public string Unit { get { return _unit; } set { _unit = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromEquation(string name, string equation)
            : base(name, "", RegionTypeEnum.None)
        {
            _equation = equation;
            _unit = "/";
            // Starts with no parents until SetParentNames is called.
            _parentNames = new string[0];
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return _parentNames;
        }
        public void SetParentNames(string[] parentNames)
        {
            // The array is stored as given and returned as is by GetParentNames, null included.
            _parentNames = parentNames;
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            HistoryResultSet set = new HistoryResultSet(Name);
            // The field is named after the output and holds the single component VALUE with the
            // output's unit.
            HistoryResultComponent component = set.GetOrAddField(Name).GetOrAddComponent(ComponentName, _unit);
            // Every entries object returned by the evaluation is added under its own name.
            foreach (HistoryResultEntries entries in results.EvaluateHistoryEquation(_equation))
                component.Entries.Add(entries.Name, entries);
            return set;
        }
    }

    /// <summary>
    /// The length, area or volume of a region, the integral of field components over it, or their average.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromIntegration : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private IntegralTypeEnum _integralType;
        /// <summary>
        /// Geometry writes only the region measure; FieldByGeometry divides each integral by that
        /// measure; any other value keeps the plain integral.
        /// </summary>
        private IntegralResultEnum _integralResult;
        private string _fieldName;
        private string[] _componentNames;
        private string _deformationVariableName;
        private string _unit;
        /// <summary>
        /// Thickness multiplies every measure and integral by _thickness; any other value leaves
        /// the scale at 1.
        /// </summary>
        private IntegrationScaleType _crossSection;
        private double _thickness;


        // Properties                                                                                                               
        public IntegralTypeEnum IntegralType { get { return _integralType; } set { _integralType = value; } }
        public IntegralResultEnum IntegralResult { get { return _integralResult; } set { _integralResult = value; } }
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string[] ComponentNames { get { return _componentNames; } set { _componentNames = value; } }
        public string DeformationVariableName
        {
            get { return _deformationVariableName; }
            set { _deformationVariableName = value; }
        }
        public string Unit { get { return _unit; } set { _unit = value; } }
        public IntegrationScaleType CrossSection { get { return _crossSection; } set { _crossSection = value; } }
        public double Thickness { get { return _thickness; } set { _thickness = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromIntegration(string name, IntegralTypeEnum integralType, string regionName,
                                                  RegionTypeEnum regionType, string fieldName, string[] componentNames,
                                                  string deformationVariableName)
            : base(name, regionName, regionType)
        {
            _integralType = integralType;
            // The default result is Geometry, so a new output writes only the length, area or
            // volume.
            _integralResult = IntegralResultEnum.Geometry;
            _fieldName = fieldName;
            // A null component list becomes empty, so the field loop then writes no components.
            _componentNames = componentNames ?? new string[0];
            _deformationVariableName = deformationVariableName;
            _unit = "/";
            _crossSection = IntegrationScaleType.Global;
            _thickness = 1;
        }


        // Methods                                                                                                                  
        protected override HistoryResultSet Compute(FeResults results)
        {
            // Region errors are reported before any integration, as a CaeException carrying the
            // results' message.
            string error = results.GetIntegrationRegionError(this);
            if (error != null) throw new CaeException(error);
            //
            // Each piece of the region: its measure and the weights of its nodes (summing to 1)
            List<Tuple<double, int[], double[]>> pieces = results.GetIntegrationPieces(this);
            // Only the Thickness cross-section scales; the same factor is applied to the measure
            // and to every integral.
            double scale = _crossSection == IntegrationScaleType.Thickness ? _thickness : 1;
            // Example: pieces of measure 2 and 3, scaled by a thickness of 0.5, give a measure of
            // 0.5 × 5 = 2.5.
            double measure = scale * pieces.Sum(piece => piece.Item1);
            HistoryResultSet set = new HistoryResultSet(Name);
            if (_integralResult == IntegralResultEnum.Geometry)
            {
                // The kind of integral chooses one name for field, component and entry alike;
                // anything other than Line or Surface is a volume.
                string name = _integralType == IntegralTypeEnum.Line ? "LENGTH" :
                              _integralType == IntegralTypeEnum.Surface ? "AREA" : "VOLUME";
                // The measure does not change with time here, so it is written as one point at
                // time 0 and the field loop is skipped.
                set.GetOrAddField(name).GetOrAddComponent(name, _unit).GetOrAddEntries(name).Add(0, measure);
                return set;
            }
            //
            HistoryResultField field = set.GetOrAddField(_fieldName);
            foreach (var stepIncrements in results.GetAllExistingIncrementIds())
            {
                foreach (int incrementId in stepIncrements.Value)
                {
                    // Increments without the field are skipped, so they add no point to any
                    // component.
                    if (results.GetField(_fieldName, stepIncrements.Key, incrementId) == null) continue;
                    double time = results.GetIncrementTime(stepIncrements.Key, incrementId);
                    foreach (string componentName in _componentNames)
                    {
                        // The field data is fetched once per component and increment and shared by
                        // all pieces.
                        FieldData fieldData = results.GetFieldData(_fieldName, componentName, stepIncrements.Key,
                                                                   incrementId);
                        double integral = 0;
                        foreach (var piece in pieces)
                        {
                            float[] values = results.GetValues(fieldData, piece.Item2);
                            double mean = 0;
                            // The weights of a piece sum to 1, so mean is a weighted average of
                            // its node values; weights 0.5 and 0.5 on values 10 and 30 give 20.
                            for (int i = 0; i < values.Length; i++) mean += piece.Item3[i] * values[i];
                            // Each piece adds scale × measure × mean; with scale 1, pieces of
                            // measure 2 and 3 with means 10 and 20 give 2·10 + 3·20 = 80.
                            integral += scale * piece.Item1 * mean;
                        }
                        // Dividing by the total measure turns the integral into the region
                        // average, 80 / 5 = 16 in the example above; the thickness scale cancels
                        // out.
                        if (_integralResult == IntegralResultEnum.FieldByGeometry) integral /= measure;
                        // Component and entry share the component name, and each increment appends
                        // one point at its time.
                        field.GetOrAddComponent(componentName, _unit).GetOrAddEntries(componentName).Add(time, integral);
                    }
                }
            }
            return set;
        }
    }

    /// <summary>
    /// The size (volume, area or length) of each element of a region.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromElementSize : ResultHistoryOutputFromIntegration
    {
        /// <summary>
        /// Integrates over the region alone: a volume integral with no field and no components,
        /// deformation variable "Displacements" and the inherited Geometry result, so Compute
        /// writes the single VOLUME value.
        /// </summary>
        public ResultHistoryOutputFromElementSize(string name, string regionName, RegionTypeEnum regionType)
            : base(name, IntegralTypeEnum.Volume, regionName, regionType, null, null, "Displacements")
        {
        }
    }

    /// <summary>
    /// Two to four history components merged into one, their entries named after their sources.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromMergedHistories : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private HistoryResultData _source1;
        private HistoryResultData _source2;
        private HistoryResultData _source3;
        /// <summary>
        /// Sources 3 and 4 may be null; only non-null sources take part.
        /// </summary>
        private HistoryResultData _source4;


        // Properties                                                                                                               
        public HistoryResultData Source1 { get { return _source1; } set { _source1 = value; } }
        public HistoryResultData Source2 { get { return _source2; } set { _source2 = value; } }
        public HistoryResultData Source3 { get { return _source3; } set { _source3 = value; } }
        public HistoryResultData Source4 { get { return _source4; } set { _source4 = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromMergedHistories(string name, HistoryResultData source1, HistoryResultData source2,
                                                      HistoryResultData source3, HistoryResultData source4)
            : base(name, "", RegionTypeEnum.None)
        {
            _source1 = source1;
            _source2 = source2;
            _source3 = source3;
            _source4 = source4;
        }


        // Methods                                                                                                                  
        public HistoryResultData[] GetSources()
        {
            // The order is kept, so the first non-null source sets the field and component names
            // of the merged set.
            return new HistoryResultData[] { _source1, _source2, _source3, _source4 }.Where(source => source != null).ToArray();
        }
        public override string[] GetParentNames()
        {
            return GetSetNames(GetSources());
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            return DerivedHistorySetBuilder.CreateMergedSet(results, this);
        }
    }

    /// <summary>
    /// One entry of a history component.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromExtractedEntry : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private HistoryResultData _source;
        /// <summary>
        /// Name of the entry to copy; a null name makes Compute fail with a CaeException.
        /// </summary>
        private string _entryName;


        // Properties                                                                                                               
        public HistoryResultData Source { get { return _source; } set { _source = value; } }
        public string EntryName { get { return _entryName; } set { _entryName = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromExtractedEntry(string name, HistoryResultData source, string entryName)
            : base(name, "", RegionTypeEnum.None)
        {
            _source = source;
            _entryName = entryName;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return GetSetNames(_source);
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            return DerivedHistorySetBuilder.CreateExtractedSet(results, this);
        }
    }

    /// <summary>
    /// The entries of the Y component against the values of the X component (of one entry), at the same times.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputXY : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private HistoryResultData _xSource;
        private HistoryResultData _ySource;


        // Properties                                                                                                               
        public HistoryResultData XSource { get { return _xSource; } set { _xSource = value; } }
        public HistoryResultData YSource { get { return _ySource; } set { _ySource = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputXY(string name, HistoryResultData xSource, HistoryResultData ySource)
            : base(name, "", RegionTypeEnum.None)
        {
            _xSource = xSource;
            _ySource = ySource;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return GetSetNames(_xSource, _ySource);
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            return DerivedHistorySetBuilder.CreateXYSet(results, this);
        }
    }

    /// <summary>
    /// The straight line y = A t + B fitted (least squares) to each entry of a history component.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromAffineFit : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private HistoryResultData _source;


        // Properties                                                                                                               
        public HistoryResultData Source { get { return _source; } set { _source = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromAffineFit(string name, HistoryResultData source)
            : base(name, "", RegionTypeEnum.None)
        {
            _source = source;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return GetSetNames(_source);
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            // The source must exist but may have no entries, in which case the set has the field
            // and no components.
            HistoryResultComponent source = GetSource(results, _source);
            HistoryResultSet set = new HistoryResultSet(Name);
            // The field is named after the source component and gets components A and B, each with
            // one entry per source entry.
            HistoryResultField field = set.GetOrAddField(_source.ComponentName);
            foreach (HistoryResultEntries entries in source.Entries.Values)
            {
                int n = entries.Time.Count;
                // An entry with no points makes Average throw instead of producing a line.
                double meanT = entries.Time.Average();
                double meanY = entries.Values.Average();
                double stt = 0;
                double sty = 0;
                // The slope is the sum of centered products over the sum of squared centered
                // times; times 0, 1, 2 with values 1, 3, 5 give meanT 1, meanY 3, stt 2, sty 4, so
                // A = 2 and B = 3 − 2·1 = 1.
                for (int i = 0; i < n; i++)
                {
                    stt += (entries.Time[i] - meanT) * (entries.Time[i] - meanT);
                    sty += (entries.Time[i] - meanT) * (entries.Values[i] - meanY);
                }
                // Equal times, or a single point, make stt zero; the slope is then 0 and B is the
                // mean value.
                double a = stt == 0 ? 0 : sty / stt;
                // A and B are constants, stored as one point at time 0 in an entry named like the
                // source entry.
                field.GetOrAddComponent("A").GetOrAddEntries(entries.Name).Add(0, a);
                field.GetOrAddComponent("B").GetOrAddEntries(entries.Name).Add(0, meanY - a * meanT);
            }
            return set;
        }
    }

    /// <summary>
    /// A table of X values and the Y values of its columns, given by the user.
    /// </summary>
    [Serializable]
    public class ResultHistoryOutputFromTable : ResultHistoryOutput
    {
        // Variables                                                                                                                
        private int _numberOfYColumns;
        /// <summary>
        /// Rows of [X, Y1, ..., Yn]; CheckData requires NumberOfYColumns + 1 values per row and
        /// strictly increasing X.
        /// </summary>
        private double[][] _dataPoints;
        /// <summary>
        /// Optional column names; a null or short array falls back to Y1, Y2, ... for the missing
        /// columns.
        /// </summary>
        private string[] _yColumnNames;
        private string _xAxisUnit;
        private string _yAxisUnit;


        // Properties                                                                                                               
        public int NumberOfYColumns { get { return _numberOfYColumns; } set { _numberOfYColumns = value; } }
        public double[][] DataPoints { get { return _dataPoints; } set { _dataPoints = value; } }
        public string[] YColumnNames { get { return _yColumnNames; } set { _yColumnNames = value; } }
        public string XAxisUnit { get { return _xAxisUnit; } set { _xAxisUnit = value; } }
        public string YAxisUnit { get { return _yAxisUnit; } set { _yAxisUnit = value; } }


        // Constructors                                                                                                             
        public ResultHistoryOutputFromTable(string name)
            : base(name, "", RegionTypeEnum.None)
        {
            _numberOfYColumns = 1;
            _dataPoints = new double[0][];
            _yColumnNames = null;
            _xAxisUnit = "/";
            _yAxisUnit = "/";
        }


        // Methods                                                                                                                  
        public string GetYColumnName(int index)
        {
            // Example: with names {"F"}, index 0 gives "F" and index 1 gives "Y2"; the number is
            // formatted with the invariant culture, independent of the current culture.
            if (_yColumnNames != null && index < _yColumnNames.Length) return _yColumnNames[index];
            return "Y" + (index + 1).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Each row holds the X value and one value per Y column, the X values increase.
        /// </summary>
        public void CheckData()
        {
            if (_dataPoints == null || _dataPoints.Length == 0) throw new CaeException("The table contains no rows.");
            for (int i = 0; i < _dataPoints.Length; i++)
            {
                // Example: with NumberOfYColumns = 2 every row must hold 3 values; the message
                // counts rows from 1.
                if (_dataPoints[i].Length != _numberOfYColumns + 1)
                    throw new CaeException("The row " + (i + 1) + " of the table does not hold " + (_numberOfYColumns + 1) +
                                           " values.");
                // Equal X values fail as well, since X must grow strictly from row to row.
                if (i > 0 && _dataPoints[i][0] <= _dataPoints[i - 1][0])
                    throw new CaeException("The X values of the table must increase (row " + (i + 1) + ").");
            }
        }
        protected override HistoryResultSet Compute(FeResults results)
        {
            // The data is checked on every Compute, so an invalid table throws before any part of
            // the set is built.
            CheckData();
            HistoryResultSet set = new HistoryResultSet(Name);
            HistoryResultField field = set.GetOrAddField(Name);
            // Each Y column becomes a component and an entry of the same name under a field named
            // after the output, with X as the time value.
            for (int c = 0; c < _numberOfYColumns; c++)
            {
                HistoryResultComponent component = field.GetOrAddComponent(GetYColumnName(c), _yAxisUnit);
                HistoryResultEntries entries = component.GetOrAddEntries(GetYColumnName(c));
                foreach (double[] row in _dataPoints) entries.Add(row[0], row[c + 1]);
            }
            return set;
        }
    }

    /// <summary>
    /// Builds the history sets of the outputs made of other history components.
    /// </summary>
    public static class DerivedHistorySetBuilder
    {
        /// <summary>
        /// Merges the sources into one component named after the first source's field and
        /// component. It fails with fewer than two sources, a missing or empty source, differing
        /// non-empty units, or an entry whose times differ from the reference.
        /// </summary>
        public static HistoryResultSet CreateMergedSet(FeResults results, ResultHistoryOutputFromMergedHistories output)
        {
            HistoryResultData[] sources = output.GetSources();
            if (sources.Length < 2) throw new CaeException("At least two history components are merged.");
            HistoryResultComponent[] components = sources.Select(source => GetSource(results, source)).ToArray();
            // Null and empty units are ignored, so one unit is accepted next to unitless sources;
            // if all are empty, unit is null.
            string[] units = components.Select(component => component.Unit).Where(unit => !string.IsNullOrEmpty(unit))
                                       .Distinct().ToArray();
            string unit = units.FirstOrDefault();
            if (units.Length > 1)
                throw new CaeException("The merged history components must share the same unit.");
            // The reference time is the first entry of the first source; every entry of every
            // source, that one included, is checked against it.
            List<double> time = components[0].Entries.Values.First().Time;
            //
            HistoryResultSet set = new HistoryResultSet(output.Name);
            HistoryResultComponent merged = set.GetOrAddField(sources[0].FieldName)
                                               .GetOrAddComponent(sources[0].ComponentName, unit);
            for (int i = 0; i < sources.Length; i++)
            {
                foreach (HistoryResultEntries entries in components[i].Entries.Values)
                {
                    CheckTime(time, entries.Time, "The merged history components must share a common reference time.");
                    // Entry names get the source's display name and a space in front, so equal
                    // entry names from different sources land in separate entries.
                    string name = sources[i].GetDisplayName() + " " + entries.Name;
                    HistoryResultEntries copy = merged.GetOrAddEntries(name);
                    for (int j = 0; j < entries.Time.Count; j++) copy.Add(entries.Time[j], entries.Values[j]);
                }
            }
            return set;
        }
        public static HistoryResultSet CreateExtractedSet(FeResults results, ResultHistoryOutputFromExtractedEntry output)
        {
            // The builder's GetSource rejects missing or empty sources before the entry is looked
            // up.
            HistoryResultComponent component = GetSource(results, output.Source);
            HistoryResultEntries entries;
            // A null EntryName fails with the same message as an unknown name.
            if (output.EntryName == null || !component.Entries.TryGetValue(output.EntryName, out entries))
                throw new CaeException("The history entry '" + output.EntryName + "' does not exist in the component '" +
                                       output.Source.GetDisplayName() + "'.");
            HistoryResultSet set = new HistoryResultSet(output.Name);
            HistoryResultEntries copy = set.GetOrAddField(output.Source.FieldName)
                                           .GetOrAddComponent(output.Source.ComponentName, component.Unit)
                                           .GetOrAddEntries(entries.Name);
            // The copy keeps the source's times, field and component names, unit and entry name,
            // under a set named after the output.
            for (int j = 0; j < entries.Time.Count; j++) copy.Add(entries.Time[j], entries.Values[j]);
            return set;
        }
        public static HistoryResultSet CreateXYSet(FeResults results, ResultHistoryOutputXY output)
        {
            HistoryResultComponent x = GetSource(results, output.XSource);
            HistoryResultComponent y = GetSource(results, output.YSource);
            // X must be a single curve, because its values become the abscissa of every Y entry.
            if (x.Entries.Count != 1) throw new CaeException("The X history component must contain exactly one entry.");
            HistoryResultEntries xEntries = x.Entries.Values.First();
            //
            HistoryResultSet set = new HistoryResultSet(output.Name);
            HistoryResultComponent component = set.GetOrAddField(output.YSource.FieldName)
                                                  .GetOrAddComponent(output.YSource.ComponentName, y.Unit);
            foreach (HistoryResultEntries entries in y.Entries.Values)
            {
                // Matching times also mean matching counts, so xEntries.Values[j] exists for every
                // Y point.
                CheckTime(xEntries.Time, entries.Time, "The X and Y history components must share a common reference time.");
                HistoryResultEntries copy = component.GetOrAddEntries(entries.Name);
                // Each point pairs the X value and the Y value at the same index, with the X value
                // in the time slot; X values 0 and 0.1 with Y values 0 and 50 give points (0, 0)
                // and (0.1, 50).
                for (int j = 0; j < entries.Time.Count; j++) copy.Add(xEntries.Values[j], entries.Values[j]);
            }
            return set;
        }
        /// <summary>
        /// Stricter than the output's own GetSource: an empty component also fails, because the
        /// builders read the first entry of a source.
        /// </summary>
        private static HistoryResultComponent GetSource(FeResults results, HistoryResultData source)
        {
            HistoryResultComponent component = results.GetHistory().GetComponent(source);
            if (component == null || component.Entries.Count == 0)
                throw new CaeException("The history component '" + (source == null ? "" : source.GetDisplayName()) +
                                       "' does not exist or is empty.");
            return component;
        }
        /// <summary>
        /// Compares two time lists point by point, allowing 1e-9 times the first list's time but
        /// never less than 1e-9; 1000 and 1000.0000005 differ by 5e-7, within 1e-6, so they match,
        /// while near 0.5 the limit is 1e-9.
        /// </summary>
        private static void CheckTime(List<double> time1, List<double> time2, string error)
        {
            // Lists of different length fail at once, before any value is compared.
            if (time1.Count != time2.Count) throw new CaeException(error);
            for (int i = 0; i < time1.Count; i++)
            {
                if (Math.Abs(time1[i] - time2[i]) > 1E-9 * Math.Max(1, Math.Abs(time1[i]))) throw new CaeException(error);
            }
        }
    }
}
