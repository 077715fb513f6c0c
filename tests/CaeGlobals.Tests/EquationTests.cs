using CaeGlobals;
using Xunit;

namespace CaeGlobals.Tests
{
    public class EquationTests
    {
        [Fact]
        public void EquationOfTwoParametersEvaluatesAndIsRefusedWithoutOne()
        {
            OrderedDictionary<string, object> savedParameters = MyNCalc.ExistingParameters;
            try
            {
                OrderedDictionary<string, object> parameters = MyNCalc.CreateParameters();
                parameters.Add("length", 2.5);
                parameters.Add("width", 4.0);
                MyNCalc.ExistingParameters = parameters;
                EquationContainer area = new EquationContainer(typeof(StringDoubleConverter), 0);
                //
                area.Equation = new EquationString("=length * width + 1");
                Assert.Equal(11.0, area.Value, 12);
                // A clone, as the API evaluates a given value on, evaluates the same
                Assert.Equal(11.0, area.DeepClone().Value, 12);
                // A changed parameter changes the value
                parameters["Width"] = 2.0;
                Assert.Equal(6.0, area.Value, 12);
                // Without the parameter the equation is refused and the container keeps its equation
                parameters.Remove("width");
                CaeException exception = Assert.Throws<CaeException>(
                    () => area.Equation = new EquationString("=length * width"));
                Assert.Contains("width", exception.Message);
                Assert.Equal("=length * width + 1", area.Equation.Equation);
            }
            finally
            {
                MyNCalc.ExistingParameters = savedParameters;
            }
        }
    }
}
