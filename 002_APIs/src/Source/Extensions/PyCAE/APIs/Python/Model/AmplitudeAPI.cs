/*
 * Wraps one model amplitude for Python scripts by name only. Every property and method looks the
 * amplitude up again through AmplitudeService.ResolveAmplitude, so it reflects the current model
 * and throws a PythonAPIException once no amplitude has that name. The wrapper only reads the
 * model; it changes nothing itself.
 */
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    public class AmplitudeAPI : BaseAPI
    {
        /// <summary>
        /// The key for every lookup; no reference to the Amplitude itself is kept, so changes made
        /// elsewhere show on the next read.
        /// </summary>
        private readonly string _amplitudeName;
        private readonly AmplitudeService _service;

        [PythonAPI("The amplitude name.", Returns = "str")]
        public string name
        {
            get { return _service.ResolveAmplitude(_amplitudeName).Name; }
        }

        [PythonAPI("The amplitude time span: StepTime or TotalTime.", Returns = "str")]
        public string time_span
        {
            get { return _service.ResolveAmplitude(_amplitudeName).TimeSpan.ToString(); }
        }

        [PythonAPI("The fixed amount every time value is shifted by, which shift_time sets.", Returns = "float")]
        public double shift_time
        {
            get { return _service.ResolveAmplitude(_amplitudeName).ShiftX; }
        }

        [PythonAPI("The fixed amount every amplitude value is shifted by, which shift_amplitude sets.", Returns = "float")]
        public double shift_amplitude
        {
            get { return _service.ResolveAmplitude(_amplitudeName).ShiftY; }
        }

        [PythonAPI("The number of time and amplitude rows.", Returns = "int")]
        public int row_count
        {
            get
            {
                double[][] rows = _service.ResolveAmplitude(_amplitudeName).TimeAmplitude;
                // A missing row array counts as zero rows instead of failing.
                return rows == null ? 0 : rows.Length;
            }
        }

        internal AmplitudeAPI(string amplitudeName, AmplitudeService service)
        {
            _amplitudeName = amplitudeName;
            _service = service;
        }

        [PythonAPI("Returns the time and amplitude rows.", Returns = "NumericArray")]
        public NumericArrayAPI get_time_amplitude()
        {
            double[][] rows = _service.ResolveAmplitude(_amplitudeName).TimeAmplitude;
            // An amplitude without rows yields an empty array, which matches the 0 that row_count
            // reports.
            return new NumericArrayAPI(rows == null ? new double[0][] : rows);
        }

        public override string ToString()
        {
            // Shows the stored lookup name but calls row_count, so printing a wrapper whose
            // amplitude is gone throws.
            return "Amplitude(name=" + StringListAPI.ToDisplayString(_amplitudeName) +
                   ", rows=" + row_count + ")";
        }
    }
}
