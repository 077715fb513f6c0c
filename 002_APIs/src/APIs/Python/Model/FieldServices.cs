/*
 * Builds the amplitude, distribution and initial condition services once, all sharing the same
 * model resolver, selection service and gateway, and exposes them through read-only properties.
 */
namespace APIs.Python.Model
{
    internal class FieldServices
    {
        private readonly AmplitudeService _amplitudes;
        private readonly DistributionService _distributions;
        private readonly InitialConditionService _initialConditions;

        public AmplitudeService Amplitudes
        {
            get { return _amplitudes; }
        }

        public DistributionService Distributions
        {
            get { return _distributions; }
        }

        public InitialConditionService InitialConditions
        {
            get { return _initialConditions; }
        }

        public FieldServices(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway, PythonFileNameResolver fileNameResolver)
        {
            _amplitudes = new AmplitudeService(modelResolver, selectionService, modelGateway);
            // Only the distribution service takes the file name resolver.
            _distributions = new DistributionService(modelResolver, selectionService, modelGateway, fileNameResolver);
            _initialConditions = new InitialConditionService(modelResolver, selectionService, modelGateway);
        }
    }
}
