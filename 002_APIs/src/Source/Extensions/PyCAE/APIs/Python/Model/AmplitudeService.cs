/*
 * Turns Python arguments for amplitudes into checked Amplitude objects and passes each change to
 * the model gateway. Lookups read the model's Amplitudes dictionary by name. Add and Replace first
 * check the name, build or clone the amplitude, and convert and check the table and shifts. They
 * then call EnsureCommandsAvailable and only after that the gateway, so a bad argument throws
 * before the gateway is reached. Duplicate and Remove pass their names straight through.
 */
using CaeGlobals;
using CaeModel;
using System.Linq;

namespace APIs.Python.Model
{
    internal class AmplitudeService : FieldItemService
    {
        protected override string ItemTypeName { get { return "amplitude"; } }

        public AmplitudeService(ModelResolver modelResolver,
            SelectionService selectionService, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway)
        {
        }

        public string[] GetNames()
        {
            return ModelResolver.GetModel().Amplitudes.Keys.ToArray();
        }

        public Amplitude GetAmplitude(string name)
        {
            // A null name is reported as not found instead of being passed to the dictionary
            // lookup.
            if (name == null) return null;
            Amplitude amplitude;
            return ModelResolver.GetModel().Amplitudes.TryGetValue(name, out amplitude)
                ? amplitude : null;
        }

        /// <summary>
        /// The throwing form of GetAmplitude that the API wrappers use, so a missing name surfaces
        /// as a PythonAPIException that names it.
        /// </summary>
        public Amplitude ResolveAmplitude(string name)
        {
            Amplitude amplitude = GetAmplitude(name);
            if (amplitude == null)
                throw new PythonAPIException("The amplitude '" + name + "' does not exist.");
            return amplitude;
        }

        public void Add(string name, object timeAmplitude, string timeSpan,
            object shiftTime, object shiftAmplitude)
        {
            ValidateNewName(name, null);
            // Every added amplitude is an AmplitudeTabular built from the converted rows; shifts
            // are applied afterwards, and a shift left as None keeps whatever the new object
            // starts with.
            Amplitude amplitude = Build(name, timeAmplitude, timeSpan);
            ApplyShifts(amplitude, shiftTime, shiftAmplitude);
            EnsureCommandsAvailable();
            ModelGateway.AddAmplitude(amplitude);
        }

        public void Replace(string oldName, string name, object timeAmplitude,
            string timeSpan, object shiftTime, object shiftAmplitude)
        {
            Amplitude original = ResolveAmplitude(oldName);
            // A None name keeps the original spelling, and the original name goes to the name
            // check as the item being replaced.
            string newName = name == null ? original.Name : name;
            ValidateNewName(newName, original.Name);

            // Every value an argument does not give is the one the amplitude already
            // has, so omitting everything beyond the name leaves it unchanged.
            Amplitude replacement = original.DeepClone();
            replacement.Name = newName;
            if (timeAmplitude != null) replacement.TimeAmplitude = ToTimeAmplitude(timeAmplitude);
            if (timeSpan != null)
                replacement.TimeSpan = PythonValueConverter.ToEnum<AmplitudeTimeSpanEnum>(
                    timeSpan, "time_span");
            ApplyShifts(replacement, shiftTime, shiftAmplitude);
            EnsureCommandsAvailable();
            // The gateway is given the original name, so the replacement may carry a different
            // one.
            ModelGateway.ReplaceAmplitude(original.Name, replacement);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateAmplitudes(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveAmplitudes(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        protected override string[] GetItemNames()
        {
            return GetNames();
        }

        private Amplitude Build(string name, object timeAmplitude, string timeSpan)
        {
            AmplitudeTabular amplitude = new AmplitudeTabular(name, ToTimeAmplitude(timeAmplitude));
            if (timeSpan != null)
                amplitude.TimeSpan = PythonValueConverter.ToEnum<AmplitudeTimeSpanEnum>(
                    timeSpan, "time_span");
            return amplitude;
        }

        /// <summary>
        /// Each shift is set only when given, so in Replace an omitted shift keeps the cloned
        /// value; a given value must convert to a finite double.
        /// </summary>
        private static void ApplyShifts(Amplitude amplitude, object shiftTime, object shiftAmplitude)
        {
            if (shiftTime != null)
                amplitude.ShiftX = PythonValueConverter.ToFiniteDouble(shiftTime, "shift_time");
            if (shiftAmplitude != null)
                amplitude.ShiftY = PythonValueConverter.ToFiniteDouble(shiftAmplitude,
                    "shift_amplitude");
        }

        /// <summary>
        /// Accepts only a non-empty table whose every row has exactly two numbers: [[0, 0], [1, 1]]
        /// passes, while [] and [[0, 1, 2]] throw before any amplitude is built.
        /// </summary>
        private static double[][] ToTimeAmplitude(object timeAmplitude)
        {
            double[][] rows = PythonDoubleListConverter.ToFiniteDoubleArray2D(
                timeAmplitude, "time_amplitude");
            if (rows == null || rows.Length == 0)
                throw new PythonAPIException(
                    "The argument 'time_amplitude' must contain at least one row.");
            foreach (double[] row in rows)
            {
                if (row == null || row.Length != 2)
                    throw new PythonAPIException(
                        "Every row of the argument 'time_amplitude' must contain a time " +
                        "and an amplitude value.");
            }
            return rows;
        }
    }
}
