/*
 * Exposes the model-mesh side of the shared part service to the Python layer. Each part operation
 * the base class defines is routed to the Model-specific method of the mesh gateway, and ViewName
 * hands "femodel" to PartService. Merge and FindEdgesByAngle run EnsureCommandsAvailable before
 * calling the gateway. The protected overrides are reached through the base class and forward
 * straight to the gateway. Mass is computed on the model the resolver returns, and the mesh is
 * read from that same model, so both follow whatever model the resolver gives back at the moment
 * of the call.
 */
using System.Drawing;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    internal class ModelPartService : PartService
    {
        /// <summary>
        /// PartService reads the view name through this override, and this class always reports the
        /// same literal.
        /// </summary>
        protected override string ViewName
        {
            get { return "femodel"; }
        }

        public ModelPartService(ModelResolver modelResolver, SelectionService selectionService,
                                IPythonMeshGateway meshGateway, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, meshGateway, modelGateway)
        {
        }

        public void Merge(string[] partNames)
        {
            // If EnsureCommandsAvailable throws, MergeModelParts is never reached; the names
            // arrive already resolved to an array by the caller.
            EnsureCommandsAvailable();
            MeshGateway.MergeModelParts(partNames);
        }

        public void FindEdgesByAngle(string[] partNames, object edgeAngle)
        {
            // The angle conversion runs ahead of EnsureCommandsAvailable, so any failure in
            // converting the argument comes before the availability check.
            double angle = ToEdgeAngle(edgeAngle);
            EnsureCommandsAvailable();
            MeshGateway.FindEdgesByAngleForModelParts(partNames, angle);
        }

        public bool TryGetPartMass(string partName, out double mass, out string[] warnings)
        {
            // Resolves the named part through the base class, then asks the current model for its
            // mass properties. The volume inertia array the model also fills is discarded. The
            // bool says whether a mass could be computed, and the out warnings are assigned either
            // way.
            var part = ResolvePart(partName);
            double[] volumeInertia;
            return ModelResolver.GetModel().TryComputePartMassProperties(part, out mass,
                                                                         out volumeInertia,
                                                                         out warnings);
        }

        /// <summary>
        /// From here down, each override passes its arguments unchanged to the gateway method with
        /// the same action for model parts; no checks or conversions happen in this class.
        /// </summary>
        protected override PartProperties GetPartProperties(string partName)
        {
            return MeshGateway.GetModelPartProperties(partName);
        }

        protected override FeMesh GetMeshOrNull()
        {
            // Not cached: each call reads Mesh from whatever model the resolver returns at that
            // moment.
            return ModelResolver.GetModel().Mesh;
        }

        protected override void ReplacePartProperties(string oldPartName, PartProperties properties)
        {
            MeshGateway.ReplaceModelPartProperties(oldPartName, properties);
        }

        protected override void SetColorForParts(string[] partNames, Color color)
        {
            MeshGateway.SetColorForModelParts(partNames, color);
        }

        protected override void ResetColorForParts(string[] partNames)
        {
            MeshGateway.ResetColorForModelParts(partNames);
        }

        protected override void SetTransparencyForParts(string[] partNames, byte alpha)
        {
            MeshGateway.SetTransparencyForModelParts(partNames, alpha);
        }

        protected override void HideParts(string[] partNames)
        {
            MeshGateway.HideModelParts(partNames);
        }

        protected override void ShowParts(string[] partNames)
        {
            MeshGateway.ShowModelParts(partNames);
        }

        protected override void RemoveParts(string[] partNames)
        {
            MeshGateway.RemoveModelParts(partNames);
        }

        protected override void TranslateParts(string[] partNames, double[] translateVector, int numberOfCopies)
        {
            MeshGateway.TranslateModelParts(partNames, translateVector, numberOfCopies);
        }

        protected override void RotateParts(string[] partNames, double[] rotateCenter, double[] rotateAxis, double rotateAngle, int numberOfCopies)
        {
            MeshGateway.RotateModelParts(partNames, rotateCenter, rotateAxis, rotateAngle, numberOfCopies);
        }

        protected override void MirrorParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection, bool copy)
        {
            MeshGateway.MirrorModelParts(partNames, mirrorPoint, mirrorDirection, copy);
        }

        protected override void ScaleParts(string[] partNames, double[] scaleCenter, double[] scaleFactors, bool copy)
        {
            MeshGateway.ScaleModelParts(partNames, scaleCenter, scaleFactors, copy);
        }
    }
}
