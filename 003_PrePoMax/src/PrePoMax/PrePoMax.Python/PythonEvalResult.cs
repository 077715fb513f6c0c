namespace PrePoMax.Python
{
    // The outcome of evaluating one Python expression: its value as repr, as text and as JSON.
    public class PythonEvalResult : PythonEngineResult
    {
        // Properties                                                                                                               
        public string Repr { get; set; }
        public string Text { get; set; }
        public string TypeName { get; set; }
        // The value as JSON text; null when the value has no JSON form.
        public string Json { get; set; }
    }
}
