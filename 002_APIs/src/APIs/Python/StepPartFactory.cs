/*
 * Turns the raw Python arguments of the pmx.create makers into new damping and step control
 * objects. Each method starts from a freshly constructed object and converts the given arguments
 * with PythonValueConverter. A value that is wrong for the chosen type raises a
 * PythonAPIException. The damping methods parse the type first, because through SetUsed and
 * RefuseUnused it decides which of the other arguments may be given. The control methods set only
 * the fields whose argument is not None. For the Direct type, ModalDamping takes its ratios from
 * DampingRatioAPI wrappers through GetRatioCopy.
 */
using System;
using System.Collections.Generic;
using CaeJob;
using CaeModel;

namespace APIs.Python
{
    /// <summary>
    /// Makes the damping parts and the step control parameters of the pmx.create makers. A damping type takes only the
    /// values it uses; a control parameter left out or None keeps the CalculiX default.
    /// </summary>
    internal static class StepPartFactory
    {
        #region Methods

        public static Damping CreateDamping(string dampingType, object alpha, object beta)
        {
            Damping damping = new Damping();
            // A missing damping_type gives Off, and Off then refuses any alpha or beta that is
            // given.
            damping.DampingType = dampingType == null ? DampingTypeEnum.Off :
                                  PythonValueConverter.ToEnum<DampingTypeEnum>(dampingType, "damping_type");
            bool rayleigh = damping.DampingType == DampingTypeEnum.RayleighMass;
            // alpha is checked before beta, so when both are given for a non-Rayleigh type the
            // error names alpha. Under RayleighMass, a None value leaves the property as new
            // Damping() set it.
            SetUsed(rayleigh, damping.DampingType.ToString(), alpha, "alpha", value => damping.Alpha = value);
            SetUsed(rayleigh, damping.DampingType.ToString(), beta, "beta", value => damping.Beta = value);
            return damping;
        }

        public static ModalDamping CreateModalDamping(string dampingType, object alpha, object beta, object viscousDampingRatio,
                                                      object dampingRatios)
        {
            ModalDamping damping = new ModalDamping();
            damping.DampingType = dampingType == null ? ModalDampingTypeEnum.Off :
                                  PythonValueConverter.ToEnum<ModalDampingTypeEnum>(dampingType, "damping_type");
            // The type text is taken once and reused in every refusal message, for example "The
            // damping type Viscous does not use the argument 'alpha'.".
            string type = damping.DampingType.ToString();
            //
            bool rayleigh = damping.DampingType == ModalDampingTypeEnum.RayleighMassAndStiffness;
            SetUsed(rayleigh, type, alpha, "alpha", value => damping.Alpha = value);
            SetUsed(rayleigh, type, beta, "beta", value => damping.Beta = value);
            SetUsed(damping.DampingType == ModalDampingTypeEnum.Viscous, type, viscousDampingRatio, "viscous_damping_ratio",
                    value => damping.ViscousDampingRatio = value);
            //
            if (damping.DampingType == ModalDampingTypeEnum.Direct)
            {
                // None is refused before any conversion. As the message passed to ToList says, the
                // argument may be a single DampingRatioAPI or a list of them.
                if (dampingRatios == null)
                    throw new PythonAPIException("The Direct damping type needs the argument 'damping_ratios'.");
                // Each ratio is added through GetRatioCopy, so the damping gets a copy rather than
                // the object the wrapper holds.
                foreach (DampingRatioAPI ratio in PythonObjectListConverter.ToList<DampingRatioAPI>(dampingRatios,
                         "damping_ratios", "a damping ratio created by pmx.create.damping_ratio, or a list of them"))
                    damping.DampingRatiosAndRanges.Add(ratio.GetRatioCopy());
                // This is checked after the adding, so an empty list passes conversion and is
                // refused here.
                if (damping.DampingRatiosAndRanges.Count == 0)
                    throw new PythonAPIException("The argument 'damping_ratios' must contain at least one damping ratio.");
            }
            else
            {
                // For any type other than Direct, even an empty list is refused, because only None
                // counts as absent.
                RefuseUnused(type, dampingRatios, "damping_ratios");
            }
            return damping;
        }

        public static DampingRatioAndRange CreateDampingRatio(object dampingRatio, object lowestMode, object highestMode)
        {
            // All three arguments are converted before the range checks, so a conversion error is
            // raised before a range error. The ratio itself gets no sign or size check here. For
            // example, (0.05, 1, 10) and (0.05, 4, 4) are accepted, (0.05, 0, 3) fails on
            // lowest_mode and (0.05, 5, 2) fails on highest_mode.
            double ratio = PythonValueConverter.ToFiniteDouble(dampingRatio, "damping_ratio");
            int lowest = PythonValueConverter.ToInt(lowestMode, "lowest_mode");
            int highest = PythonValueConverter.ToInt(highestMode, "highest_mode");
            if (lowest < 1)
                throw new PythonAPIException("The argument 'lowest_mode' must be at least 1.");
            if (highest < lowest)
                throw new PythonAPIException("The argument 'highest_mode' must be at least 'lowest_mode'.");
            return new DampingRatioAndRange(ratio, lowest, highest);
        }

        public static StepControlParameter CreateTimeIncrementationControl(object i0, object ir, object ip, object ic, object il,
                                                                           object ig, object isValue, object ia, object ij,
                                                                           object it, object df, object dc, object db,
                                                                           object da, object ds, object dh, object dd, object wg)
        {
            TimeIncrementationStepControlParameter parameter = new TimeIncrementationStepControlParameter();
            if (i0 != null) parameter.I0 = PythonValueConverter.ToInt(i0, "i0");
            if (ir != null) parameter.IR = PythonValueConverter.ToInt(ir, "ir");
            if (ip != null) parameter.IP = PythonValueConverter.ToInt(ip, "ip");
            if (ic != null) parameter.IC = PythonValueConverter.ToInt(ic, "ic");
            if (il != null) parameter.IL = PythonValueConverter.ToInt(il, "il");
            if (ig != null) parameter.IG = PythonValueConverter.ToInt(ig, "ig");
            // The argument is named is_value in error messages, matching the key that
            // StepControlParameterAPI.GetValues uses.
            if (isValue != null) parameter.IS = PythonValueConverter.ToInt(isValue, "is_value");
            if (ia != null) parameter.IA = PythonValueConverter.ToInt(ia, "ia");
            if (ij != null) parameter.IJ = PythonValueConverter.ToInt(ij, "ij");
            if (it != null) parameter.IT = PythonValueConverter.ToInt(it, "it");
            if (df != null) parameter.Df = PythonValueConverter.ToFiniteDouble(df, "df");
            if (dc != null) parameter.DC = PythonValueConverter.ToFiniteDouble(dc, "dc");
            if (db != null) parameter.DB = PythonValueConverter.ToFiniteDouble(db, "db");
            if (da != null) parameter.DA = PythonValueConverter.ToFiniteDouble(da, "da");
            if (ds != null) parameter.DS = PythonValueConverter.ToFiniteDouble(ds, "ds");
            if (dh != null) parameter.DH = PythonValueConverter.ToFiniteDouble(dh, "dh");
            if (dd != null) parameter.DD = PythonValueConverter.ToFiniteDouble(dd, "dd");
            if (wg != null) parameter.WG = PythonValueConverter.ToFiniteDouble(wg, "wg");
            return parameter;
        }

        public static StepControlParameter CreateFieldControl(object rna, object cna, object q0a, object qua, object rpa,
                                                              object ea, object cea, object rla)
        {
            FieldStepControlParameter parameter = new FieldStepControlParameter();
            // All eight field control values are converted as doubles, and each one is set only
            // when its argument is not None.
            if (rna != null) parameter.Rna = PythonValueConverter.ToFiniteDouble(rna, "rna");
            if (cna != null) parameter.Cna = PythonValueConverter.ToFiniteDouble(cna, "cna");
            if (q0a != null) parameter.Q0a = PythonValueConverter.ToFiniteDouble(q0a, "q0a");
            if (qua != null) parameter.Qua = PythonValueConverter.ToFiniteDouble(qua, "qua");
            if (rpa != null) parameter.Rpa = PythonValueConverter.ToFiniteDouble(rpa, "rpa");
            if (ea != null) parameter.Ea = PythonValueConverter.ToFiniteDouble(ea, "ea");
            if (cea != null) parameter.Cea = PythonValueConverter.ToFiniteDouble(cea, "cea");
            if (rla != null) parameter.Rla = PythonValueConverter.ToFiniteDouble(rla, "rla");
            return parameter;
        }

        public static StepControlParameter CreateContactControl(object delcon, object alea, object kscalemax, object itf2f)
        {
            ContactStepControlParameter parameter = new ContactStepControlParameter();
            if (delcon != null) parameter.Delcon = PythonValueConverter.ToFiniteDouble(delcon, "delcon");
            if (alea != null) parameter.Alea = PythonValueConverter.ToFiniteDouble(alea, "alea");
            // kscalemax and itf2f are integers, while delcon and alea are doubles.
            if (kscalemax != null) parameter.Kscalemax = PythonValueConverter.ToInt(kscalemax, "kscalemax");
            if (itf2f != null) parameter.Itf2f = PythonValueConverter.ToInt(itf2f, "itf2f");
            return parameter;
        }

        public static StepControlParameter CreateResetControl()
        {
            // Takes no arguments, since the reset control carries no values.
            return new ResetStepControlParameter();
        }

        // A value the damping type uses is set when given; one it does not use must be left out
        private static void SetUsed(bool used, string dampingType, object value, string argumentName, Action<double> set)
        {
            // There are four cases. Unused and None passes, and unused and given throws. Used and
            // None leaves the default, and used and given is converted and set. For example, with
            // type Viscous, viscous_damping_ratio 0.02 is set, while an alpha of 0.1 in the same
            // call throws.
            if (!used)
                RefuseUnused(dampingType, value, argumentName);
            else if (value != null)
                set(PythonValueConverter.ToFiniteDouble(value, argumentName));
        }

        private static void RefuseUnused(string dampingType, object value, string argumentName)
        {
            // Only null counts as absent, so a value of 0 or an empty list still throws.
            if (value != null)
                throw new PythonAPIException("The damping type " + dampingType + " does not use the argument '" +
                                             argumentName + "'.");
        }

        #endregion
    }
}
