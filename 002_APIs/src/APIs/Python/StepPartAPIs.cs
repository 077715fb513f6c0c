/*
 * Wraps damping parts and step control parameters as detached parts for Python scripts. Each
 * wrapper keeps the model object it is given and implements the base class's four overrides.
 * GetValues gives the settings as a name-to-value dictionary, GetTypeName and GetMakerName give
 * the model type and the pmx.create maker name, and GetPartDescription gives a short text. Values
 * that the current type does not use are reported as None, which matches StepPartFactory, since it
 * refuses such values on creation. The Get...Copy methods hand out DeepClone results rather than
 * the held instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeJob;
using CaeModel;

namespace APIs.Python
{
    /// <summary>
    /// A detached Rayleigh damping part of a dynamic step, made by pmx.create.damping or read from a step.
    /// </summary>
    public class DampingAPI : DetachedPartAPI
    {
        #region Fields

        /// <summary>
        /// Held as passed to the constructor; no copy is made here.
        /// </summary>
        private readonly Damping _damping;

        #endregion

        #region Constructors

        internal DampingAPI(Damping damping)
        {
            _damping = damping;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Callers get DeepClone's result and never the held instance, so a step built from it does
        /// not receive the object this wrapper reports on.
        /// </summary>
        internal Damping GetDampingCopy()
        {
            return _damping.DeepClone();
        }

        protected override Dictionary<string, object> GetValues()
        {
            // Only RayleighMass uses alpha and beta; for any other type both read as None. For
            // example, Off gives damping_type "Off" with alpha and beta None, while RayleighMass
            // with alpha 0.1 reports 0.1 for alpha.
            bool rayleigh = _damping.DampingType == DampingTypeEnum.RayleighMass;
            return new Dictionary<string, object>
            {
                { "damping_type", _damping.DampingType.ToString() },
                { "alpha", rayleigh ? (object)_damping.Alpha : null },
                { "beta", rayleigh ? (object)_damping.Beta : null }
            };
        }

        protected override string GetTypeName()
        {
            return nameof(Damping);
        }

        protected override string GetMakerName()
        {
            return "damping";
        }

        protected override string GetPartDescription()
        {
            // For example, a RayleighMass damping gives "RayleighMass damping".
            return _damping.DampingType + " damping";
        }

        #endregion
    }

    /// <summary>
    /// A detached damping part of a modal dynamics or steady state dynamics step, made by pmx.create.modal_damping or
    /// read from a step.
    /// </summary>
    public class ModalDampingAPI : DetachedPartAPI
    {
        #region Fields

        private readonly ModalDamping _damping;

        #endregion

        #region Constructors

        internal ModalDampingAPI(ModalDamping damping)
        {
            _damping = damping;
        }

        #endregion

        #region Methods

        internal ModalDamping GetModalDampingCopy()
        {
            return _damping.DeepClone();
        }

        protected override Dictionary<string, object> GetValues()
        {
            ModalDampingTypeEnum type = _damping.DampingType;
            // Only one group of type-specific entries can be non-None: alpha and beta for
            // RayleighMassAndStiffness, viscous_damping_ratio for Viscous, and damping_ratios for
            // Direct. Off and any other type leave all of them None.
            bool rayleigh = type == ModalDampingTypeEnum.RayleighMassAndStiffness;
            object ratios = null;
            if (type == ModalDampingTypeEnum.Direct)
                ratios = _damping.DampingRatiosAndRanges.Select(ratio => new DampingRatioAPI(ratio.DeepClone())).ToArray();
            return new Dictionary<string, object>
            {
                { "damping_type", type.ToString() },
                { "alpha", rayleigh ? (object)_damping.Alpha : null },
                { "beta", rayleigh ? (object)_damping.Beta : null },
                { "viscous_damping_ratio", type == ModalDampingTypeEnum.Viscous ? (object)_damping.ViscousDampingRatio : null },
                { "damping_ratios", ratios }
            };
        }

        protected override string GetTypeName()
        {
            return nameof(ModalDamping);
        }

        protected override string GetMakerName()
        {
            return "modal_damping";
        }

        protected override string GetPartDescription()
        {
            // For example, a Viscous modal damping gives "Viscous modal damping".
            return _damping.DampingType + " modal damping";
        }

        #endregion
    }

    /// <summary>
    /// A detached viscous damping ratio of a mode range, made by pmx.create.damping_ratio.
    /// </summary>
    public class DampingRatioAPI : DetachedPartAPI
    {
        #region Fields

        /// <summary>
        /// Held as passed to the constructor; no copy is made here.
        /// </summary>
        private readonly DampingRatioAndRange _ratio;

        #endregion

        #region Constructors

        internal DampingRatioAPI(DampingRatioAndRange ratio)
        {
            _ratio = ratio;
        }

        #endregion

        #region Methods

        internal DampingRatioAndRange GetRatioCopy()
        {
            return _ratio.DeepClone();
        }

        protected override Dictionary<string, object> GetValues()
        {
            // The three values are read back as stored. The lowest_mode ≥ 1 and highest_mode ≥
            // lowest_mode rules are checked in StepPartFactory.CreateDampingRatio, not here.
            return new Dictionary<string, object>
            {
                { "damping_ratio", _ratio.DampingRatio },
                { "lowest_mode", _ratio.LowestMode },
                { "highest_mode", _ratio.HighestMode }
            };
        }

        protected override string GetTypeName()
        {
            return "DampingRatio";
        }

        protected override string GetMakerName()
        {
            return "damping_ratio";
        }

        protected override string GetPartDescription()
        {
            // For example, lowest mode 2 and highest mode 6 give "damping ratio of the modes 2 to
            // 6".
            return "damping ratio of the modes " + _ratio.LowestMode + " to " + _ratio.HighestMode;
        }

        #endregion
    }

    /// <summary>
    /// A detached step control parameter, made by a pmx.create maker or read from a step.
    /// </summary>
    public class StepControlParameterAPI : DetachedPartAPI
    {
        #region Fields

        // The control types, named after the pmx.create makers
        private static readonly Dictionary<Type, string> ControlTypes = new Dictionary<Type, string>
        {
            { typeof(TimeIncrementationStepControlParameter), "time_incrementation_control" },
            { typeof(FieldStepControlParameter), "field_control" },
            { typeof(ContactStepControlParameter), "contact_control" },
            { typeof(ResetStepControlParameter), "reset_control" }
        };
        /// <summary>
        /// Held as passed to the constructor; GetParameterCopy hands out clones of it.
        /// </summary>
        private readonly StepControlParameter _parameter;

        #endregion

        #region Constructors

        internal StepControlParameterAPI(StepControlParameter parameter)
        {
            _parameter = parameter;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Looks the parameter's runtime type up in ControlTypes through the base helper
        /// FindMakerName, passing "step control parameter" as the label of what is looked up.
        /// </summary>
        internal static string GetControlType(StepControlParameter parameter)
        {
            return FindMakerName(ControlTypes, parameter, "step control parameter");
        }

        internal StepControlParameter GetParameterCopy()
        {
            return _parameter.DeepClone();
        }

        protected override Dictionary<string, object> GetValues()
        {
            // The keys are lower-case forms of the property names and are the same names the
            // factory's control makers take as arguments. A ResetStepControlParameter matches none
            // of the branches and adds no values.
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (_parameter is TimeIncrementationStepControlParameter time)
            {
                values["i0"] = ToValue(time.I0);
                values["ir"] = ToValue(time.IR);
                values["ip"] = ToValue(time.IP);
                values["ic"] = ToValue(time.IC);
                values["il"] = ToValue(time.IL);
                values["ig"] = ToValue(time.IG);
                // The key is is_value, the same name CreateTimeIncrementationControl uses for this
                // argument, because is is a Python keyword.
                values["is_value"] = ToValue(time.IS);
                values["ia"] = ToValue(time.IA);
                values["ij"] = ToValue(time.IJ);
                values["it"] = ToValue(time.IT);
                values["df"] = ToValue(time.Df);
                values["dc"] = ToValue(time.DC);
                values["db"] = ToValue(time.DB);
                values["da"] = ToValue(time.DA);
                values["ds"] = ToValue(time.DS);
                values["dh"] = ToValue(time.DH);
                values["dd"] = ToValue(time.DD);
                values["wg"] = ToValue(time.WG);
            }
            else if (_parameter is FieldStepControlParameter field)
            {
                values["rna"] = ToValue(field.Rna);
                values["cna"] = ToValue(field.Cna);
                values["q0a"] = ToValue(field.Q0a);
                values["qua"] = ToValue(field.Qua);
                values["rpa"] = ToValue(field.Rpa);
                values["ea"] = ToValue(field.Ea);
                values["cea"] = ToValue(field.Cea);
                values["rla"] = ToValue(field.Rla);
            }
            else if (_parameter is ContactStepControlParameter contact)
            {
                values["delcon"] = ToValue(contact.Delcon);
                values["alea"] = ToValue(contact.Alea);
                values["kscalemax"] = ToValue(contact.Kscalemax);
                values["itf2f"] = ToValue(contact.Itf2f);
            }
            else
                GetControlType(_parameter);
            return values;
        }

        // An unset value keeps the CalculiX default and reads as None
        private static object ToValue(int value)
        {
            // int.MinValue is the only int taken as unset; any other value, including 0 and
            // negatives, is returned boxed.
            return value == int.MinValue ? null : (object)value;
        }

        private static object ToValue(double value)
        {
            // NaN is the only double taken as unset; any other value, including 0, is returned
            // boxed.
            return double.IsNaN(value) ? null : (object)value;
        }

        protected override string GetTypeName()
        {
            return nameof(StepControlParameter);
        }

        protected override string GetMakerName()
        {
            // The maker name is the ControlTypes entry for the parameter's type; for example, a
            // ContactStepControlParameter gives contact_control.
            return GetControlType(_parameter);
        }

        protected override string GetPartDescription()
        {
            // For example, a field control gives "field_control step control parameter".
            return GetControlType(_parameter) + " step control parameter";
        }

        public override string ToString()
        {
            // ToCallString comes from the base class; only the control type goes into the text,
            // not the values.
            return ToCallString("type=" + GetControlType(_parameter));
        }

        #endregion
    }
}
