/*
 * Declares view control through string-typed options. It covers the current view, standard
 * orientations, view parameters and rotation, and result display settings such as field,
 * increment, deformation and legend range. Annotations, image saving and exploded views are
 * included too. Most settings come in get and set pairs that use strings rather than enums.
 */
using CaeGlobals;

namespace APIs.Python
{
    public interface IPythonViewGateway
    {
        #region View general

        string GetCurrentView();

        void SetCurrentView(string view);

        void SetStandardView(string orientation);

        void ZoomToFit();

        /// <summary>
        /// GetViewParameters and SetViewParameters exchange view state as the same plain double
        /// array type.
        /// </summary>
        double[] GetViewParameters();

        void SetViewParameters(double[] parameters);

        void Rotate(double azimuthAngle, double elevationAngle, double rollAngle);

        #endregion

        #region View results

        string GetResultType();

        void SetResultType(string resultType);

        /// <summary>
        /// Returns field, component, step and increment through out parameters alongside a bool
        /// result.
        /// </summary>
        bool GetResultFieldData(out string fieldName, out string componentName, out int stepId,
            out int incrementId);

        void SetResultFieldData(string fieldName, string componentName);

        void SetResultIncrement(int stepId, int incrementId);

        string GetDeformationType();

        void SetDeformationType(string deformationType);

        double GetDeformationFactor();

        void SetDeformationFactor(double deformationFactor);
        
        string GetUndeformedModelType();

        void SetUndeformedModelType(string undeformedModelType);

        /// <summary>
        /// Setting a legend range has a separate reset member rather than a sentinel value.
        /// </summary>
        void SetLegendRange(double minValue, double maxValue);

        void ResetLegendRange();
        
        string[] GetAnnotationNames();

        void AddTextAnnotation(string name, string text, double[] anchorPoint);

        string AddNodeAnnotation(int nodeId);

        string AddElementAnnotation(int elementId);

        void RemoveAnnotations(string[] names);

        bool[] GetMinMaxAnnotations();

        void ShowMinMaxAnnotations(bool showMin, bool showMax);

        string SaveImage(string fileName, bool transparentBackground, int magnification);
        
        #endregion

        #region View exploded view

        bool IsExplodedViewActive();

        void ApplyExplodedView(string method, double scaleFactor, double magnification,
            string direction, bool sequential, double tolerance, double[] center);

        void RemoveExplodedView();

        #endregion
    }
}
