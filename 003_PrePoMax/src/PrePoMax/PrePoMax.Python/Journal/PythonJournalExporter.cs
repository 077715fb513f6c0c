/*
 * Turns a list of recorded commands into one Python script. The commands are taken in order: when
 * a starting file is given, the script first opens it, and each command then goes to Emit, which
 * picks a writer call or a specialised emitter by the command's type. A NotSupportedException from
 * any of them becomes a refusal on the writer instead of ending the export. After the loop, a
 * header, an os import and, when the writer reports output into the work directory, an _output
 * helper are put before the writer's text, and the result is written to the file. The
 * PythonJournalWriter is the shared state throughout: command counts, removed and renamed names
 * per collection, and the refusals returned in the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;
using PrePoMax.Commands;

namespace PrePoMax.Python.Journal
{
    // Writes the command history as a Python journal: a script that, run with pmx, makes the same model again.
    public static class PythonJournalExporter
    {
        // Methods                                                                                                                  
        public static PythonJournalReport Export(List<Command> commands, string fileName, string openedFileName,
                                                 int numOfLegacySplitFaces, string workDirectory, FeModel model = null)
        {
            // The group of a compound part's mesh parts is named by its compound part, whose group gets a new id in the replay
            Dictionary<Guid, string> compoundPartGroupNames = model?.Geometry?.Parts?.Values.OfType<CompoundGeometryPart>()
                .Where(part => part.LinkedGroupId != Guid.Empty).ToDictionary(part => part.LinkedGroupId, part => part.Name);
            //
            PythonJournalWriter writer = new PythonJournalWriter();
            // These settings come from the caller unchanged and are set before any statement is
            // written. compoundPartGroupNames above is null when no model is given, because the ?.
            // chain stops there.
            writer.NumOfLegacySplitFaces = numOfLegacySplitFaces;
            writer.WorkDirectory = workDirectory;
            writer.SessionStartFileName = openedFileName;
            // The session starts from the file the history was opened with.
            if (!string.IsNullOrEmpty(openedFileName))
            {
                // Counted with CountSessionStartCommand, the same call the new model command uses,
                // not with CountEmittedCommand.
                writer.Statement(writer.Call("pmx", "open", writer.Path(openedFileName), "discard_changes=True"));
                writer.CountSessionStartCommand();
            }
            //
            for (int i = 0; i < commands.Count; i++)
            {
                // The command's index is given to the writer before its text is written. Only
                // NotSupportedException is caught. Any other exception ends the export before the
                // file is written.
                writer.BeginCommand(i);
                try
                {
                    // compoundPartGroupNames may be null here. Of the cases in Emit, only the tree
                    // layout case uses it.
                    Emit(writer, commands[i], compoundPartGroupNames);
                }
                catch (NotSupportedException ex)
                {
                    // The refusal keeps the exception's reason, and the loop goes on with the next
                    // command.
                    writer.Unsupported(commands[i], ex.Message);
                }
            }
            //
            StringBuilder journal = new StringBuilder();
            // "s" is the sortable date and time pattern, in local time with no zone.
            journal.AppendLine("# " + Globals.ProgramName + " journal, written " + DateTime.Now.ToString("s") + ".");
            journal.AppendLine("# Run it with pmx: it makes the model of the command history again.");
            journal.AppendLine("import os");
            // WritesToWorkDirectory is known only after every command has been emitted, so the
            // header is built after the loop and not before it.
            if (writer.WritesToWorkDirectory)
            {
                // A first run does not write over a file of the work directory it did not write itself.
                journal.AppendLine("_written = set()");
                journal.AppendLine("def _output(name):");
                journal.AppendLine("    path = os.path.join(pmx.work_directory, name)");
                // The helper raises only when all three hold: the file exists, the run is not a
                // rerun, and this run has not returned the path yet. A second _output call for the
                // same name in one run passes, because the first call added the path to _written.
                journal.AppendLine("    if os.path.exists(path) and not pmx.is_rerun and path not in _written:");
                journal.AppendLine("        raise FileExistsError('the journal does not write over ' + path)");
                journal.AppendLine("    _written.add(path)");
                journal.AppendLine("    return path");
            }
            journal.AppendLine();
            // The header and the _output definition come first, so they are defined before any
            // emitted statement can use them.
            journal.Append(writer.GetText());
            // UTF8Encoding(false) writes no byte-order mark. WriteAllText replaces any file
            // already at fileName.
            File.WriteAllText(fileName, journal.ToString(), new UTF8Encoding(false));
            //
            return new PythonJournalReport(fileName, writer.EmittedCommandCount, writer.Refusals);
        }
        // Writes one command; a command without a Python form throws NotSupportedException with the reason.
        private static void Emit(PythonJournalWriter writer, Command command, Dictionary<Guid, string> compoundPartGroupNames)
        {
            // A recorded script is written as it was run.
            if (command is CRunPythonScript script)
            {
                // The command's name goes in as a comment, and the source is written with only its
                // trailing whitespace removed. No RemoveNames or RenameName call is made for what
                // the script did.
                writer.Comment(command.Name);
                writer.Block(script.Source.TrimEnd());
                writer.CountEmittedCommand();
                return;
            }
            //
            switch (command)
            {
                // The model space and unit system go in as their enum names, in string literals.
                case CNewModel newModel:
                    writer.Statement(writer.Call("pmx", "new_model", writer.Value(newModel.ModelSpace.ToString()),
                                                 writer.Value(newModel.UnitSystemType.ToString()), "discard_changes=True"));
                    // The writer's record of removed names is cleared, because it refers to the
                    // model this call replaces.
                    writer.ForgetRemovedNames();
                    writer.CountSessionStartCommand();
                    return;
                case CImportFile importFile:
                    // Input files go through writer.Path. When OnlyMaterials is false, a null is
                    // passed in place of the keyword argument.
                    writer.Statement(writer.Call("pmx", "import_file", writer.Path(importFile.FileName),
                                                 importFile.OnlyMaterials ? "only_materials=True" : null));
                    writer.CountEmittedCommand();
                    return;
                case COpenResultFile openResultFile:
                    writer.Statement(writer.Call("pmx.results", "open", writer.Path(openResultFile.FileName)));
                    writer.CountEmittedCommand();
                    return;
                // Only CalculiX and Abaqus exports match this case. Any other export type falls
                // through the switch to the CAD emitter and is refused if that does not take it.
                case CExportModel export when export.ExportType == ModelExportTypeEnum.Calculix ||
                                              export.ExportType == ModelExportTypeEnum.Abaqus:
                    writer.Statement(writer.Call("pmx", export.ExportType == ModelExportTypeEnum.Calculix ?
                                                 "export_to_calculix" : "export_to_abaqus", writer.OutputPath(export.FileName)));
                    writer.CountEmittedCommand();
                    return;
                case CSetCurrentResults setCurrentResults:
                    // The current results are set by assigning a property, not by a call.
                    writer.Statement("pmx.results.current = " + PythonValueFormatter.Text(setCurrentResults.ResultName));
                    writer.CountEmittedCommand();
                    return;
                case CRemoveCurrentResults _:
                    writer.Statement(writer.Call("pmx.results", "remove_current"));
                    writer.CountEmittedCommand();
                    return;
                case CClearResults _:
                    writer.Statement(writer.Call("pmx.results", "clear"));
                    writer.CountEmittedCommand();
                    return;
                // C# takes the first case whose pattern and when clause match. The order of the
                // cases decides which branch handles a command.
                case CAddModelItem add:
                    EmitAdd(writer, add);
                    return;
                case CReplaceModelItem replace:
                    EmitReplace(writer, replace);
                    return;
                case CModelItemsAction action:
                    EmitAction(writer, action);
                    return;
                case CRenameModelItem rename:
                    // The step name, when present, sends the rename to the step's own collection.
                    // See GetCollection.
                    EmitRename(writer, GetCollection(rename.Collection, rename.StepName), rename.OldItemName,
                               rename.NewItemName);
                    return;
                case CMoveSteps moveSteps:
                    writer.Statement(writer.Call("pmx.model.steps", "move", PythonValueFormatter.List(moveSteps.StepNames),
                                                 writer.Value(moveSteps.TargetIndex)));
                    writer.CountEmittedCommand();
                    return;
                case CReplaceStepControls replaceStepControls:
                    // The step is indexed by its name as a string literal, and its controls are
                    // turned into arguments by PythonStepControlEmitter.
                    writer.Statement(writer.Call("pmx.model.steps[" + PythonValueFormatter.Text(replaceStepControls.StepName) + "]",
                                                 "set_controls",
                                                 PythonStepControlEmitter.GetParameters(replaceStepControls.StepControls)));
                    writer.CountEmittedCommand();
                    return;
                // Commands on the results view do not match this case, nor the parts action case
                // below. They reach the CAD emitter and, unless it takes them, are refused.
                case CReplacePartProperties replacePartProperties when replacePartProperties.View != ViewGeometryModelResults.Results:
                    // The geometry view acts on pmx.model.geometry.parts and the model view on
                    // pmx.model.parts.
                    PythonPartPropertiesEmitter.Emit(writer, replacePartProperties.View == ViewGeometryModelResults.Geometry ?
                                                     "pmx.model.geometry.parts" : "pmx.model.parts",
                                                     replacePartProperties.OldPartName, replacePartProperties.Properties, true);
                    return;
                case CPartsAction partsAction when partsAction.View != ViewGeometryModelResults.Results:
                    EmitPartsAction(writer, partsAction);
                    return;
                case CCreateMesh createMesh:
                    // Only the listed parts are meshed, in the order given.
                    writer.Statement(writer.Call("pmx.model.mesh", "generate", PythonValueFormatter.List(createMesh.PartNames)));
                    writer.CountEmittedCommand();
                    return;
                case CAddMeshSetupItem addMeshSetupItem:
                    PythonMeshSetupItemEmitter.Add(writer, addMeshSetupItem.MeshSetupItem);
                    return;
                case CReplaceMeshSetupItem replaceMeshSetupItem:
                    PythonMeshSetupItemEmitter.Replace(writer, replaceMeshSetupItem.OldMeshSetupItemName,
                                                       replaceMeshSetupItem.MeshSetupItem);
                    return;
                case CRemoveMeshSetupItems removeMeshSetupItems:
                    // Mesh setup items are removed, duplicated and renamed through the same
                    // generic calls as other items, on the collection named by
                    // PythonMeshSetupItemEmitter.
                    PythonModelItemEmitter.Remove(writer, PythonMeshSetupItemEmitter.Collection, removeMeshSetupItems.MeshSetupItemNames);
                    return;
                case CDuplicateMeshSetupItems duplicateMeshSetupItems:
                    PythonModelItemEmitter.Duplicate(writer, PythonMeshSetupItemEmitter.Collection,
                                                     duplicateMeshSetupItems.MeshSetupItemNames);
                    return;
                case CRenameMeshSetupItem renameMeshSetupItem:
                    EmitRename(writer, PythonMeshSetupItemEmitter.Collection, renameMeshSetupItem.OldMeshSetupItemName,
                               renameMeshSetupItem.NewName);
                    return;
                case CSetParameters setParameters:
                    PythonParameterEmitter.SetAll(writer, setParameters.Parameters);
                    return;
                case CAddJob addJob:
                    PythonJobEmitter.Add(writer, addJob.Job);
                    return;
                case CReplaceJob replaceJob:
                    PythonJobEmitter.Replace(writer, replaceJob.OldJobName, replaceJob.Job);
                    return;
                case CRemoveJobs removeJobs:
                    // Jobs live in pmx.jobs, not under pmx.model.
                    PythonModelItemEmitter.Remove(writer, "pmx.jobs", removeJobs.JobNames);
                    return;
                case CDuplicateJobs duplicateJobs:
                    PythonModelItemEmitter.Duplicate(writer, "pmx.jobs", duplicateJobs.JobNames);
                    return;
                case CRenameJob renameJob:
                    EmitRename(writer, "pmx.jobs", renameJob.OldJobName, renameJob.NewName);
                    return;
                case CSetTreeLayout setTreeLayout:
                    // The view and item type are turned into their Python forms by the gateways
                    // before the layout is emitted.
                    PythonTreeLayoutEmitter.Emit(writer, ControllerPythonViewGateway.ToView(setTreeLayout.View),
                                                 ControllerPythonModelGateway.GetTreeItemType(setTreeLayout.ItemType),
                                                 setTreeLayout.ParentName, setTreeLayout.Layout, compoundPartGroupNames);
                    writer.CountEmittedCommand();
                    return;
            }
            // A command no case above takes is offered to the CAD emitter. A true return means it
            // was written. Otherwise the generic refusal is thrown and recorded by Export.
            if (PythonCadEmitter.Emit(writer, command)) return;
            throw new NotSupportedException("the command has no Python form in the journal");
        }
        // The pmx collection of a command's collection name; the items of a step are reached through their step.
        private static string GetCollection(string collection, string stepName)
        {
            // boundary_conditions is shortened before the step lookup, so step and model
            // collections both use "bcs". Examples: ("boundary_conditions", "Step-1") goes to
            // PythonStepItemEmitter with "bcs". ("materials", null) gives "pmx.model.materials".
            // ("jobs", null) gives "pmx.jobs".
            if (collection == "boundary_conditions") collection = "bcs";
            if (stepName != null) return PythonStepItemEmitter.GetCollection(stepName, collection);
            // "jobs" maps to pmx.jobs only when no step name is given. With a step name, the step
            // emitter decides.
            if (collection == "jobs") return "pmx.jobs";
            return "pmx.model." + collection;
        }
        private static void EmitAdd(PythonJournalWriter writer, CAddModelItem command)
        {
            // Each item type has its own add emitter. Field outputs are handled here, with a null
            // old name meaning add.
            NamedClass item = command.Item;
            switch (item)
            {
                case Material material: PythonMaterialEmitter.Add(writer, material); return;
                case Section section: PythonSectionEmitter.Add(writer, section); return;
                // Only the add of a step carries the flag for copying boundary conditions and
                // loads.
                case Step step: PythonStepEmitter.Add(writer, step, command.CopyBoundaryConditionsAndLoads); return;
                // Boundary conditions and loads belong to a step, so the command's step name goes
                // with them.
                case BoundaryCondition condition: PythonBoundaryConditionEmitter.Add(writer, command.StepName, condition); return;
                case Load load: PythonLoadEmitter.Add(writer, command.StepName, load); return;
                case FieldOutput fieldOutput: EmitFieldOutput(writer, command.StepName, null, fieldOutput); return;
                case MaterialOrientation orientation: PythonMaterialOrientationEmitter.Add(writer, orientation); return;
                case EquationParameter parameter: PythonParameterEmitter.Add(writer, parameter); return;
                case FeReferencePoint referencePoint: PythonReferencePointEmitter.Add(writer, referencePoint); return;
                case CoordinateSystem coordinateSystem: PythonFieldEmitter.CoordinateSystem(writer, null, coordinateSystem); return;
                case Amplitude amplitude: PythonFieldEmitter.Amplitude(writer, null, amplitude); return;
                case Distribution distribution: PythonFieldEmitter.Distribution(writer, null, distribution); return;
                case InitialCondition condition: PythonFieldEmitter.InitialCondition(writer, null, condition); return;
                case AnalysisJob job: PythonJobEmitter.Add(writer, job); return;
            }
            // Any item type not listed is refused, and nothing is written for the command.
            throw new NotSupportedException("the " + item.GetType().Name + " items have no Python form in the journal");
        }
        private static void EmitReplace(PythonJournalWriter writer, CReplaceModelItem command)
        {
            NamedClass item = command.Item;
            // The old name identifies the item being replaced. The item may carry a new name.
            string oldName = command.OldItemName;
            switch (item)
            {
                case Material material: PythonMaterialEmitter.Replace(writer, oldName, material); return;
                case Section section: PythonSectionEmitter.Replace(writer, oldName, section); return;
                case Step step: PythonStepEmitter.Replace(writer, oldName, step); return;
                case BoundaryCondition condition:
                    PythonBoundaryConditionEmitter.Replace(writer, command.StepName, oldName, condition); return;
                case Load load: PythonLoadEmitter.Replace(writer, command.StepName, oldName, load); return;
                case FieldOutput fieldOutput: EmitFieldOutput(writer, command.StepName, oldName, fieldOutput); return;
                case MaterialOrientation orientation: PythonMaterialOrientationEmitter.Replace(writer, oldName, orientation); return;
                case EquationParameter parameter: PythonParameterEmitter.Replace(writer, oldName, parameter); return;
                case FeReferencePoint referencePoint: PythonReferencePointEmitter.Replace(writer, oldName, referencePoint); return;
                case CoordinateSystem coordinateSystem: PythonFieldEmitter.CoordinateSystem(writer, oldName, coordinateSystem); return;
                case Amplitude amplitude: PythonFieldEmitter.Amplitude(writer, oldName, amplitude); return;
                case Distribution distribution: PythonFieldEmitter.Distribution(writer, oldName, distribution); return;
                case InitialCondition condition: PythonFieldEmitter.InitialCondition(writer, oldName, condition); return;
                case AnalysisJob job: PythonJobEmitter.Replace(writer, oldName, job); return;
            }
            throw new NotSupportedException("the " + item.GetType().Name + " items have no Python form in the journal");
        }
        // The items of one step or outside the steps are acted on with one call per collection.
        private static void EmitAction(PythonJournalWriter writer, CModelItemsAction command)
        {
            string method;
            switch (command.Action)
            {
                case ModelItemsActionEnum.Remove: method = "remove"; break;
                case ModelItemsActionEnum.Duplicate: method = "duplicate"; break;
                case ModelItemsActionEnum.Activate: method = "activate"; break;
                case ModelItemsActionEnum.Deactivate: method = "deactivate"; break;
                // Any other action is refused before a statement is written.
                default: throw new NotSupportedException("the action " + command.Action + " has no Python form in the journal");
            }
            // Group the names by their collection, keeping the order
            Dictionary<string, List<string>> namesByCollection = new Dictionary<string, List<string>>();
            List<string> collections = new List<string>();
            for (int i = 0; i < command.ItemNames.Length; i++)
            {
                // With StepNames null, every item is outside the steps. Otherwise StepNames runs
                // parallel to ItemNames by index.
                string stepName = command.StepNames == null ? null : command.StepNames[i];
                string collection = GetCollection(command.Collection, stepName);
                if (!namesByCollection.ContainsKey(collection))
                {
                    namesByCollection.Add(collection, new List<string>());
                    // The collections list keeps the order of first appearance. Example: items [A,
                    // B, C] in steps [S1, S2, S1] give S1 → [A, C] and S2 → [B], written as two
                    // calls, S1 first.
                    collections.Add(collection);
                }
                namesByCollection[collection].Add(command.ItemNames[i]);
            }
            //
            foreach (string collection in collections)
            {
                string[] names = namesByCollection[collection].ToArray();
                writer.Statement(writer.Call(collection, method, PythonValueFormatter.List(names)));
                // Only a remove updates the writer's names. The copies made by a duplicate are not
                // recorded here.
                if (method == "remove") writer.RemoveNames(collection, names);
            }
            // One command is counted however many collection calls it wrote.
            writer.CountEmittedCommand();
        }
        private static void EmitPartsAction(PythonJournalWriter writer, CPartsAction command)
        {
            // The results view never gets here, because of the when clause in Emit.
            string collection = command.View == ViewGeometryModelResults.Geometry ? "pmx.model.geometry.parts" : "pmx.model.parts";
            string names = PythonValueFormatter.List(command.PartNames);
            switch (command.Action)
            {
                case PartsActionEnum.Hide: writer.Statement(writer.Call(collection, "hide", names)); break;
                case PartsActionEnum.Show: writer.Statement(writer.Call(collection, "show", names)); break;
                case PartsActionEnum.ResetColor: writer.Statement(writer.Call(collection, "reset_color", names)); break;
                case PartsActionEnum.SetColor:
                    writer.Statement(writer.Call(collection, "set_color", names, PythonValueFormatter.Channels(command.Color)));
                    break;
                case PartsActionEnum.SetTransparency:
                    // This check comes before the statement, so if it refuses by throwing, nothing
                    // of this command is written.
                    PythonPartPropertiesEmitter.RefuseAlphaBelowMinimum(command.Alpha, "the opacity of the parts", "set_opacity");
                    // The opacity is written as a whole number.
                    writer.Statement(writer.Call(collection, "set_opacity", names, writer.Value((int)command.Alpha)));
                    break;
                case PartsActionEnum.Remove:
                    writer.Statement(writer.Call(collection, "remove", names));
                    // The writer is told which part names the remove took out of this collection.
                    writer.RemoveNames(collection, command.PartNames);
                    break;
                // An unlisted parts action is refused, and nothing is counted.
                default: throw new NotSupportedException("the parts action " + command.Action + " has no Python form in the journal");
            }
            writer.CountEmittedCommand();
        }
        private static void EmitRename(PythonJournalWriter writer, string collection, string oldName, string newName)
        {
            writer.Statement(writer.Call(collection, "rename", PythonValueFormatter.Text(oldName),
                                         PythonValueFormatter.Text(newName)));
            // The writer records the new name after the rename statement has been written.
            writer.RenameName(collection, oldName, newName);
            // A rename is counted here, so its callers do not count it again.
            writer.CountEmittedCommand();
        }
        // A field output with its variables and the shared options
        private static void EmitFieldOutput(PythonJournalWriter writer, string stepName, string oldName, FieldOutput fieldOutput)
        {
            string type;
            string variables;
            // Only element outputs set output. For nodal and contact outputs it stays null and is
            // still added as an argument.
            string output = null;
            switch (fieldOutput)
            {
                case NodalFieldOutput nodal: type = "nodal"; variables = GetFlags(nodal.Variables); break;
                case ElementFieldOutput element:
                    type = "element";
                    variables = GetFlags(element.Variables);
                    // The element output setting is written as its enum name in a string literal.
                    output = "output=" + PythonValueFormatter.Text(element.Output.ToString());
                    break;
                case ContactFieldOutput contact: type = "contact"; variables = GetFlags(contact.Variables); break;
                default: throw new NotSupportedException("the " + fieldOutput.GetType().Name + " has no Python form in the journal");
            }
            //
            string collection = GetCollection("field_outputs", stepName);
            List<string> arguments = new List<string>();
            // A replace puts the old name before the new one. Example: replacing "FO-1" with an
            // element output named "FO-2" calls replace_element('FO-1', 'FO-2', [...], ...).
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(fieldOutput.Name));
            arguments.Add(variables);
            arguments.Add(output);
            arguments.Add("last_iterations=" + PythonValueFormatter.Format(fieldOutput.LastIterations));
            arguments.Add("contact_elements=" + PythonValueFormatter.Format(fieldOutput.ContactElements));
            arguments.Add("global_output=" + PythonValueFormatter.Format(fieldOutput.Global));
            // The method name joins the add_ or replace_ prefix with the type chosen above, such
            // as add_nodal.
            writer.Statement(writer.Call(collection, (oldName == null ? "add_" : "replace_") + type, arguments.ToArray()));
            // EmitState is called after the add or replace call, for the item that call makes.
            PythonModelItemEmitter.EmitState(writer, collection, fieldOutput);
            writer.CountEmittedCommand();
        }
        // The set flags of a flags enum as a list of their names
        private static string GetFlags(Enum flags)
        {
            // The ToString of a flags enum joins the set names with ", ", so a value with flags U
            // and S gives "U, S" and then the list ['U', 'S'].
            return PythonValueFormatter.List(flags.ToString().Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
