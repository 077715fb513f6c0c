/*
 * Base of the property-grid views of geometry features. A derived view supplies its feature
 * through GetBase. The Parts row, like any selection shown through the static helpers, appears as
 * a count of selected items rather than the items themselves.
 */
using System;
using System.ComponentModel;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    [Serializable]
    public abstract class ViewGeometryFeature
    {
        // Variables                                                                                                                
        protected const string DirectionSelectionName = "DirectionSelection";
        protected DynamicCustomTypeDescriptor _dctd;


        // Properties                                                                                                               
        [Category("Region")]
        [OrderedDisplayName(0, 10, "Parts")]
        [Description("The parts that are split.")]
        [Id(1, 1)]
        public string PartSelection
        {
            // Reads the feature on every call, so the text follows the current part names; null
            // counts as none.
            get
            {
                string[] partNames = GetBase().PartNames;
                return CountToString(partNames == null ? 0 : partNames.Length, "part");
            }
            // Assigning has no effect; the row's text comes only from the feature.
            set { }
        }


        // Methods                                                                                                                  
        public abstract GeometryFeature GetBase();
        public virtual void UpdateVisibility()
        {
        }
        protected static string SelectionToString(int[] ids, string itemName)
        {
            return CountToString(ids == null ? 0 : ids.Length, itemName);
        }
        /// <summary>
        /// For example, 0 gives "Empty", 1 with "part" gives "1 part selected", and 3 gives "3
        /// parts selected".
        /// </summary>
        protected static string CountToString(int count, string itemName)
        {
            if (count == 0) return "Empty";
            return count + " " + itemName + (count == 1 ? "" : "s") + " selected";
        }
    }
}
