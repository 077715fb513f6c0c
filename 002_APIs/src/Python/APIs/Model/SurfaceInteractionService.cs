using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    /// <summary>
    /// Reads surface interactions from the model. Changes go through the model gateway, and each
    /// change first checks that a gateway was given.
    /// </summary>
    internal class SurfaceInteractionService
    {
        private readonly ModelResolver _modelResolver;
        private readonly IPythonModelGateway _modelGateway;

        public SurfaceInteractionService(ModelResolver modelResolver, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _modelGateway = modelGateway;
        }

        public string[] GetNames()
        {
            return _modelResolver.GetModel().SurfaceInteractions.Keys.ToArray();
        }

        public SurfaceInteraction GetSurfaceInteraction(string name)
        {
            // A null name reads as a missing interaction. ResolveSurfaceInteraction then reports
            // it as not existing.
            if (name == null)
                return null;
            SurfaceInteraction surfaceInteraction;
            return _modelResolver.GetModel().SurfaceInteractions.TryGetValue(name, out surfaceInteraction) ? surfaceInteraction : null;
        }

        public SurfaceInteraction ResolveSurfaceInteraction(string name)
        {
            SurfaceInteraction surfaceInteraction = GetSurfaceInteraction(name);
            if (surfaceInteraction == null)
                throw new PythonAPIException("The surface interaction '" + name + "' does not exist.");
            return surfaceInteraction;
        }

        /// <summary>
        /// Builds a surface interaction carrying the given properties, as the dialog does from its listed properties.
        /// The properties must hold a surface behavior, and a tied one also a friction, which gives the stick slope.
        /// </summary>
        public SurfaceInteraction Build(string name, object properties)
        {
            // The properties are applied before EnsureDefined, because it checks the property list
            // those properties make up.
            SurfaceInteraction surfaceInteraction = new SurfaceInteraction(name);
            ApplyProperties(surfaceInteraction, properties);
            EnsureDefined(surfaceInteraction);
            return surfaceInteraction;
        }

        public void Add(SurfaceInteraction surfaceInteraction)
        {
            EnsureCommandsAvailable();
            _modelGateway.AddSurfaceInteraction(surfaceInteraction);
        }

        /// <summary>
        /// Changes the given values of a surface interaction through command history. The rest are the ones it carries.
        /// </summary>
        public SurfaceInteraction Replace(string oldName, string name, object properties)
        {
            // The work is done on a deep copy. When a check below raises, the model item is left
            // unchanged. The change reaches the model only through the gateway.
            SurfaceInteraction interaction = ResolveSurfaceInteraction(oldName).DeepClone();
            // The old name is taken before any rename, so the gateway still finds the item it
            // replaces.
            string oldInteractionName = interaction.Name;
            if (name != null)
            {
                ValidateName(name, oldInteractionName);
                interaction.Name = name;
            }
            if (properties != null)
                ApplyProperties(interaction, properties);
            EnsureDefined(interaction);

            // The input is checked before command availability. Bad input is reported even in a
            // context without a gateway.
            EnsureCommandsAvailable();
            _modelGateway.ReplaceSurfaceInteraction(oldInteractionName, interaction);
            return interaction;
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateSurfaceInteractions(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveSurfaceInteractions(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// Refuses a name empty, dotted or ending in a digit, and a name an existing surface interaction holds, as the dialog does.
        /// A name the item keeps itself is allowed.
        /// </summary>
        public void ValidateName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            // Giving the item's own current name again is not refused as already existing.
            if ((allowedExistingName != null) && PythonNameComparer.AreSame(name, allowedExistingName))
                return;
            foreach (string otherName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, otherName))
                    throw new PythonAPIException("The surface interaction '" + name + "' already exists.");
            }
        }

        /// <summary>
        /// Replaces the surface interaction's properties with the detached copies of the given ones, which is what
        /// the surface interaction dialog does on OK.
        /// </summary>
        private static void ApplyProperties(SurfaceInteraction surfaceInteraction, object properties)
        {
            List<SurfaceInteractionPropertyAPI> propertyAPIs = PythonObjectListConverter.ToList<SurfaceInteractionPropertyAPI>(
                properties, "properties", "a surface interaction property created by pmx.create or read from a surface interaction, or a list of them");
            // An empty list is refused. The interaction would otherwise be left with no surface
            // behavior.
            if (propertyAPIs.Count == 0)
                throw new PythonAPIException("The argument 'properties' must contain at least one surface interaction property.");

            // The list is cleared before adding. On a duplicate, the interaction is left partly
            // filled, but it is always a new object or a deep copy, never the model's own.
            surfaceInteraction.Properties.Clear();
            HashSet<Type> addedTypes = new HashSet<Type>();
            foreach (SurfaceInteractionPropertyAPI propertyAPI in propertyAPIs)
            {
                // Each property is copied, so one property object can be passed to several
                // interactions without them sharing it.
                SurfaceInteractionProperty property = propertyAPI.GetPropertyCopy();
                // HashSet.Add returns false for a type already added. For example, two friction
                // properties raise here.
                if (!addedTypes.Add(property.GetType()))
                    throw new PythonAPIException("The argument 'properties' contains the " + SurfaceInteractionPropertyAPI.GetPropertyType(property) +
                                                 " property more than once; a surface interaction holds one property of each type.");
                surfaceInteraction.AddProperty(property);
            }
        }

        /// <summary>
        /// Refuses a surface interaction that is left without a surface behavior, or is tied without a friction, which
        /// are the only two states the dialog's OK button allows.
        /// </summary>
        private static void EnsureDefined(SurfaceInteraction surfaceInteraction)
        {
            SurfaceBehavior surfaceBehavior = null;
            Friction friction = null;
            foreach (SurfaceInteractionProperty property in surfaceInteraction.Properties)
            {
                if (property is SurfaceBehavior)
                    surfaceBehavior = (SurfaceBehavior)property;
                else if (property is Friction)
                    friction = (Friction)property;
            }
            if (surfaceBehavior == null)
                throw new PythonAPIException("Surface interaction must define a surface behavior. " +
                                             "Add a pmx.create.surface_behavior(...) to 'properties'.");
            // Friction is required only for a Tied pressure-overclosure. Its coefficient does not
            // matter; it has to be present only for the stick slope.
            if ((surfaceBehavior.PressureOverclosureType == PressureOverclosureEnum.Tied) && (friction == null))
                throw new PythonAPIException("A tied contact requires a stick slope definition using the " +
                                             "friction interaction model. The value of the friction coefficient is irrelevant for tied contact. " +
                                             "Add a pmx.create.friction(...) to 'properties'.");
        }

        private void EnsureCommandsAvailable()
        {
            // A null gateway marks a read-only context. Reads still work, but every change raises.
            if (_modelGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
    }
}
