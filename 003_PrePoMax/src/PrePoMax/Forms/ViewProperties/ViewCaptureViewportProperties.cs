/*
 * Presents a CaptureViewportProperties object in a property grid. Each public property reads from
 * and writes to the wrapped object, and its attributes give the grid category, position, label and
 * help text. The constructor installs a dynamic type descriptor, shows the four boolean settings
 * as Yes/No and sets the first visibility. Folder, FileName and AutoIncrement are browsable only
 * while SaveToFile is true. The SaveToFile setter re-applies this rule on every change, so the
 * grid rows follow the toggle. GetBase returns the wrapped instance itself, so grid edits are
 * already present in it.
 */
using DynamicTypeDescriptor;
using System;
using System.ComponentModel;
using System.Linq;
using CaeGlobals;

namespace PrePoMax.Forms
{
    [Serializable]
    public class ViewCaptureViewportProperties
    {
        /// <summary>
        /// The constructor stores the reference it is given. Every setter therefore writes into the
        /// caller's object.
        /// </summary>
        private CaptureViewportProperties _properties;

        /// <summary>
        /// The descriptor installed for this instance lets the constructor relabel the boolean
        /// settings and lets UpdateVisibility hide or show rows at run time.
        /// </summary>
        private DynamicCustomTypeDescriptor _dctd;


        [Category("Output")]
        [OrderedDisplayName(0, 10, "Save to file")]
        [Description("Select yes to save the picture to a file in the selected folder.")]
        [Id(1, 1)]
        public bool SaveToFile
        {
            get { return _properties.SaveToFile; }
            set
            {
                _properties.SaveToFile = value;

                // Folder, FileName and AutoIncrement are browsable only while SaveToFile is true,
                // so visibility is recomputed after each assignment.
                UpdateVisibility();
            }
        }
        [Category("Output")]
        [OrderedDisplayName(1, 10, "Folder")]
        [Description("Select the folder to capture the viewport into.")]
        [Editor(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Id(2, 1)]
        public string Folder
        {
            get { return _properties.Folder; }
            set { _properties.Folder = value; }
        }
        [Category("Output")]
        [OrderedDisplayName(2, 10, "Name")]
        [Description("Set the name of the picture. The .png extension is added to it.")]
        [Id(3, 1)]
        public string FileName
        {
            get { return _properties.FileName; }
            set { _properties.FileName = value; }
        }
        [Category("Output")]
        [OrderedDisplayName(3, 10, "Auto increment")]
        [Description("Select yes to add the first number the folder does not hold yet to the name, so that a run of captures replaces none of the pictures taken before it. Select no to write the name as it is, which replaces the file when it already exists.")]
        [Id(4, 1)]
        public bool AutoIncrement
        {
            get { return _properties.AutoIncrement; }
            set { _properties.AutoIncrement = value; }
        }
        [Category("Output")]
        [OrderedDisplayName(4, 10, "Copy to clipboard")]
        [Description("Select yes to copy the picture to the clipboard, so that it can be pasted straight into a document. A transparent background is kept by the applications that read PNG pictures from the clipboard and is white in the ones that do not.")]
        [Id(5, 1)]
        public bool CopyToClipboard
        {
            get { return _properties.CopyToClipboard; }
            set { _properties.CopyToClipboard = value; }
        }


        [Category("Picture")]
        [OrderedDisplayName(0, 10, "Transparent background")]
        [Description("Select yes to leave the viewport background out of the picture, so that it can be put on a page of any color. The model, the legend and the labels keep their own colors.")]
        [Id(1, 2)]
        public bool TransparentBackground
        {
            get { return _properties.TransparentBackground; }
            set { _properties.TransparentBackground = value; }
        }
        [Category("Picture")]
        [OrderedDisplayName(1, 10, "Magnification")]
        [Description("Set how many times larger than the viewport the picture is rendered, for a picture that is going to be printed. Only the model is drawn larger: the legend, the scale bar and the triad keep the size they have on screen.")]
        [TypeConverter(typeof(CaeGlobals.StringIntegerConverter))]
        [Id(2, 2)]
        public int Magnification
        {
            get { return _properties.Magnification; }
            set { _properties.Magnification = value; }
        }


        // Constructors                                                                                                             
        public ViewCaptureViewportProperties(CaptureViewportProperties properties)
        {
            _properties = properties;

            // The descriptor must be installed before the rename and visibility calls below,
            // because each of them goes through _dctd.
            _dctd = ProviderInstaller.Install(this);
            // Only the bool properties are relabelled. Magnification is an int and Folder and
            // FileName are strings.
            _dctd.RenameBooleanPropertyToYesNo(nameof(SaveToFile));
            _dctd.RenameBooleanPropertyToYesNo(nameof(AutoIncrement));
            _dctd.RenameBooleanPropertyToYesNo(nameof(CopyToClipboard));
            _dctd.RenameBooleanPropertyToYesNo(nameof(TransparentBackground));

            // Visibility starts from the incoming settings. For example, defaults with SaveToFile
            // false open with Folder, Name and Auto increment hidden.
            UpdateVisibility();
        }


        /// <summary>
        /// The three file-related rows follow the same flag. For example, setting SaveToFile to yes
        /// makes all three browsable, and setting it back to no hides them again while keeping
        /// their values in the wrapped object.
        /// </summary>
        private void UpdateVisibility()
        {
            _dctd.GetProperty(nameof(Folder)).SetIsBrowsable(_properties.SaveToFile);
            _dctd.GetProperty(nameof(FileName)).SetIsBrowsable(_properties.SaveToFile);
            _dctd.GetProperty(nameof(AutoIncrement)).SetIsBrowsable(_properties.SaveToFile);
        }
        /// <summary>
        /// The wrapped object itself is returned rather than a copy, so the caller sees every
        /// change made through this wrapper.
        /// </summary>
        public CaptureViewportProperties GetBase()
        {
            return _properties;
        }
    }
}
