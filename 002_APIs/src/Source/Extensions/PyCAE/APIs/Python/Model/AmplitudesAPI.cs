/*
 * Exposes the model's amplitudes as a Python collection. The generic ModelItemsAPI base is given
 * the item kind, and the overrides route its listing, lookup, duplicate, remove and rename calls
 * to AmplitudeService. add and replace convert their text arguments here and leave the numeric
 * ones as raw objects for the service to convert. They then return an AmplitudeAPI fetched through
 * the indexer after the change.
 */
using CaeGlobals;
using CaeModel;
using System.Collections.Generic;

namespace APIs.Python.Model
{
    public class AmplitudesAPI : ModelItemsAPI<Amplitude, AmplitudeAPI>
    {
        private readonly AmplitudeService _service;

        internal AmplitudesAPI(AmplitudeService service) : base("amplitude")
        {
            _service = service;
        }

        [PythonAPI("Adds a tabular amplitude using command history. Every row is [time, " +
                   "amplitude]. The time span is StepTime or TotalTime. shift_time and " +
                   "shift_amplitude move every time and every amplitude value by a fixed " +
                   "amount; both default to 0.",
            Arguments = "name: str, time_amplitude: list[list[float]], time_span: str = None, shift_time: float = None, shift_amplitude: float = None",
            Returns = "Amplitude",
            Example = "pmx.model.amplitudes.add('Amp-1', [[0, 0], [1, 1]])")]
        public AmplitudeAPI add(object name, object time_amplitude, object time_span = null,
            object shift_time = null, object shift_amplitude = null)
        {
            // The third ToText argument is false for required text and true for text that may be
            // None, so name must be given while time_span may be omitted.
            string newName = PythonValueConverter.ToText(name, "name", false);
            string span = PythonValueConverter.ToText(time_span, "time_span", true);
            _service.Add(newName, time_amplitude, span, shift_time, shift_amplitude);
            // Looked up only after the service call, so the wrapper is fetched once the gateway
            // has been called.
            return this[newName];
        }

        [PythonAPI("Replaces an existing amplitude using command history. A value that is not " +
                   "given is kept.",
            Arguments = "old_name: str, name: str = None, time_amplitude: list[list[float]] = None, time_span: str = None, shift_time: float = None, shift_amplitude: float = None",
            Returns = "Amplitude")]
        public AmplitudeAPI replace(object old_name, object name = null,
            object time_amplitude = null, object time_span = null,
            object shift_time = null, object shift_amplitude = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);
            string span = PythonValueConverter.ToText(time_span, "time_span", true);
            _service.Replace(oldName, newName, time_amplitude, span,
                shift_time, shift_amplitude);
            // When no new name is given the amplitude keeps its old one, so that is the name
            // looked up; for example replace('Amp-1', time_span='TotalTime') returns the wrapper
            // for Amp-1.
            return this[newName ?? oldName];
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override Amplitude GetItem(string name)
        {
            return _service.GetAmplitude(name);
        }

        protected override AmplitudeAPI CreateItemAPI(string name)
        {
            return new AmplitudeAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(Amplitude item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            // Lists the names fresh from the model on each call.
            return "Amplitudes(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
