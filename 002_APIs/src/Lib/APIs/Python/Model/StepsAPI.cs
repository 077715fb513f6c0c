/*
 * Exposes the model's steps to Python scripts as a collection whose add_ and replace_ methods
 * build analysis steps from loose Python argument values. Each add_ method converts and checks the
 * name and creates the concrete step. It then lays the service's new-step defaults on the step and
 * applies its type-specific values and the seven shared values through StepFactory. Finally it
 * hands the step to StepService.Add and reads it back by name. Each replace_ method applies the
 * same values to the step that CloneForReplace returns and finishes in the private Replace helper,
 * which can also rename it. Listing, lookup, duplication, activation, removal and renaming come
 * from ModelItemsAPI through overrides that forward to the same StepService.
 */
namespace APIs.Python.Model;

using System;

using APIs;
using APIs.Python;
using CaeModel;

/// <summary>
/// A collection of the steps of the model. Python: <c>pmx.steps</c>.
/// </summary>
public class StepsAPI : ModelItemsAPI<Step, StepAPI>
{
    /// <summary>
    /// The service every method here goes through for name checks, new-step defaults, cloning,
    /// validation and the model changes themselves. It is set once in the constructor and shared by
    /// all calls.
    /// </summary>
    private readonly StepService _service;
    /// <summary>
    /// This class never reads it; it is only passed on to each StepAPI wrapper built in
    /// CreateItemAPI.
    /// </summary>
    private readonly StepContentServices _contentServices;

    /// <summary>
    /// Internal, so only code in this assembly can create the collection. The "step" text is handed
    /// to the ModelItemsAPI base unchanged.
    /// </summary>
    internal StepsAPI(StepService service, StepContentServices contentServices) : base("step")
    {
        _service = service;
        _contentServices = contentServices;
    }

    [PythonAPI("Adds a static step using command history. A new step has the incrementation type Default, which uses no time values: time_period, initial_time_increment and max_increments take incrementation_type Automatic or Direct, and min_time_increment and max_time_increment Automatic, as the dialog shows them; a value the type the call ends with does not use is refused, and get_value and max_increments read it as None. It uses every other shared argument. The time period and the increments are positive, and neither the initial increment nor, under Automatic, the minimum one may exceed the time period; on a replace this holds for the values the step keeps as well, and a shorter period shortens a minimum increment the type does not use, as the dialog does. An initial increment above the maximum one is kept as given, as the dialog does. max_increments is at least 1 and output_frequency at least 0, or float('nan') to leave it unset; the step property reads an unset one as None. copy_bcs_and_loads copies the boundary conditions, loads and defined fields of the last step that the new step supports and leaves out the others, as the dialog does.",
        Arguments = "name: str, time_period: float = None, initial_time_increment: float = None, min_time_increment: float = None, max_time_increment: float = None, nlgeom: bool = None, max_increments: int = None, incrementation_type: str = None, solver_type: str = None, output_frequency: int = None, perturbation: bool = None, run_analysis: bool = None, copy_bcs_and_loads: bool = None",
        Returns = "Step",
        Example = "pmx.model.steps.add_static('Step-1', time_period=1.0, incrementation_type='Automatic')")]
    public StepAPI add_static(
        object name,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        // The required name is converted with false, while the optional name of each replace_
        // method is converted with true and then tested for null in Replace.
        string text = PythonValueConverter.ToText(name, "name", false);
        // The name is checked before any step object is built. Null stands where Replace passes
        // the name of the step being replaced, and every add_ method passes null here.
        _service.ValidateName(text, null);

        StaticStep step = new StaticStep(text);
        // The defaults go on right after construction, so every later Apply call works on a step
        // that already carries them.
        _service.ApplyNewStepDefaults(step);
        // ApplyStatic applies the shared values first and then the four time values, with replace
        // set to false because the step is new. Slip wear, modal dynamics, dynamic, heat transfer
        // and both temperature displacement steps go through this same path.
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        // The step reaches the model only here, after every value has been applied.
        // copy_bcs_and_loads is forwarded to the service as the raw Python object.
        _service.Add(step, copy_bcs_and_loads);
        // Returns the step read back through the inherited indexer under the validated name, not a
        // wrapper built here from the local object.
        return this[text];
    }

    [PythonAPI("Replaces an existing static step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_static without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_static(
        object old_name,
        object name = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        // Both names are converted before the existing step is looked up. old_name is required,
        // while name is converted with true and may be left out.
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        // When name is left out, Replace skips the rename and the step keeps the name it already
        // carries.
        string text = PythonValueConverter.ToText(name, "name", true);

        // The kind text matches the method's suffix, as it does in every replace_ method. All
        // later values go onto the object returned here, which reaches the model only through
        // Replace.
        StaticStep step = _service.CloneForReplace<StaticStep>(oldName, "static");
        // Here the replace flag is true, where add_static passes false, so ApplyStaticValues is
        // told it is working on an existing step rather than a new one.
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        // Replace validates and applies an optional new name, then swaps the step in under
        // oldName.
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a slip wear step using command history. It takes the arguments of add_static.",
        Arguments = "name: str, and the arguments of add_static",
        Returns = "Step")]
    public StepAPI add_slip_wear(
        object name,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // A slip wear step is built exactly like a static step, so its time values and shared
        // values go through the same ApplyStatic call.
        SlipWearStep step = new SlipWearStep(text);
        _service.ApplyNewStepDefaults(step);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        // As in add_static, the step is added only once its values are complete.
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing slip wear step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_slip_wear without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_slip_wear(
        object old_name,
        object name = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // The slip_wear kind text makes CloneForReplace look for a step of this kind. The values
        // that follow are applied with replace set to true.
        SlipWearStep step = _service.CloneForReplace<SlipWearStep>(oldName, "slip_wear");
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a boundary displacement step using command history. It follows a slip wear step. The step is not written to the solver input, which takes only its boundary conditions, so it uses none of the shared arguments: max_increments is refused and reads None, and every other one is accepted only as the value the step carries.",
        Arguments = "name: str, nlgeom: bool = None, max_increments: int = None, incrementation_type: str = None, solver_type: str = None, output_frequency: int = None, perturbation: bool = None, run_analysis: bool = None, copy_bcs_and_loads: bool = None",
        Returns = "Step")]
    public StepAPI add_boundary_displacement(
        object name,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // This step gets no type-specific values and takes no time arguments, so only the shared
        // values are applied after the defaults.
        BoundaryDisplacementStep step = new BoundaryDisplacementStep(text);
        _service.ApplyNewStepDefaults(step);
        // ApplyCommonValues is called directly because there are no time values for ApplyStatic to
        // apply.
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing boundary displacement step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_boundary_displacement without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_boundary_displacement(
        object old_name,
        object name = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // CloneForReplace is asked for a boundary_displacement step, and only the shared values
        // are applied to the step it returns.
        BoundaryDisplacementStep step =
            _service.CloneForReplace<BoundaryDisplacementStep>(oldName, "boundary_displacement");
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a frequency step using command history. number_of_frequencies is at least 1, the frequency limits are not negative and the lower one is below the upper one, unless the upper one is 0, which means no upper limit. float('nan') leaves a limit unset, which is how a replace clears one, and get_value reads an unset limit as None. The cyclic symmetry modes are not negative, the minimum not above the maximum; on a replace this holds for the values the step keeps as well. float('nan') leaves a mode unset, and get_value reads an unset mode as None. With an active cyclic symmetry the modes are checked against its number of sectors, as the dialog does. Of the shared arguments it uses nlgeom, solver_type, output_frequency, perturbation and run_analysis: max_increments is refused and reads None, and incrementation_type is accepted only as Default, as the dialog keeps it.",
        Arguments = "name: str, number_of_frequencies: int = None, lower_frequency: float = None, upper_frequency: float = None, storage: bool = None, cyclic_symmetry_mode_min: int = None, cyclic_symmetry_mode_max: int = None, and the shared step arguments",
        Returns = "Step",
        Example = "pmx.model.steps.add_frequency('Step-2', number_of_frequencies=20)")]
    public StepAPI add_frequency(
        object name,
        object number_of_frequencies = null,
        object lower_frequency = null,
        object upper_frequency = null,
        object storage = null,
        object cyclic_symmetry_mode_min = null,
        object cyclic_symmetry_mode_max = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        // add_frequency has the same name handling as add_static: the name is converted, then
        // checked with no old name.
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        FrequencyStep step = new FrequencyStep(text);
        _service.ApplyNewStepDefaults(step);
        // Here the frequency values are applied before the shared ones, the reverse of the order
        // inside ApplyStatic, which applies the shared values first.
        StepFactory.ApplyFrequencyValues(step, number_of_frequencies, lower_frequency, upper_frequency, storage,
            cyclic_symmetry_mode_min, cyclic_symmetry_mode_max);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        // The cyclic symmetry check runs after every value is on the step and before Add. It
        // therefore sees the final minimum and maximum modes, whether given or left at their
        // defaults.
        _service.EnsureCyclicSymmetryModesValid(step);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing frequency step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_frequency without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_frequency(
        object old_name,
        object name = null,
        object number_of_frequencies = null,
        object lower_frequency = null,
        object upper_frequency = null,
        object storage = null,
        object cyclic_symmetry_mode_min = null,
        object cyclic_symmetry_mode_max = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // The frequency values given in this call are applied on top of the values the cloned step
        // already holds.
        FrequencyStep step = _service.CloneForReplace<FrequencyStep>(oldName, "frequency");
        StepFactory.ApplyFrequencyValues(step, number_of_frequencies, lower_frequency, upper_frequency, storage,
            cyclic_symmetry_mode_min, cyclic_symmetry_mode_max);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        // The same check runs on the replaced copy before Replace, so modes kept from the old step
        // are checked together with those given now.
        _service.EnsureCyclicSymmetryModesValid(step);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a complex frequency step using command history. It follows a frequency step. number_of_frequencies is at least 1. Of the shared arguments it uses nlgeom, output_frequency, perturbation and run_analysis: max_increments is refused and reads None, incrementation_type is accepted only as Default, and solver_type, which the solver input of this step does not carry, only as the value the step carries.",
        Arguments = "name: str, number_of_frequencies: int = None, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_complex_frequency(
        object name,
        object number_of_frequencies = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The complex frequency step takes a single type-specific value, number_of_frequencies,
        // and no time values.
        ComplexFrequencyStep step = new ComplexFrequencyStep(text);
        _service.ApplyNewStepDefaults(step);
        // Its own value is applied before the shared ones, following the pattern of the frequency
        // step.
        StepFactory.ApplyComplexFrequencyValues(step, number_of_frequencies);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        // No cyclic symmetry check runs here; only add_frequency and replace_frequency call it.
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing complex frequency step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_complex_frequency without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_complex_frequency(
        object old_name,
        object name = null,
        object number_of_frequencies = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // The complex_frequency kind text selects the step to clone. Number_of_frequencies is then
        // applied and the shared values after it.
        ComplexFrequencyStep step = _service.CloneForReplace<ComplexFrequencyStep>(oldName, "complex_frequency");
        StepFactory.ApplyComplexFrequencyValues(step, number_of_frequencies);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a buckle step using command history. number_of_buckling_factors is at least 1 and accuracy finite and positive. Of the shared arguments it uses nlgeom, solver_type, output_frequency, perturbation and run_analysis: max_increments is refused and reads None, and incrementation_type is accepted only as Default, as the dialog keeps it.",
        Arguments = "name: str, number_of_buckling_factors: int = None, accuracy: float = None, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_buckle(
        object name,
        object number_of_buckling_factors = null,
        object accuracy = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The buckle step gets its two type-specific values before the shared values, and it takes
        // no time arguments.
        BuckleStep step = new BuckleStep(text);
        _service.ApplyNewStepDefaults(step);
        // ApplyBuckleValues receives number_of_buckling_factors and accuracy as the raw Python
        // objects given to this method.
        StepFactory.ApplyBuckleValues(step, number_of_buckling_factors, accuracy);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing buckle step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_buckle without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_buckle(
        object old_name,
        object name = null,
        object number_of_buckling_factors = null,
        object accuracy = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // The buckle values are applied to the cloned step before the shared values, in the same
        // order as add_buckle.
        BuckleStep step = _service.CloneForReplace<BuckleStep>(oldName, "buckle");
        StepFactory.ApplyBuckleValues(step, number_of_buckling_factors, accuracy);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a modal dynamics step using command history. The modal damping is created by pmx.create.modal_damping, and relative_error is between 0 and 1. The step uses its initial increment always, time_period unless it is a steady state step, relative_error only then, and no min_time_increment or max_time_increment; a value it does not use is refused, and get_value reads it as None. A steady state step raises the time period it does not use to the initial increment, so the initial increment is kept as given. The step always has the incrementation type Automatic, as the dialog keeps it, so incrementation_type is accepted only as Automatic and max_increments is always used; it uses every other shared argument.",
        Arguments = "name: str, steady_state: bool = None, relative_error: float = None, modal_damping: ModalDamping = None, the arguments of add_static, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_modal_dynamics(
        object name,
        object steady_state = null,
        object relative_error = null,
        object modal_damping = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The modal dynamics step combines its own values with the full ApplyStatic path, so it
        // takes both modal and time arguments.
        ModalDynamicsStep step = new ModalDynamicsStep(text);
        _service.ApplyNewStepDefaults(step);
        // The modal values are applied first, so steady_state is already set on the step when
        // ApplyStatic applies the time values after it.
        StepFactory.ApplyModalDynamicsValues(step, steady_state, relative_error, modal_damping);
        // replace is false because the step is new. The time values and the shared values go
        // through ApplyStatic as in add_static.
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing modal dynamics step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_modal_dynamics without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_modal_dynamics(
        object old_name,
        object name = null,
        object steady_state = null,
        object relative_error = null,
        object modal_damping = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        ModalDynamicsStep step = _service.CloneForReplace<ModalDynamicsStep>(oldName, "modal_dynamics");
        // The order matches add_modal_dynamics: the modal values first, then ApplyStatic with
        // replace set to true.
        StepFactory.ApplyModalDynamicsValues(step, steady_state, relative_error, modal_damping);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a steady state dynamics step using command history. The modal damping is created by pmx.create.modal_damping. The frequencies and the times are finite, the lower frequency does not exceed the upper one and the lower time not the upper one, also on a replace with the value the step keeps, number_of_data_points is at least 2, bias at least 1 and number_of_fourier_terms at least 1. number_of_fourier_terms, time_lower and time_upper are used only for nonharmonic loading, harmonic=False, as the dialog shows them; a harmonic step refuses them and get_value reads them as None. Of the shared arguments it uses nlgeom, solver_type, output_frequency, perturbation and run_analysis: max_increments is refused and reads None, and incrementation_type is accepted only as Default, as the dialog keeps it.",
        Arguments = "name: str, harmonic: bool = None, lower_frequency: float = None, upper_frequency: float = None, number_of_data_points: int = None, bias: float = None, number_of_fourier_terms: int = None, time_lower: float = None, time_upper: float = None, modal_damping: ModalDamping = None, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_steady_state_dynamics(
        object name,
        object harmonic = null,
        object lower_frequency = null,
        object upper_frequency = null,
        object number_of_data_points = null,
        object bias = null,
        object number_of_fourier_terms = null,
        object time_lower = null,
        object time_upper = null,
        object modal_damping = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The steady state dynamics step takes frequency, data point and time range values but no
        // time period arguments, so ApplyStatic is not used.
        SteadyStateDynamicsStep step = new SteadyStateDynamicsStep(text);
        _service.ApplyNewStepDefaults(step);
        // All nine type-specific raw values are passed in one call, harmonic among them, so that
        // call has the harmonic flag and the time range together.
        StepFactory.ApplySteadyStateDynamicsValues(step, harmonic, lower_frequency, upper_frequency,
            number_of_data_points, bias, number_of_fourier_terms, time_lower, time_upper, modal_damping);
        // The shared values come after the type-specific ones, as in the frequency and buckle
        // steps.
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing steady state dynamics step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_steady_state_dynamics without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_steady_state_dynamics(
        object old_name,
        object name = null,
        object harmonic = null,
        object lower_frequency = null,
        object upper_frequency = null,
        object number_of_data_points = null,
        object bias = null,
        object number_of_fourier_terms = null,
        object time_lower = null,
        object time_upper = null,
        object modal_damping = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        SteadyStateDynamicsStep step =
            _service.CloneForReplace<SteadyStateDynamicsStep>(oldName, "steady_state_dynamics");
        // The replace path applies the same nine values to the clone, on top of the values it
        // already holds, before the shared values.
        StepFactory.ApplySteadyStateDynamicsValues(step, harmonic, lower_frequency, upper_frequency,
            number_of_data_points, bias, number_of_fourier_terms, time_lower, time_upper, modal_damping);
        StepFactory.ApplyCommonValues(step,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis));
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a dynamic step using command history. The damping is created by pmx.create.damping, and alpha is between -1/3 and 0. It takes the arguments of add_static and uses them, and the shared ones, as add_static does.",
        Arguments = "name: str, alpha: float = None, solution_procedure: str = None, relative_to_absolute: bool = None, damping: Damping = None, the arguments of add_static, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_dynamic(
        object name,
        object alpha = null,
        object solution_procedure = null,
        object relative_to_absolute = null,
        object damping = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The dynamic step adds its four type-specific values to everything add_static takes.
        DynamicStep step = new DynamicStep(text);
        _service.ApplyNewStepDefaults(step);
        // The dynamic values, including the damping object, are applied before ApplyStatic handles
        // the time values and the shared values.
        StepFactory.ApplyDynamicValues(step, alpha, solution_procedure, relative_to_absolute, damping);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing dynamic step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_dynamic without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_dynamic(
        object old_name,
        object name = null,
        object alpha = null,
        object solution_procedure = null,
        object relative_to_absolute = null,
        object damping = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        DynamicStep step = _service.CloneForReplace<DynamicStep>(oldName, "dynamic");
        // Applied to the cloned step in the same order as add_dynamic, with replace set to true
        // for the time values.
        StepFactory.ApplyDynamicValues(step, alpha, solution_procedure, relative_to_absolute, damping);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a heat transfer step using command history. It uses the arguments of add_static as add_static does, and every shared argument but nlgeom, which its dialog does not show and which is accepted only as False or the value the step carries.",
        Arguments = "name: str, steady_state: bool = None, deltmx: float = None (positive; float('inf'), the default, does not limit the temperature change), the arguments of add_static, and the shared step arguments",
        Returns = "Step")]
    public StepAPI add_heat_transfer(
        object name,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The heat transfer step applies steady_state and deltmx before the add_static path.
        HeatTransferStep step = new HeatTransferStep(text);
        _service.ApplyNewStepDefaults(step);
        // ApplyHeatTransferValues runs before ApplyStatic, so steady_state and deltmx are already
        // on the step when the time values and the shared values are applied.
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing heat transfer step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_heat_transfer without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_heat_transfer(
        object old_name,
        object name = null,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // heat_transfer is the kind asked of CloneForReplace. The same two calls follow as in
        // add_heat_transfer, with replace set to true.
        HeatTransferStep step = _service.CloneForReplace<HeatTransferStep>(oldName, "heat_transfer");
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds an uncoupled temperature displacement step using command history. It takes the arguments of add_heat_transfer, and uses nlgeom as well.",
        Arguments = "name: str, and the arguments of add_heat_transfer",
        Returns = "Step")]
    public StepAPI add_uncoupled_temp_disp(
        object name,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The uncoupled step reuses ApplyHeatTransferValues and ApplyStatic in the same order as
        // the heat transfer step.
        UncoupledTempDispStep step = new UncoupledTempDispStep(text);
        _service.ApplyNewStepDefaults(step);
        // The same method that fills a HeatTransferStep receives this step type as well.
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing uncoupled temperature displacement step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_uncoupled_temp_disp without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_uncoupled_temp_disp(
        object old_name,
        object name = null,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        UncoupledTempDispStep step =
            _service.CloneForReplace<UncoupledTempDispStep>(oldName, "uncoupled_temp_disp");
        // The uncoupled_temp_disp clone gets its heat transfer values first, then the time values
        // and shared values with replace set to true.
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Adds a coupled temperature displacement step using command history. It takes the arguments of add_heat_transfer, and uses nlgeom as well.",
        Arguments = "name: str, and the arguments of add_heat_transfer",
        Returns = "Step")]
    public StepAPI add_coupled_temp_disp(
        object name,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null,
        object copy_bcs_and_loads = null)
    {
        string text = PythonValueConverter.ToText(name, "name", false);
        _service.ValidateName(text, null);

        // The coupled step follows the uncoupled one call for call; only the concrete type
        // differs.
        CoupledTempDispStep step = new CoupledTempDispStep(text);
        _service.ApplyNewStepDefaults(step);
        // Steady_state and deltmx are applied here, before the time values and shared values in
        // ApplyStatic.
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), false);
        _service.Add(step, copy_bcs_and_loads);
        return this[text];
    }

    [PythonAPI("Replaces an existing coupled temperature displacement step using command history.",
        Arguments = "old_name: str, name: str = None, and the arguments of add_coupled_temp_disp without copy_bcs_and_loads",
        Returns = "Step")]
    public StepAPI replace_coupled_temp_disp(
        object old_name,
        object name = null,
        object steady_state = null,
        object deltmx = null,
        object time_period = null,
        object initial_time_increment = null,
        object min_time_increment = null,
        object max_time_increment = null,
        object nlgeom = null,
        object max_increments = null,
        object incrementation_type = null,
        object solver_type = null,
        object output_frequency = null,
        object perturbation = null,
        object run_analysis = null)
    {
        string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
        string text = PythonValueConverter.ToText(name, "name", true);

        // The coupled_temp_disp kind text selects the clone, and the values follow in the same
        // order as add_coupled_temp_disp.
        CoupledTempDispStep step = _service.CloneForReplace<CoupledTempDispStep>(oldName, "coupled_temp_disp");
        StepFactory.ApplyHeatTransferValues(step, steady_state, deltmx);
        ApplyStatic(step, time_period, initial_time_increment, min_time_increment, max_time_increment,
            Common(nlgeom, max_increments, incrementation_type, solver_type, output_frequency, perturbation,
                run_analysis), true);
        return Replace(oldName, text, step);
    }

    [PythonAPI("Moves the named steps to the requested position using command history. The target index is zero based and is evaluated after the moved steps have been removed. A step named twice is refused.",
        Arguments = "names: list[str] or str, target_index: int",
        Returns = "None",
        Example = "pmx.model.steps.move(['Step-2'], 0)")]
    public void move(object names, object target_index)
    {
        // The target is converted to an int before the names are resolved, so both arguments are
        // converted before the service moves anything.
        int target = PythonValueConverter.ToInt(target_index, "target_index");
        // ResolveNames, inherited from the base class, turns the names argument into a name array.
        // All further rules, including refusing a duplicate name, are left to StepService.Move.
        _service.Move(ResolveNames(names, "names"), target);
    }

    protected override string[] GetItemNames()
    {
        // The base class lists the collection through this override, and ToString uses it for the
        // count.
        return _service.GetNames();
    }

    protected override Step GetItem(string name)
    {
        // A single step is looked up by name through the service.
        return _service.GetStep(name);
    }

    protected override StepAPI CreateItemAPI(string name)
    {
        // The wrapper gets the name the service resolves, read from the step's own Name, not the
        // raw name passed in. It also gets both services, which is the only place _contentServices
        // is used.
        return new StepAPI(_service.ResolveStep(name).Name, _service, _contentServices);
    }

    protected override void DuplicateItems(string[] names)
    {
        // Duplication is forwarded by name, so the service works out the copies' names and their
        // placement.
        _service.Duplicate(names);
    }

    protected override void SetItemsActive(Step[] items, bool active)
    {
        // Activation gets the step objects the base class has already looked up, unlike removal
        // and duplication, which get names.
        _service.SetActive(items, active);
    }

    protected override void RemoveItems(string[] names)
    {
        // Removal is forwarded with the names as the base class supplies them.
        _service.Remove(names);
    }

    protected override void RenameItem(Step item, string newName)
    {
        // Renaming from the base class goes to the service, unlike the rename inside replace_
        // methods, which sets step.Name on the clone.
        _service.Rename(item, newName);
    }

    public override string ToString()
    {
        // The names are fetched once, so the count and the list in the text come from the same
        // array.
        string[] names = GetItemNames();
        // For example, two steps give "Steps(count=2, names=" followed by the StringListAPI text
        // of both names and ")".
        return "Steps(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
    }

    /// <summary>
    /// Packs the seven shared arguments into one StepCommonValues, keeping the argument order of
    /// the Python signatures.
    /// </summary>
    private static StepCommonValues Common(object nlgeom, object maxIncrements, object incrementationType,
        object solverType, object outputFrequency, object perturbation, object runAnalysis)
    {
        // The raw Python objects are passed through unchanged; this helper converts and checks
        // nothing itself.
        return new StepCommonValues(nlgeom, maxIncrements, incrementationType, solverType, outputFrequency,
            perturbation, runAnalysis);
    }

    /// <summary>
    /// Every step type with time values reaches the StepFactory time rules through this helper.
    /// replace is false from each add_ method and true from each replace_ method.
    /// </summary>
    private static void ApplyStatic(StaticStep step, object timePeriod, object initialTimeIncrement,
        object minTimeIncrement, object maxTimeIncrement, StepCommonValues common, bool replace)
    {
        // The shared values, incrementation_type among them, are applied before the time values.
        // ApplyStaticValues therefore sees the incrementation type this call ends with.
        StepFactory.ApplyCommonValues(step, common);
        // The replace flag is passed through unchanged, and this helper neither reads nor alters
        // it.
        StepFactory.ApplyStaticValues(step, timePeriod, initialTimeIncrement, minTimeIncrement, maxTimeIncrement,
            replace);
    }

    /// <summary>
    /// Shared by every replace_ method to finish a replacement once all values are on the cloned
    /// step.
    /// </summary>
    private StepAPI Replace(string oldName, string name, Step step)
    {
        // A null name keeps whatever name the step already carries, so only its values change.
        if (name != null)
        {
            // The new name is checked with the old name passed alongside, before step.Name is
            // changed.
            _service.ValidateName(name, oldName);
            step.Name = name;
        }

        // The service receives the old name, to find the step being replaced, and the finished
        // step, whose name may now differ from it.
        _service.Replace(oldName, step);
        // Looks the result up by step.Name, which is the new name when one was given and otherwise
        // the name the step kept.
        return this[step.Name];
    }
}
